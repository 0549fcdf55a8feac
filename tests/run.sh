#!/usr/bin/env bash
# Builds the program and its tests, runs every test under Xvfb and ends with "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build NoBattery.Tests.csproj -nologo -v q || exit 1
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
out=$(mktemp)
xvfb-run -a mono "$runner" bin/NoBattery.Tests.dll -noshadow 2>&1 | tee "$out"
code=${PIPESTATUS[0]}
line=$(grep -oE "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+" "$out" | tail -n 1)
rm -f "$out"
read -r total errors failed skipped <<< "$(echo "$line" | grep -oE "[0-9]+" | tr '\n' ' ')"
echo "$(( ${total:-0} - ${errors:-0} - ${failed:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ -n "$line" ] && [ "$code" -eq 0 ]
