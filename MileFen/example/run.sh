#!/bin/sh
# MileFen example: starts the statistics server stand-in (stubs/StatsServer) on 127.0.0.1:${PORT:-18000} with a key,
# runs the example client against it (secured packets), stops the server and shows what it received.
set -e
cd "$(dirname "$0")/../.."
PORT=${PORT:-18000}
BIN=bin/Debug/net48
dotnet build -v q -nologo stubs/StatsServer/StatsServer.csproj >/dev/null
dotnet build -v q -nologo MileFen/example/MileFenExample.csproj >/dev/null
OUT=$(mktemp)
mono stubs/StatsServer/$BIN/StatsServer.exe "$PORT" examplekey >"$OUT" &
SERVER=$!
sleep 1
mono MileFen/example/$BIN/MileFenExample.exe "http://127.0.0.1:$PORT/" examplekey || RC=$?
kill $SERVER
echo "--- the server received:"
cat "$OUT"
rm -f "$OUT"
exit ${RC:-0}
