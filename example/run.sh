#!/usr/bin/env bash
# Starts the stand-in server with its example data and the example host against it.
#   bash example/run.sh [user tenant] [project id]     (default: anna@example.com tenant-1)
#   bash example/run.sh <project id>                   (sign in through the module's dialogs)
set -euo pipefail
cd "$(dirname "$0")/.."
port=${PORT:-5080}
dotnet build -v q -nologo stubs/Server >/dev/null
dotnet build -v q -nologo example/ExampleHost >/dev/null
dotnet stubs/Server/bin/Debug/net10.0/Server.dll --urls "http://127.0.0.1:$port" --data stubs/Server/example-data.json --Logging:LogLevel:Default=Warning &
server=$!
trap 'kill $server' EXIT
until curl -sf "http://127.0.0.1:$port/status" >/dev/null; do sleep 0.2; done
[ $# -gt 0 ] || set -- anna@example.com tenant-1
run=(mono example/ExampleHost/bin/Debug/net48/ExampleHost.exe "http://127.0.0.1:$port/" "$@")
if [ -n "${DISPLAY:-}" ]; then "${run[@]}"; else xvfb-run -a "${run[@]}"; fi
