#!/usr/bin/env bash
# Builds every project, with the card-reader stand-in, and runs the tests under Mono.
set -uo pipefail
cd "$(dirname "$0")"
dotnet build SmartTerminal.slnx || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe"
log=$(mktemp)
mono "$runner" tests/bin/Debug/net48/SmartTerminal.Tests.dll -noshadow | tee "$log"
status=${PIPESTATUS[0]}
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" |
  awk '{ print "tests: " $1 - $2 - $3 - $4 " passed, " $2 + $3 " failed, " $4 " skipped" }'
rm -f "$log"
exit "$status"
