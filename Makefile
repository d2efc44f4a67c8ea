# Builds both programs, the stand-ins of stubs/ and the stand-in model into bin/.
SOX_RAW = -t raw -r 16000 -c 1 -b 16 -e signed-integer -L

all: bin/MusicControlHost.exe bin/SpeechHost.exe bin/libvosk.so bin/libwinmm.so bin/model/phrases.txt

bin/MusicControlHost.exe: MusicControlHost/MusicControlHost.csproj MusicControlHost/src/MusicControlHost.cs
	dotnet build MusicControlHost/MusicControlHost.csproj

bin/SpeechHost.exe: SpeechHost/SpeechHost.csproj SpeechHost/src/SpeechHost.cs
	dotnet build SpeechHost/SpeechHost.csproj

bin/libvosk.so: stubs/vosk.c
	mkdir -p bin && gcc -O2 -shared -fPIC -o $@ $< -lm

bin/libwinmm.so: stubs/winmm.c
	mkdir -p bin && gcc -O2 -shared -fPIC -o $@ $< -lpthread

# Clip N is line N of phrases.txt, spoken by espeak-ng's Mandarin voice.
bin/model/phrases.txt: stubs/model/phrases.txt
	mkdir -p bin/model
	n=0; while IFS= read -r line; do n=$$((n + 1)); \
	  espeak-ng -v cmn --stdout "$$(printf %s "$$line" | tr -d ' ')" | sox -t wav - $(SOX_RAW) bin/model/$$n.raw || exit 1; \
	done < $<
	cp $< $@

test: all
	bash tests/run.sh

.PHONY: all test
