#!/usr/bin/env bash
# Publishes into the stand-in patch storage (.run/storage) with the library's own calls (examples/Publish):
#   examples/publish.sh first        the first game release (s1-101) and a notes feed with two articles
#   examples/publish.sh update       a game update (s1-102: a changed and an added file) and a new notes revision
#   examples/publish.sh launcher N   the launcher built with sequence N, offered as a self-update
# The stand-in game is Wine's own notepad.exe beside a few data files made here.
set -euo pipefail
cd "$(dirname "$0")/.."
run=$PWD/.run
storage=$run/storage
key=$run/signing.pem
game=$run/game-files
publish() { dotnet run --project examples/Publish -c Release -- "$1" "$storage" "$key" "${@:2}"; }
mkdir -p "$run"
case "${1:-}" in
    first)
        rm -rf "$game"
        mkdir -p "$game/data"
        cp /usr/lib/x86_64-linux-gnu/wine/x86_64-windows/notepad.exe "$game/"
        python3 -c "import random; r = random.Random(1); open('$game/data/world.bin', 'wb').write(bytes(r.getrandbits(8) for _ in range(3 << 20)))"
        echo "Stonewake, season one." > "$game/data/readme.txt"
        publish game live "$game" s1-101 7 2 notepad.exe
        publish notes live examples/Publish/notes/first.json
        ;;
    update)
        python3 -c "
data = bytearray(open('$game/data/world.bin', 'rb').read())
data[-100:] = bytes(100)
open('$game/data/world.bin', 'wb').write(data)"
        echo "The lower harbour." > "$game/data/harbour.txt"
        publish game live "$game" s1-102 7 3 notepad.exe
        publish notes live examples/Publish/notes/update.json
        ;;
    launcher)
        out=$run/launcher-$2
        dotnet publish Brivirio.Launcher -c Release -o "$out" -p:LauncherUpdateSequence="$2"
        cp "$run/launcher.json" "$out/"
        publish launcher "$out" "$2" "1.0.$2" "$(python3 -c "import json; print(json.load(open('$run/launcher.json'))['patchBaseUrl'])")"
        ;;
    *)
        echo "usage: examples/publish.sh first | update | launcher <sequence>" >&2
        exit 2
        ;;
esac
