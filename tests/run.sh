#!/usr/bin/env bash
# Builds the installer and its tests, starts nothing by hand (the tests start the stand-in
# server of stubs/ themselves and this script stops it), and runs every test with Mono under Xvfb.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Installer.Tests -c Release -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
trap 'bash stubs/server.sh stop' EXIT
MONO_IOMAP=all xvfb-run -a -s "-screen 0 1024x768x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/Installer.Tests/bin/Release/net48/Installer.Tests.dll | tee /tmp/installer-tests.log
# the runner's totals as one plain closing line
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/installer-tests.log |
  { read -r t e f s; echo "$((t - e - f - s)) passed, $((e + f)) failed, $s skipped"; }
