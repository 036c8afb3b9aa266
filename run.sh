#!/usr/bin/env bash
# Starts the stand-ins of stubs/, then the program under Mono on a virtual X display (Xvfb).
# Arguments are handed to the program, e.g. `bash run.sh disk` for an agent mode.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build 002_Dalvavel/Dalvavel.UI.csproj -v q -nologo
bash stubs/start.sh
trap 'bash stubs/stop.sh' EXIT
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
mono 002_Dalvavel/bin/Debug/net48/Dalvavel.UI.exe "$@"
