#!/usr/bin/env bash
# Test command: installs what is missing, builds everything, publishes the program for Wine
# (win-x64, self-contained, with the coredll.dll stand-in) and runs every test. Wine runs
# x86-64 code only: on another machine the library tests run alone.
set -euo pipefail
cd "$(dirname "$0")"

wine=yes
[ "$(uname -m)" = x86_64 ] || wine=no
packages=()
command -v zip >/dev/null || packages+=(zip)
command -v 7z >/dev/null || packages+=(p7zip-full)
if [ $wine = yes ]; then
    [ -x /usr/lib/wine/wine64 ] || packages+=(wine64)
    command -v x86_64-w64-mingw32-gcc >/dev/null || packages+=(gcc-mingw-w64-x86-64)
fi
if [ ${#packages[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${packages[@]}"
fi

dotnet build src/UpdateTKFirmware16
filter=()
if [ $wine = yes ]; then
    dotnet publish src/UpdateTKFirmware16 -c Release -r win-x64 --self-contained -o publish
else
    echo "Wine runs x86-64 code only: on this $(uname -m) machine the library tests run alone."
    filter=(--filter "Category!=Wine")
fi

log=$(mktemp)
status=0
dotnet test tests/UpdateTKFirmware16.Tests "${filter[@]}" 2>&1 | tee "$log" || status=$?
sed -nE 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/p' "$log" | tail -n 1
rm -f "$log"
exit $status
