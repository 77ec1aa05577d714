#!/usr/bin/env bash
# Builds the app, its tests and the platform stand-in, starts the stand-in, and runs the tests
# under Xvfb with a fresh HOME (Mono reads HOME once, for the data and Videos folders).
set -euo pipefail
cd "$(dirname "$0")/../.."
dotnet build stubs/server -v q -nologo
dotnet build tests/Lorvoria.Desktop.Tests -v q -nologo
dotnet run --project stubs/server --no-build --urls http://127.0.0.1:5080 > /tmp/lorvoria-server.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 60); do (echo > /dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 1; done
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_HOME="$HOME"
HOME=$(mktemp -d) LORVORIA_API=http://127.0.0.1:5080 LORVORIA_UPDATES=http://127.0.0.1:5080/downloads/optameet/latest.json \
  xvfb-run -a dotnet test tests/Lorvoria.Desktop.Tests --no-build "$@"
