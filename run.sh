#!/usr/bin/env bash
# Start command: runs UpdateTKFirmware16.exe under Wine on a device folder.
#   ./run.sh DEVICE_DIR [update]
# DEVICE_DIR stands for the device's file system root and must hold NANDFLASH/tkosimage16.rom.
# The program and coredll.dll are copied into DEVICE_DIR/NANDFLASH/, where the program lives on
# the device; DEVICE_DIR becomes drive D: of the Wine prefix ($WINEPREFIX, by default
# ~/.wine-tk16l) and the program runs from it, so that "\" is DEVICE_DIR.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if [ $# -lt 1 ] || [ ! -d "$1" ]; then
    echo "usage: $0 DEVICE_DIR [update]" >&2
    exit 2
fi
device=$(cd "$1" && pwd)
shift

if [ ! -f "$here/publish/UpdateTKFirmware16.exe" ] || [ ! -f "$here/publish/coredll.dll" ]; then
    dotnet publish "$here/src/UpdateTKFirmware16" -c Release -r win-x64 --self-contained -o "$here/publish" >&2
fi
mkdir -p "$device/NANDFLASH"
cp -r "$here/publish/." "$device/NANDFLASH/"

export WINEPREFIX="${WINEPREFIX:-$HOME/.wine-tk16l}" WINEDEBUG=-all WINEDLLOVERRIDES="mshtml="
if [ ! -f "$WINEPREFIX/system.reg" ]; then
    /usr/lib/wine/wine64 wineboot -i >/dev/null 2>&1
fi
ln -sfn "$device" "$WINEPREFIX/dosdevices/d:"
cd "$device"
exec /usr/lib/wine/wine64 'D:\NANDFLASH\UpdateTKFirmware16.exe' "$@"
