#!/usr/bin/env bash
# The test command: installs what is missing, builds the program and its tests, and runs the tests
# under mono and Xvfb. It ends with the line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."
packages="mono-runtime mono-devel libmono-system-windows-forms4.0-cil libmono-system-io-compression4.0-cil libgdiplus xvfb xauth gcc xdg-utils ffmpeg"
missing=""
for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  sudo=""; [ "$(id -u)" = 0 ] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y $missing
fi
dotnet build tests/AudioREC.Tests.csproj -c Release -nologo -v q
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
status=0
HOME=$(mktemp -d) timeout 1500 xvfb-run -a -s "-screen 0 1280x900x24" mono "$runner" tests/bin/Release/net48/AudioREC.Tests.dll -noshadow -parallel none 2>&1 | tee "$log" || status=$?
summary=$(grep -E "Total: [0-9]+" "$log" | tail -n 1 || true)
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary"); total=${total:-0}
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary"); failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
failed=$(( ${failed:-0} + ${errors:-0} ))
echo "$(( total - failed - ${skipped:-0} )) passed, $failed failed"
[ "$status" = 0 ] && [ "$failed" = 0 ] && [ "$total" -gt 0 ]
