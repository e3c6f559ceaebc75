#!/usr/bin/env bash
# Builds the stand-ins and runs every test on Mono, under Xvfb when there is no display.
set -e
cd "$(dirname "$0")/.."
bash stubs/build.sh >/dev/null
export MONO_PATH="$PWD/stubs/out" MONO_IOMAP=all
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" dotnet test VelleTix.slnx "$@"; fi
exec dotnet test VelleTix.slnx "$@"
