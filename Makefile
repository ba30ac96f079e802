# make test: native stand-ins, build, tests.  make run: package and CDN data, CDN stand-in, example.
NATIVE := stubs/native/build
DATA := build/data
PORT := 8642
ARGS ?=

export DOTNET_CLI_TELEMETRY_OPTOUT := 1
export DOTNET_NOLOGO := 1

.PHONY: native test run

native: $(NATIVE)/libzstd.so $(NATIVE)/libminilzo.so

$(NATIVE)/libzstd.so: stubs/native/android_assets.c
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -o $@ $<

$(NATIVE)/libminilzo.so: stubs/native/minilzo.c
	mkdir -p $(NATIVE)
	gcc -shared -fPIC -O2 -o $@ $< -llzo2

test: native
	dotnet test tests/Firstpass.Tests/Firstpass.Tests.csproj
