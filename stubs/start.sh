#!/usr/bin/env bash
# Stands in for a player's machine: builds, starts the stand-in city server on 127.0.0.1, makes the
# original game stand-in and opens the launcher. Ctrl-C (or SIGTERM) stops what it started.
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
cd "$repo"
dotnet build Launcher.csproj -c Release -nologo -v q

port=${UMP_STUB_PORT:-8765}
export UMP_PLATFORM_ORIGIN="http://127.0.0.1:$port"
stub="$repo/build/stubs/CityStandIn.exe"
shopt -s nullglob
exes=(build/*.exe)
[ ${#exes[@]} -eq 1 ] || { echo "Esperado um único .exe em build/, há ${#exes[@]}." >&2; exit 1; }

mono "$stub" game build/original-game >/dev/null
echo "Jogo original (stand-in): $repo/build/original-game/speed2.exe"

pids=()
stop() { for pid in "${pids[@]}"; do kill "$pid" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 130' INT
trap 'exit 143' TERM

if [ -z "${DISPLAY:-}" ]; then
    # The first free display number from 99 up.
    n=99; while [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ]; do n=$((n + 1)); done
    Xvfb ":$n" -screen 0 1280x1024x24 >/dev/null 2>&1 & pids+=($!)
    export DISPLAY=":$n"
    for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
    echo "Tela virtual: DISPLAY=$DISPLAY"
fi

# The server's console goes to the terminal and to build/stubs/server.log.
mono "$stub" serve > >(tee "$repo/build/stubs/server.log") 2>&1 & server=$!; pids+=($server)
until curl -sf -o /dev/null "$UMP_PLATFORM_ORIGIN/downloads/launcher-update.json"; do
    kill -0 "$server" 2>/dev/null || { echo "O servidor das cidades não iniciou." >&2; exit 1; }
    sleep 0.2
done

export PATH="$repo/stubs/path:$PATH"
export MONO_IOMAP=all
# The first start copies the launcher into its data folder, starts that copy and exits, so the
# server stays up until this command is stopped.
mono "${exes[0]}" & pids+=($!)
wait $! || true
echo "Launcher iniciado. Ctrl-C encerra o servidor das cidades."
wait "$server"
