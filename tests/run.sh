#!/usr/bin/env bash
# Builds the solution and runs every test under Mono (Xvfb gives the WinForms/Eto windows a display).
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Ant.sln -c Release -nologo -v q
runner="$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net4*/xunit.console.exe | tail -1)"
out="$(mktemp)"
dll=tests/Ant.Tests/bin/Release/net48/Ant.Tests.dll
# The separate WinForms program's test runs in its own process: Mono's WinForms driver does not
# take two UI threads (that program's and the host program's) in one process.
wf=Ant.Tests.WindowsFormsApplicationTests
set +e
xvfb-run -a mono "$runner" "$dll" -noshadow -parallel none -class "$wf" "$@" 2>&1 | tee "$out"
rc1=${PIPESTATUS[0]}
xvfb-run -a mono "$runner" "$dll" -noshadow -parallel none -noclass "$wf" "$@" 2>&1 | tee -a "$out"
rc=${PIPESTATUS[0]}
set -e
[ "$rc" -eq 0 ] && rc=$rc1
sum() { grep -oE "$1: [0-9]+" "$out" | awk '{ n += $2 } END { print n + 0 }'; }
total=$(sum Total); failed=$(sum Failed); errors=$(sum Errors); skipped=$(sum Skipped)
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
rm -f "$out"
exit $rc
