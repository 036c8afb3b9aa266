#!/usr/bin/env bash
# Builds everything and runs the tests, with the stand-ins of stubs/ running for them.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
bash stubs/start.sh
trap 'bash stubs/stop.sh' EXIT
dotnet build Dalvavel.sln -v q -nologo
dotnet test tests/Dalvavel.Tests --no-build -nologo | tee /tmp/dalvavel-test.log
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\).*/\2 passed, \1 failed/p' /tmp/dalvavel-test.log
