#!/usr/bin/env bash
# Builds the stand-ins and runs every test on Mono, under Xvfb when there is no display.
set -eo pipefail
cd "$(dirname "$0")/.."
bash stubs/build.sh >/dev/null
export MONO_PATH="$PWD/stubs/out" MONO_IOMAP=all
log=$(mktemp)
trap 'rm -f "$log"' EXIT
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a -s "-screen 0 1280x800x24" dotnet test VelleTix.slnx "$@" | tee "$log"
else dotnet test VelleTix.slnx "$@" | tee "$log"; fi
# The plain closing line: N passed, N failed.
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' "$log"
