#!/usr/bin/env bash
# Starts the launcher under Wine against the stand-in patch storage. What it makes is kept in .run/
# (delete it to start afresh): the storage and its first release, the Wine prefix, the launcher folder
# C:\Stonewake in that prefix. Arguments are passed to the launcher.
set -euo pipefail
cd "$(dirname "$0")"
run=$PWD/.run
port=${STORAGE_PORT:-8443}
export WINEPREFIX=$run/wine WINEDEBUG=${WINEDEBUG:--all} WINEDLLOVERRIDES="ncrypt=n,b"

missing=()
for package in wine64 wine xvfb xauth fonts-liberation nginx openssl ca-certificates procps gcc-mingw-w64-x86-64 python3; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
mkdir -p "$run"

# The launcher for Windows and the ncrypt stand-in (stubs/ncrypt) that gives Wine's CNG its ECDSA.
dotnet publish Brivirio.Launcher -c Release -o "$run/publish"
x86_64-w64-mingw32-gcc -O2 -s -shared -o "$run/ncrypt.dll" stubs/ncrypt/ncrypt.c stubs/ncrypt/ncrypt.def -lbcrypt

# The stand-in storage with a first release, and the launcher's configuration pointing at it.
[ -f "$run/storage/channels/live/latest.json" ] || examples/publish.sh first
stubs/storage.sh "$run/storage" "$run/storage-state"
python3 -c "import json; print(json.dumps({'patchBaseUrl': 'https://localhost:$port/', 'publicKeyPem': open('$run/signing.pub.pem').read()}))" > "$run/launcher.json"

# A Wine prefix of its own: fonts the launcher asks for, and the ncrypt stand-in in System32, the
# only folder .NET loads ncrypt.dll from.
if [ ! -d "$WINEPREFIX" ]; then
    # Without Wine Mono and Gecko, which the launcher does not use.
    WINEDLLOVERRIDES="mscoree,mshtml=" wineboot -i
    fonts='HKLM\Software\Microsoft\Windows NT\CurrentVersion\FontSubstitutes'
    for font in "Segoe UI" "Microsoft Sans Serif" "Tahoma"; do wine reg add "$fonts" /v "$font" /d "Liberation Sans" /f; done
    wine reg add "$fonts" /v Georgia /d "Liberation Serif" /f
    wineserver -w
fi
cp "$run/ncrypt.dll" "$WINEPREFIX/drive_c/windows/system32/ncrypt.dll"

# The launcher folder is made once; afterwards the launcher keeps it up to date itself. It lives on
# C: because Wine reports the root of Z: as a reparse point, which the launcher refuses.
folder=$WINEPREFIX/drive_c/Stonewake
if [ ! -d "$folder" ]; then
    mkdir -p "$folder"
    cp "$run/publish/BrivirioLauncher.exe" "$run/publish/README.txt" "$run/launcher.json" "$folder/"
fi
executable=BrivirioLauncher.exe
[ -f "$folder/StonewakeLauncher.exe" ] && executable=StonewakeLauncher.exe
cd "$folder"
if [ -n "${DISPLAY:-}" ]; then
    exec wine "C:\\Stonewake\\$executable" "$@"
else
    exec xvfb-run -a -s "-screen 0 1280x800x24" wine "C:\\Stonewake\\$executable" "$@"
fi
