#!/usr/bin/env bash
# Runs the built programs as a user does, through their standard input and JSON lines.
cd "$(dirname "$0")/.." || exit 2
root=$PWD host=$PWD/bin/MusicControlHost.exe passed=0 failed=0
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
check() { if [ "$2" = "$3" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); printf 'FAIL %s\n  expected: %s\n  got:      %s\n' "$1" "$3" "$2"; fi; }
# Mandarin speech at -s 150 with 1 s of silence after it (or as many seconds as $3 says), as 16 kHz
# mono 16-bit raw PCM.
say() { espeak-ng -v cmn -s 150 --stdout "$1" | sox -t wav - -t raw -r 16000 -c 1 -b 16 -e signed-integer -L "$work/$2" pad 0 "${3-1}"; }
decode() { base64 -w0 "$work/$1" | mono "$host" decode; echo "exit $?"; }
commands() { grep -F '"command"'; }
say 下一首 next.raw; say 暂停音乐 pause.raw; say 别暂停音乐 negated.raw; say 今天天气很好 weather.raw; say 下一首 unpadded.raw 0
cat "$work/next.raw" "$work/pause.raw" > "$work/both.raw"

out=$(printf '上一首\n请 下 一 首\n暂停音乐。\n继续 音乐\n播放音乐\nhello\n\n' | mono "$host" parse; echo "exit $?")
check "parse" "$out" "$(printf '{"result":"%s"}\n' previous next pause play play "" ""; echo "exit 0")"

check "probe" "$(env -u MICROPHONE mono "$host" probe)" '{"event":"probe","awake":true,"devices":0}'

out=$(decode both.raw)
check "decode: two phrases, one command within the gap" "$(grep -c '"diagnostic"' <<<"$out") $(commands <<<"$out")" '2 {"event":"command","action":"next"}'
out=$(decode unpadded.raw)
check "decode: no silence after the last phrase" "$(grep -c '"diagnostic"' <<<"$out") $(commands <<<"$out")" '1 {"event":"command","action":"next"}'
out=$(decode negated.raw)
check "decode: negation" "$(grep -o '"narrow":"[^"]*"' <<<"$out") $(commands <<<"$out")" '"narrow":"请 暂停 音乐" '
out=$(decode weather.raw)
check "decode: low confidence" "$(grep -c '"diagnostic"' <<<"$out") $(commands <<<"$out")" '1 '
check "decode: too long" "$(head -c 992000 /dev/zero > "$work/long.raw"; decode long.raw)" "$(printf '%s\n' '{"event":"status","state":"unavailable","reason":"IOException"}' 'exit 1')"

listening='{"event":"status","state":"listening"}'
out=$( (sleep 4; echo stop) | MICROPHONE="$work/next.raw" mono "$host"; echo "exit $?")
check "listen" "$out" "$(printf '%s\n' "$listening" '{"event":"command","action":"next"}' 'exit 0')"
out=$( (echo mute; sleep 4; echo stop) | MICROPHONE="$work/next.raw" mono "$host")
check "listen: muted" "$out" "$listening"
check "listen: no microphone" "$(echo stop | env -u MICROPHONE mono "$host")" '{"event":"status","state":"no-microphone"}'
store=$work/home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/capabilityaccessmanager/consentstore/microphone
mkdir -p "$store" && echo '<values><value name="Value" type="string">Deny</value></values>' > "$store/values.xml"
check "listen: denied" "$(echo stop | HOME=$work/home MICROPHONE="$work/next.raw" mono "$host")" '{"event":"status","state":"permission"}'

mkdir "$work/speaker" && cd "$work/speaker" || exit 2
speak() { ALSA_CONFIG_PATH=$root/stubs/asound.conf mono "$root/bin/SpeechHost.exe"; echo "exit $?"; }
sox -n -r 24000 -c 1 -b 16 -e signed-integer tone.wav synth 10 sine 440
out=$(printf '{"audio":"%s"}\n' "$(base64 -w0 tone.wav)" | speak | sed 's/"elapsedMs":[0-9]*/"elapsedMs":N/')
check "speech" "$out $(tail -c +45 tone.wav | cmp - speaker.raw && echo same)" "$(printf '%s\n' '{"status":"started","voice":"Vivian","durationMs":10000}' '{"status":"finished","elapsedMs":N}' 'exit 0') same"
sox -n -r 24000 -c 1 -b 16 -e signed-integer short.wav synth 1 sine 440
check "speech: short clip" "$(printf '{"audio":"%s"}\n' "$(base64 -w0 short.wav)" | speak)" "$(printf '%s\n' '{"status":"error","message":"Expected a complete ten-second PCM audio clip."}' 'exit 1')"
check "speech: no audio" "$(echo '{}' | speak)" "$(printf '%s\n' '{"status":"error","message":"Missing audio."}' 'exit 1')"

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
