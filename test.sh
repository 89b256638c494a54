#!/usr/bin/env bash
# Installs what is missing, builds every project and runs the tests in the 32-bit Mono of stubs/mono32.
set -eo pipefail
cd "$(dirname "$0")"
stubs/mono32 --version >/dev/null
dotnet build tests/Tests.csproj -nologo -v q "-clp:ErrorsOnly;NoSummary"
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
log=$(mktemp); trap 'rm -f "$log"' EXIT
cd tests/bin/Debug/net48
set +e; ../../../../stubs/mono32 "$runner" Tests.dll -parallel none "$@" | tee "$log"; rc=${PIPESTATUS[0]}; set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" | { read t e f s && echo "tests: $((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
exit $rc
