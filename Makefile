# make test: builds the stand-ins, the launcher and its tests, and runs the tests under Xvfb.
# make run ARGS='--dlc': builds into out/ and starts the launcher there with the stand-ins.
STUBS = stubs/bin/libkernel32.so stubs/bin/boom_boom_rocket.exe
# The code joins paths with backslashes; Mono maps them.
export MONO_IOMAP = all
# kernel32's MoveFileEx and IsProcessorFeaturePresent come from the stand-in.
PRELOAD = LD_PRELOAD=$(CURDIR)/stubs/bin/libkernel32.so

test: $(STUBS)
	$(PRELOAD) xvfb-run -a dotnet test tests/BoomBoomRocket.Tests.csproj

run: $(STUBS)
	dotnet build src/BoomBoomRocket.csproj -o out
	cp stubs/bin/boom_boom_rocket.exe out/resources/
	cd out && $(PRELOAD) $(if $(DISPLAY),,xvfb-run -a) mono "Boom Boom Rocket.exe" $(ARGS)

stubs/bin/libkernel32.so: stubs/kernel32.c
	mkdir -p stubs/bin
	gcc -O2 -shared -fPIC -o $@ $<

stubs/bin/boom_boom_rocket.exe: stubs/boom_boom_rocket.c
	mkdir -p stubs/bin
	gcc -O2 -o $@ $<

.PHONY: test run
