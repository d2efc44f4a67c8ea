/*
 * Listens for spoken music commands and reports them as JSON lines on standard output. Microphone
 * audio is captured in 100 ms blocks and passed to Feed. Feed sends each block to two speech
 * recognizers built from one model: a narrow one limited to the grammar phrases and an open one
 * that transcribes freely. A command is emitted only when both agree, the narrow result is
 * confident and no cooldown is running. Standard input carries the controls stop, mute and listen,
 * while the parse, probe and decode arguments run one-shot modes without the microphone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

static class MusicControlHost {
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Volatile because the standard-input thread writes these flags while the capture loop reads
    /// them.
    /// </summary>
    private static volatile bool Stop = false, Muted = false;
    private static bool Diagnose = false;
    /// <summary>
    /// Clock time in milliseconds of the last emitted command, used for the 1500 ms cooldown; Main
    /// sets it to -2000 before any capture starts.
    /// </summary>
    private static long LastAction = 0;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    /// <summary>
    /// Native model handle, grammar-limited recognizer and open recognizer; Main frees the
    /// recognizers before the model.
    /// </summary>
    private static IntPtr Model = IntPtr.Zero, Narrow = IntPtr.Zero, Open = IntPtr.Zero;
    /// <summary>
    /// Top transcript of the open recognizer for the current utterance, built by AppendOpen and
    /// cleared by Reset.
    /// </summary>
    private static string OpenText = "";
    /// <summary>
    /// Joined open-recognizer alternatives for the current utterance, starting from one empty
    /// string so the first cross product equals the first alternatives.
    /// </summary>
    private static List<string> Candidates = new List<string> { "" };
    /// <summary>
    /// Audio bytes fed since the last Reset; Feed compares it against its timeout.
    /// </summary>
    private static int BytesFed = 0;
    /// <summary>
    /// A JSON list of space-separated phrases for the narrow recognizer; the [unk] entry gives
    /// speech outside the list somewhere to go instead of being forced onto a phrase.
    /// </summary>
    private const string Grammar = "[\"上 一 首\",\"下 一 首\",\"暂停 音乐\",\"播放 音乐\",\"继续 音乐\",\"请 上 一 首\",\"请 下 一 首\",\"请 暂停 音乐\",\"请 播放 音乐\",\"[unk]\"]";
    /// <summary>
    /// Mono 16-bit PCM capture format, packed so the marshalled layout matches what waveInOpen
    /// reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)] private struct Format { public ushort tag, channels; public uint rate, bytes; public ushort align, bits, extra; }
    /// <summary>
    /// Pointer fields make this struct's size depend on process bitness, so Capture takes its size
    /// from Marshal.SizeOf.
    /// </summary>
    private struct Header { public IntPtr data; public uint length, recorded; public IntPtr user; public uint flags, loops; public IntPtr next, reserved; }
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_set_log_level(int n);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr vosk_model_new(byte[] path);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_model_free(IntPtr p);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr vosk_recognizer_new(IntPtr p, float rate);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr vosk_recognizer_new_grm(IntPtr p, float rate, byte[] grammar);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_recognizer_set_max_alternatives(IntPtr p, int n);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_recognizer_set_words(IntPtr p, int yes);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern int vosk_recognizer_accept_waveform(IntPtr p, byte[] data, int n);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr vosk_recognizer_result(IntPtr p);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr vosk_recognizer_final_result(IntPtr p);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_recognizer_reset(IntPtr p);
    [DllImport("libvosk", CallingConvention=CallingConvention.Cdecl)]
    private static extern void vosk_recognizer_free(IntPtr p);
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr h, uint device, ref Format f, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr h);
    [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr h, IntPtr header, uint size);
    [DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr h);
    /// <summary>
    /// Appends a NUL so the native side receives a terminated C string.
    /// </summary>
    private static byte[] Utf8(string s) { return Encoding.UTF8.GetBytes(s + "\0"); }
    /// <summary>
    /// Scans for the NUL terminator, capped at 65536 bytes, then decodes the bytes as UTF-8.
    /// </summary>
    private static string Read(IntPtr p) { int z = 0; while (Marshal.ReadByte(p, z) != 0 && z < 1 << 16) z++; byte[] b = new byte[z]; Marshal.Copy(p, b, 0, z); return Encoding.UTF8.GetString(b); }
    /// <summary>
    /// The lock keeps each serialized object on one whole output line when callers share the
    /// serializer.
    /// </summary>
    private static void Emit(object value) {
        lock (Json) {
            Console.WriteLine(Json.Serialize(value));
            Console.Out.Flush();
        }
    }
    /// <summary>
    /// Strips whitespace and the listed punctuation, drops one leading 请 and maps the rest to an
    /// action, or to an empty string when nothing matches. For example "请 下 一 首" becomes "下一首" and
    /// returns "next"; null input returns an empty string.
    /// </summary>
    internal static string Parse(string text) {
        string value = Regex.Replace(text ?? "", "[\\s，。！？、,.!?]", "");
        if (value.StartsWith("请")) value = value.Substring(1);
        switch (value) {
            case "上一首": return "previous";
            case "下一首": return "next";
            case "暂停音乐": return "pause";
            case "播放音乐":
            case "继续音乐": return "play";
            default: return "";
        }
    }
    /// <summary>
    /// Returns the text of a recognizer JSON result and sums the per-word conf values into sum and
    /// count. Words without conf are skipped, so count can be 0.
    /// </summary>
    private static string Result(IntPtr p, out double sum, out int count) {
        var value = Json.Deserialize<Dictionary<string, object>>(Read(p));
        sum = 0; count = 0;
        object words;
        if (value.TryGetValue("result", out words))
            foreach (object item in (System.Collections.IEnumerable)words) {
                var word = item as Dictionary<string, object>;
                if (word != null && word.ContainsKey("conf")) { sum += Convert.ToDouble(word["conf"]); count++; }
            }
        return value.ContainsKey("text") ? Convert.ToString(value["text"]) : "";
    }
    /// <summary>
    /// Adds one open-recognizer result to OpenText and Candidates. The first alternative always
    /// goes into OpenText. At most five alternatives are kept, each within 2 of the first one's
    /// confidence.
    /// </summary>
    private static void AppendOpen(IntPtr p) {
        var value = Json.Deserialize<Dictionary<string, object>>(Read(p));
        var alternatives = new List<string>();
        if (value.ContainsKey("alternatives")) {
            int n = 0; double best = 0;
            foreach (object item in (System.Collections.IEnumerable)value["alternatives"]) {
                var a = (Dictionary<string, object>)item;
                double conf = Convert.ToDouble(a["confidence"]);
                string text = Convert.ToString(a["text"]);
                if (n == 0) { best = conf; OpenText += text; }
                if (n++ < 5 && best - conf <= 2) alternatives.Add(text);
            }
        } else {
            string text = value.ContainsKey("text") ? Convert.ToString(value["text"]) : "";
            OpenText += text;
            alternatives.Add(text);
        }
        // An empty alternatives list would wipe Candidates in the cross product below, so one
        // empty string stands in for it.
        if (alternatives.Count == 0) alternatives.Add("");
        // Cap combinations; ASR alternatives may repeat, which only costs time.
        var next = new List<string>();
        // Left-major order means that once the cap is reached only the earliest left entries grow.
        // With 25 candidates and 5 alternatives, only the first five candidates are extended.
        foreach (string left in Candidates)
            foreach (string right in alternatives)
                if (next.Count < 25) next.Add(left + right);
        Candidates = next;
    }
    /// <summary>
    /// Clears both recognizers and every per-utterance field so the next phrase starts from
    /// nothing.
    /// </summary>
    private static void Reset() { vosk_recognizer_reset(Narrow); vosk_recognizer_reset(Open); OpenText = ""; Candidates = new List<string> { "" }; BytesFed = 0; }
    /// <summary>
    /// Feeds one block to both recognizers and, once the narrow one finishes a phrase or the input
    /// ends, decides whether to emit a command, then resets. With 3200-byte blocks, the timeout
    /// hits on the 81st block, at 259200 bytes.
    /// </summary>
    private static void Feed(byte[] bytes, int n, bool end = false) {
        BytesFed += n;
        // The open recognizer is fed first, so any mid-utterance phrase it finishes is already in
        // OpenText when the narrow result is judged.
        if (vosk_recognizer_accept_waveform(Open, bytes, n) != 0) AppendOpen(vosk_recognizer_result(Open));
        bool done = vosk_recognizer_accept_waveform(Narrow, bytes, n) != 0;
        // 16000 * 16 = 256000 bytes is 8 s at 32000 bytes/s. If
        // the narrow recognizer hears no whole phrase by then, both recognizers are cleared so
        // OpenText and Candidates stop growing.
        // At the end of the input no silence may follow the last phrase, so its final result is
        // judged instead; an empty one means no phrase was left.
        if (!done && !end) { if (BytesFed > 16000 * 16) Reset(); return; }
        double sum; int count;
        // When end is set without a finished phrase, the narrow final result is taken instead.
        string narrow = Result(done ? vosk_recognizer_result(Narrow) : vosk_recognizer_final_result(Narrow), out sum, out count);
        // An empty final result at the end of input returns without Reset.
        if (!done && narrow == "") return;
        string action = Parse(narrow);
        // Average word confidence of the narrow phrase, or 0 when it has no scored words, so such
        // a phrase never passes the 0.9 check.
        double first = count > 0 ? sum / count : 0;
        // Forces the open recognizer to finish, so OpenText and Candidates cover the same span as
        // the narrow phrase.
        AppendOpen(vosk_recognizer_final_result(Open));
        if (Diagnose) Emit(new { @event = "diagnostic", narrow, first, text = OpenText, candidates = Candidates });
        // Production accepts only a stream-verified, high-confidence command.
        if (!Muted && !Stop && first >= .9 && action != "" && !Regex.IsMatch(OpenText, "不|别|取消|停止服务")
            && Candidates.Exists(text => Parse(text) == action) && Clock.ElapsedMilliseconds - LastAction >= 1500) {
            // Example: with LastAction at -2000 and the clock at 0, the gap is 2000 ms, so the
            // first command is never blocked.
            LastAction = Clock.ElapsedMilliseconds;
            Emit(new { @event = "command", action });
        }
        // Runs whether or not a command was sent, so a rejected phrase cannot carry over into the
        // next one.
        Reset();
    }
    /// <summary>
    /// Any nonzero device result becomes an exception whose message names the stage and code; Main
    /// passes that message through as the reason.
    /// </summary>
    private static void Check(uint code, string stage) { if (code != 0) throw new IOException("microphone-unavailable-" + stage + "-" + code); }
    private static void Capture() {
        // A Deny in any of these consent keys stops capture with a permission status. A missing
        // key or value reads as an empty string, and read errors are ignored.
        foreach (string key in new[] { @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone", @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged", @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone" }) {
            try { if (string.Equals(Convert.ToString(Registry.GetValue(key, "Value", "")), "Deny", StringComparison.OrdinalIgnoreCase)) { Emit(new { @event = "status", state = "permission" }); return; } }
            catch (SecurityException) { } catch (UnauthorizedAccessException) { }
        }
        if (waveInGetNumDevs() == 0) { Emit(new { @event = "status", state = "no-microphone" }); return; }
        IntPtr handle = IntPtr.Zero;
        uint headerSize = (uint)Marshal.SizeOf(typeof(Header));
        var headers = new List<IntPtr>();
        var buffers = new List<IntPtr>();
        using (var changed = new AutoResetEvent(false)) {
            try {
                // 16000 samples/s × 2 bytes gives 32000 bytes/s, so each 3200-byte buffer below
                // holds 100 ms.
                var format = new Format { tag = 1, channels = 1, rate = 16000, bits = 16, align = 2, bytes = 32000 };
                // The event handle is passed as the callback, so the driver signals changed as
                // buffers fill.
                Check(waveInOpen(out handle, uint.MaxValue, ref format, changed.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, 0x00050000), "open");
                // Four buffers are queued so the device keeps recording while a filled one is
                // processed.
                for (int i = 0; i < 4; i++) {
                    IntPtr data = Marshal.AllocHGlobal(3200), header = Marshal.AllocHGlobal((int)headerSize);
                    buffers.Add(data); headers.Add(header);
                    Marshal.StructureToPtr(new Header { data = data, length = 3200 }, header, false);
                    Check(waveInPrepareHeader(handle, header, headerSize), "prepare");
                    Check(waveInAddBuffer(handle, header, headerSize), "buffer");
                }
                Check(waveInStart(handle), "start"); Emit(new { @event = "status", state = "listening" });
                bool mutedAudio = false;
                while (!Stop) {
                    // The 100 ms timeout lets the loop notice Stop even when no signal arrives.
                    changed.WaitOne(100);
                    foreach (IntPtr header in headers) {
                        var item = (Header)Marshal.PtrToStructure(header, typeof(Header));
                        // Each header whose lowest flag bit is set is treated as filled and queued
                        // again below.
                        if ((item.flags & 1) != 0) {
                            // While muted, audio is thrown away and recognizer state is cleared on
                            // every buffer.
                            if (Muted) { mutedAudio = true; Reset(); } else {
                                if (mutedAudio) { Reset(); mutedAudio = false; } // Drop muted audio.
                                if (item.recorded > 0) {
                                    byte[] bytes = new byte[item.recorded];
                                    Marshal.Copy(item.data, bytes, 0, bytes.Length);
                                    Feed(bytes, bytes.Length);
                                    // Clears the managed copy of the audio once it has been fed.
                                    Array.Clear(bytes, 0, bytes.Length);
                                }
                            }
                            // After Stop no buffer is queued again, so the device can drain before
                            // cleanup.
                            if (!Stop) Check(waveInAddBuffer(handle, header, headerSize), "buffer");
                        }
                    }
                }
            } finally {
                // The device is reset and its headers unprepared before closing, and only after
                // that is the unmanaged memory freed, so the driver never writes into freed
                // buffers.
                if (handle != IntPtr.Zero) { waveInReset(handle); foreach (IntPtr header in headers) waveInUnprepareHeader(handle, header, headerSize); waveInClose(handle); }
                foreach (IntPtr header in headers) Marshal.FreeHGlobal(header);
                foreach (IntPtr data in buffers) Marshal.FreeHGlobal(data);
            }
        }
    }
    private static int Main(string[] args) {
        Console.OutputEncoding = new UTF8Encoding(false);
        Console.InputEncoding = new UTF8Encoding(false);
        LastAction = -2000;
        try {
            // Parse mode loads no model. Each input line becomes one result object until input
            // ends.
            if (args.Length > 0 && args[0] == "parse") {
                string input;
                while ((input = Console.ReadLine()) != null) Emit(new { result = Parse(input) });
                return 0;
            }
            // Native loading and model paths depend on the process directory.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            vosk_set_log_level(-1);
            // The relative path is resolved against the base directory set just above.
            Model = vosk_model_new(Utf8("model"));
            if (Model == IntPtr.Zero) throw new IOException("model-unavailable");
            Narrow = vosk_recognizer_new_grm(Model, 16000, Utf8(Grammar));
            Open = vosk_recognizer_new(Model, 16000);
            if (Narrow == IntPtr.Zero || Open == IntPtr.Zero) throw new IOException("model-unavailable");
            // Word output gives the narrow recognizer per-word conf values for Result, and up to
            // five alternatives feed AppendOpen.
            vosk_recognizer_set_words(Narrow, 1); vosk_recognizer_set_max_alternatives(Open, 5);
            // Probe mode exits after the model and recognizers load, reporting the input device
            // count.
            if (args.Length > 0 && args[0] == "probe") { Emit(new { @event = "probe", awake = true, devices = waveInGetNumDevs() }); return 0; }
            if (args.Length > 0 && args[0] == "decode") {
                Diagnose = true;
                byte[] wave = Convert.FromBase64String(Console.ReadLine());
                // The cap of 960000 bytes is 30 s of 16 kHz 16-bit mono audio.
                if (wave.Length > 16000 * 2 * 30) throw new IOException("input-too-long");
                // Cuts the audio into 3200-byte blocks as capture does and flags only the last one
                // as the end. Example: 7000 bytes gives blocks of 3200, 3200 and 600, with end set
                // on the 600.
                for (int offset = 0; offset < wave.Length; offset += 3200) { var data = new byte[Math.Min(3200, wave.Length - offset)]; Array.Copy(wave, offset, data, 0, data.Length); Feed(data, data.Length, offset + data.Length == wave.Length); }
                return 0;
            }
            // Reads control lines on a background thread; stop or end of input sets Stop in the
            // finally block, which ends the capture loop.
            new Thread(delegate() {
                try {
                    string line;
                    while ((line = Console.ReadLine()) != null) { if (line == "stop") break; if (line == "mute") Muted = true; if (line == "listen") Muted = false; }
                } finally { Stop = true; }
            }) { IsBackground = true }.Start();
            Capture();
            return 0;
        } catch (Exception error) {
            // Only device errors keep their message; other failures report just the exception type
            // name.
            Emit(new { @event = "status", state = "unavailable", reason = error.Message.StartsWith("microphone-unavailable-") ? error.Message : error.GetType().Name });
            return 1;
        } finally {
            if (Narrow != IntPtr.Zero) vosk_recognizer_free(Narrow);
            if (Open != IntPtr.Zero) vosk_recognizer_free(Open);
            if (Model != IntPtr.Zero) vosk_model_free(Model);
        }
    }
}
