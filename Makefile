# Builds both programs, the native stand-ins and the worker runtime into build/ (Mono's mcs, gcc, npm).
OUT = build
MCS = mcs -sdk:4.5 -r:System.Web.Extensions

all: $(OUT)/OneStopSync.exe $(OUT)/CloudFiles.exe $(OUT)/libcloudfiles.so $(OUT)/libshell32.so $(OUT)/runtime/node.exe $(OUT)/sync.mjs $(OUT)/Tests.exe

$(OUT)/OneStopSync.exe: src/SyncWindow.cs src/TransferSelection.cs src/KnownFolders.cs stubs/OneStopSync.exe.config
	mkdir -p $(OUT)
	$(MCS) -target:winexe -r:System.Windows.Forms -r:System.Drawing -r:System.Net.Http -r:System.Security -out:$@ $(filter %.cs,$^)
	cp stubs/OneStopSync.exe.config $(OUT)/

$(OUT)/CloudFiles.exe: src/CloudFiles.cs src/Helper.cs stubs/CloudFiles.exe.config
	mkdir -p $(OUT)
	$(MCS) -out:$@ $(filter %.cs,$^)
	cp stubs/CloudFiles.exe.config $(OUT)/

$(OUT)/lib%.so: stubs/%.c stubs/utf16.h
	mkdir -p $(OUT)
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread

# Debian's node refuses --use-system-ca, which StartWorker passes; npm serves the real runtime.
$(OUT)/runtime/node.exe:
	mkdir -p $(OUT)/runtime
	npm install --prefix $(OUT)/npm --no-save node@24
	cp -L $(OUT)/npm/node_modules/.bin/node $@

$(OUT)/sync.mjs: stubs/sync.mjs stubs/server.mjs
	cp stubs/sync.mjs stubs/server.mjs $(OUT)/

$(OUT)/Tests.exe: tests/Tests.cs $(OUT)/OneStopSync.exe
	$(MCS) -r:System.Windows.Forms -r:System.Drawing -r:System.Net.Http -out:$@ tests/Tests.cs

test: all
	cd $(OUT) && HOME=$$(mktemp -d) xvfb-run -a mono Tests.exe

clean:
	rm -rf $(OUT)

.PHONY: all test clean
