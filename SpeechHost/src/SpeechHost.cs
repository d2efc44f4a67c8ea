/*
 * Reads one JSON request line from standard input, checks that its Base64 "audio" field decodes to
 * one exact WAV layout, plays it, and writes one-line JSON status messages to standard output. A
 * caller sees "started" and then "finished" with the measured playback time. Any failure produces
 * an "error" line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Text;
using System.Web.Script.Serialization;

public static class SpeechHost
{
    /// <summary>
    /// The 800000 limit also caps the request line length checked in Main.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 800000 };

    private static void Reply(object value)
    {
        Console.WriteLine(Json.Serialize(value));
        // Flushing lets a reading process get "started" before PlaySync blocks.
        Console.Out.Flush();
    }

    public static int Main()
    {
        // Passing false omits the byte order mark, so output lines hold only JSON.
        Console.InputEncoding = new UTF8Encoding(false);
        Console.OutputEncoding = new UTF8Encoding(false);
        try
        {
            var request = Console.ReadLine();
            // A valid clip encodes to about 640060 Base64 characters.
            if (request == null || request.Length > Json.MaxJsonLength) throw new ArgumentException("Invalid audio request.");
            var parsed = Json.Deserialize<Dictionary<string, object>>(request);
            if (!parsed.ContainsKey("audio") || !(parsed["audio"] is string)) throw new ArgumentException("Missing audio.");
            var audio = Convert.FromBase64String((string)parsed["audio"]);
            // Only 16-bit mono at 24000 Hz passes: 24000 × 2 bytes × 10 s = 480000 data bytes,
            // plus a 44-byte header gives 480044; the RIFF size 480036 excludes the first 8 bytes.
            if (audio.Length != 480044 || Encoding.ASCII.GetString(audio, 0, 4) != "RIFF" || Encoding.ASCII.GetString(audio, 8, 8) != "WAVEfmt " || BitConverter.ToInt32(audio, 4) != 480036 || BitConverter.ToInt32(audio, 16) != 16 || BitConverter.ToInt16(audio, 20) != 1 || BitConverter.ToInt16(audio, 22) != 1 || BitConverter.ToInt32(audio, 24) != 24000 || BitConverter.ToInt32(audio, 28) != 48000 || BitConverter.ToInt16(audio, 32) != 2 || BitConverter.ToInt16(audio, 34) != 16 || Encoding.ASCII.GetString(audio, 36, 4) != "data" || BitConverter.ToInt32(audio, 40) != 480000) throw new InvalidDataException("Expected a complete ten-second PCM audio clip.");
            using (var stream = new MemoryStream(audio))
            using (var player = new SoundPlayer(stream))
            {
                // Loading before the "started" reply means a bad clip yields only an error line.
                player.Load();
                Reply(new { status = "started", voice = "Vivian", durationMs = 10000 });
                var timer = Stopwatch.StartNew();
                player.PlaySync();
                Reply(new { status = "finished", elapsedMs = timer.ElapsedMilliseconds });
            }
            return 0;
        }
        catch (Exception error)
        {
            // An error raised during playback follows an already sent "started" line.
            Reply(new { status = "error", message = error.Message });
            return 1;
        }
    }
}
