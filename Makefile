# make test: native stand-ins, build, tests.  make run: package and CDN data, CDN stand-in, example.
NATIVE := stubs/native/build
DATA := build/data
PORT := 8642
ARGS ?=
# make run: CDN=off starts no CDN stand-in; CDN_VERSION is the CDN's resource version (the
# package is 1.0.0); UPDATE_MB makes the changed file that many MB.
CDN ?= on
CDN_VERSION ?= 1.0.1
UPDATE_MB ?= 0
GAME_DLL := stubs/GameMain/bin/Debug/net10.0/Assembly-CSharp.dll
EXAMPLE := example/bin/Debug/net10.0/Example.dll
RUN_SOURCES := $(shell find src stubs example \( -name bin -o -name obj -o -name build \) -prune -o -type f -print)

SHELL := /bin/bash
export DOTNET_CLI_TELEMETRY_OPTOUT := 1
export DOTNET_NOLOGO := 1

.PHONY: native test run run-data cdn clean-data

native: $(NATIVE)/libzstd.so $(NATIVE)/libminilzo.so

$(NATIVE)/libzstd.so: stubs/native/android_assets.c
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -o $@ $<

$(NATIVE)/libminilzo.so: stubs/native/minilzo.c
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -o $@ $< -llzo2

test: native
	dotnet test tests/Firstpass.Tests/Firstpass.Tests.csproj

# The example and the GameMain stand-in, built again only when a source changed.
build/run.stamp: $(RUN_SOURCES) | native
	dotnet msbuild -restore -v:q -nologo stubs/GameMain/GameMain.csproj
	dotnet msbuild -restore -v:q -nologo example/Example.csproj
	mkdir -p build && touch $@

run-data: build/run.stamp
	@PORT=$(PORT) CDN_VERSION=$(CDN_VERSION) UPDATE_MB=$(UPDATE_MB) bash example/make-data.sh $(GAME_DLL) $(DATA)

# The CDN stand-in runs in the background for the length of the run, its log in cdn.log.
run: run-data
	@if [ "$(CDN)" != off ]; then \
	    python3 -u -m http.server --bind 127.0.0.1 --directory $(DATA)/cdn $(PORT) > $(DATA)/cdn.log 2>&1 & cdn=$$!; \
	    trap 'kill $$cdn 2>/dev/null' EXIT; trap 'exit 130' INT TERM; \
	    for i in $$(seq 50); do (echo > /dev/tcp/127.0.0.1/$(PORT)) 2>/dev/null && break; sleep 0.1; done; \
	    if ! kill -0 $$cdn 2>/dev/null; then echo "The CDN stand-in did not start: see $(DATA)/cdn.log"; exit 1; fi; \
	    echo "CDN stand-in on http://127.0.0.1:$(PORT), log in $(DATA)/cdn.log"; \
	else \
	    echo "No CDN stand-in (CDN=off): start it with 'make cdn' in another terminal"; \
	fi; \
	UNITY_STREAMING_ASSETS=$(abspath $(DATA)/package) UNITY_PERSISTENT_DATA_PATH=$(abspath $(DATA)/persistent) \
	    dotnet $(EXAMPLE) $(ARGS)

# The CDN stand-in alone, in the foreground, on the data that the last `make run` laid out.
cdn:
	@echo "CDN stand-in on http://127.0.0.1:$(PORT), log in $(DATA)/cdn.log; Ctrl-C stops it"
	python3 -u -m http.server --bind 127.0.0.1 --directory $(DATA)/cdn $(PORT) >> $(DATA)/cdn.log 2>&1

# Forgets the installed game (persistent folder, log.txt, PlayerPrefs) and the laid-out data.
clean-data:
	rm -rf $(DATA)
