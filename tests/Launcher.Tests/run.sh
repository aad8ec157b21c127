#!/usr/bin/env bash
# Builds the launcher and its tests, runs them under Mono with xunit's net48 console runner and
# ends with "Launcher.Tests: N passed, N failed"; exits non-zero when the build or a test fails.
set -uo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/Launcher.Tests.csproj" -c Release -nologo -v q || exit 1
out=$here/bin/Release/net48
log=$(mktemp)
mono "$out/xunit.console.exe" "$out/Launcher.Tests.dll" | tee "$log"
code=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
rm -f "$log"
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
if [ -z "${total:-}" ] || [ "$total" -eq 0 ]; then echo "Launcher.Tests: no test ran"; exit 1; fi
echo "Launcher.Tests: $((total - failed - errors - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$code" -eq 0 ] && [ $((failed + errors)) -eq 0 ]
