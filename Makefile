# `make` builds the four programs into out/, with the user32 stand-in beside them; `make test`
# also runs the tests under Xvfb. Mono names a process after its runtime's file, so out/runtime
# holds a copy of it under each tray program's name: Setup and Uninstall stop them by that name.
all:
	dotnet build Setup/Setup.csproj
	mkdir -p out/runtime && for name in TELVAVAN-App TELVAVAN-Widget; do cp -u /usr/bin/mono-sgen out/runtime/$$name; done
	gcc -shared -fPIC -O2 -Wall -o out/libuser32.so stubs/user32/user32.c -lX11 -lpthread

test: all
	xvfb-run -a -s "-screen 0 1920x1080x24" dotnet test tests

.PHONY: all test
