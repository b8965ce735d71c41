#!/usr/bin/env bash
# Starts the stub Modrinth API on a loopback port, then the example host against it over the server
# folder given as the first argument (default: ./server); stops the stub when the example ends.
set -e
cd "$(dirname "$0")"
port=${PORT:-5080}
dotnet build StorePlugin.slnx -v q -nologo >&2
dotnet stubs/ModrinthApi/bin/Debug/net10.0/ModrinthApi.dll --urls "http://127.0.0.1:$port" &
stub=$!
trap 'kill $stub' EXIT
until curl -sf "http://127.0.0.1:$port/tag/loader" > /dev/null; do kill -0 $stub; sleep 0.2; done
MODRINTH_API_BASE="http://127.0.0.1:$port" dotnet example/bin/Debug/net10.0/Example.dll "${1:-server}"
