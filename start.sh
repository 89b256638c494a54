#!/usr/bin/env bash
# ./start.sh MAP.w3x < SESSION: builds if needed, starts the cloud stand-in on a free loopback port (data in
# .cloud-data, kept between runs), then runs the game stand-in with the plug-in and MAP loaded in the 32-bit
# Mono; each line of standard input is a native call (see stubs/Host/Host.cs). The server stops at the end.
set -eo pipefail
[ -f "$1" ] || { echo "usage: ./start.sh MAP.w3x < SESSION" >&2; exit 2; }
map=$(realpath "$1"); cd "$(dirname "$0")"
stubs/mono32 --version >/dev/null
for p in GARVOVEL.RuntimeCompanion/GARVOVEL.RuntimeCompanion.csproj stubs/Host/Host.csproj stubs/CloudControl/CloudControl.csproj; do
  dotnet build "$p" -nologo -v q "-clp:ErrorsOnly;NoSummary" >&2
done
log=$(mktemp); stubs/mono32 stubs/CloudControl/bin/Debug/net48/CloudControl.exe http://127.0.0.1:0/ "${GARVOVEL_CLOUD_DATA:-$PWD/.cloud-data}" > "$log" &
server=$!; trap 'kill $server 2>/dev/null; rm -f "$log"' EXIT
for _ in $(seq 100); do origin=$(head -n 1 "$log"); [ -n "$origin" ] && break; sleep 0.1; done
GARVOVEL_CONTROL_ORIGIN=$origin stubs/mono32 stubs/Host/bin/Debug/net48/Host.exe "$map" GARVOVEL.RuntimeCompanion/bin/Debug/net48/GARVOVEL.RuntimeCompanion.dll
