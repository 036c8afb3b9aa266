#!/usr/bin/env bash
# Builds everything and runs the tests, with the stand-ins of stubs/ running for them and, for
# the tests that run the main window, a virtual X display.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/start.sh
trap 'bash stubs/stop.sh' EXIT
# The tests that run MainForm need an X display: a virtual one (Xvfb) unless one is set.
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:98
  pgrep -f "Xvfb :98" >/dev/null || { Xvfb :98 -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
dotnet build Dalvavel.sln -v q -nologo
dotnet test tests/Dalvavel.Tests --no-build -nologo | tee /tmp/dalvavel-test.log
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/dalvavel-test.log
