#!/usr/bin/env bash
# Builds the Linux stand-ins for the Windows host into stubs/out/:
#   out/System.Windows.Forms.dll  Mono's WinForms with the .NET 4.7 DPI members added
#   out/libuser32.so              the user32.dll entry points the program imports
# Work already done (outputs newer than their sources) is skipped.
set -euo pipefail
cd "$(dirname "$0")/.."
out=stubs/out
mkdir -p "$out"

# True when $1 exists and is newer than every later argument.
fresh() {
    local target=$1; shift
    [ -e "$target" ] || return 1
    local source
    for source in "$@"; do
        [ "$target" -nt "$source" ] || return 1
    done
}

swf=/usr/lib/mono/4.5/System.Windows.Forms.dll
if fresh "$out/System.Windows.Forms.dll" stubs/winforms-dpi/Program.cs stubs/winforms-dpi/winforms-dpi.csproj "$(readlink -f "$swf")"; then
    echo "up to date: $out/System.Windows.Forms.dll"
else
    rm -f "$out/System.Windows.Forms.dll"
    dotnet run --project stubs/winforms-dpi -c Release -- "$swf" "$out/System.Windows.Forms.dll"
fi

if fresh "$out/libuser32.so" stubs/user32/user32.c; then
    echo "up to date: $out/libuser32.so"
else
    gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" stubs/user32/user32.c
    echo "wrote $out/libuser32.so"
fi
