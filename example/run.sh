#!/usr/bin/env bash
# Starts the directory stand-in on 127.0.0.1, runs the example on the given feed file, then stops the stand-in.
set -euo pipefail
feed=$(realpath "$1")
cd "$(dirname "$0")/.."
dotnet build -v q stubs/DirectoryStandIn >/dev/null && dotnet build -v q example >/dev/null
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
dotnet stubs/DirectoryStandIn/bin/Debug/net10.0/DirectoryStandIn.dll "http://127.0.0.1:$port" tests/directory.json &
pid=$!
trap 'kill $pid' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
dotnet example/bin/Debug/net10.0/Example.dll "$feed" "http://127.0.0.1:$port/"
