#!/usr/bin/env bash
# Builds and starts VelleTix on Mono with the Windows host's stand-ins (stubs/); under Xvfb when there is no display.
set -e
cd "$(dirname "$0")"
bash stubs/build.sh >/dev/null
dotnet build src/VelleTix.csproj -c Release -v q -nologo >/dev/null
export MONO_PATH="$PWD/stubs/out" MONO_IOMAP=all
exe=src/bin/Release/net48/VelleTix.exe
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"; fi
