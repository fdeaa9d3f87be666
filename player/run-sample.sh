#!/usr/bin/env bash
# Builds and starts the stand-in lesson/update server (stubs/SpaceServer, data from stubs/data) on a free
# port in the background, then the player against it; the player's stdin takes the typed commands.
#   player/run-sample.sh [lesson id (4961 orbit, 4962 walk) | home] [more player options, e.g. --perf --size 800x600]
#   printf 'wait 3\nclick startButton\nwait 2\nquit\n' | player/run-sample.sh 4961
# Commands: click|show <element> | key <Key> [down|up|tap] | move x y | point <object> | down|up [button]
#   | scroll dy | camera | link <url> | wait s | quit   (player --help lists them); the end of input also quits
set -euo pipefail
cd "$(dirname "$0")/.."
lesson=(--lesson 4961); if [[ ${1:-} =~ ^[0-9]+$ ]]; then lesson=(--lesson "$1"); shift; elif [[ ${1:-} == home ]]; then lesson=(); shift; fi
art=${TMPDIR:-/tmp}/viewer-start
mkdir -p "$art"
for project in stubs/SpaceServer/SpaceServer.csproj player/Player.csproj; do
  dotnet build "$project" --artifacts-path "$art" -nologo -v q >"$art/build.log" 2>&1 || { cat "$art/build.log" >&2; exit 1; }
done
port=5055
while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
log="$art/space-server.log"; rm -f "$log"
dotnet "$art/bin/SpaceServer/debug/SpaceServer.dll" --port "$port" >"$log" 2>&1 &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
for _ in $(seq 100); do grep -q listening "$log" 2>/dev/null && break; sleep 0.1; done
echo "[run-sample] $(head -n1 "$log"); requests logged to $log" >&2
base="http://127.0.0.1:$port/"
player=("$art/bin/Player/debug/Player") # the app host, so an update's relaunch starts the player again
[ -x "${player[0]}" ] || player=(dotnet "$art/bin/Player/debug/Player.dll")
"${player[@]}" --api-base "$base" --update-url "${base}updates/latest.json" "${lesson[@]}" "$@" | cat # until a relaunched player ends too
