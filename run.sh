#!/usr/bin/env bash
# Starts the stand-ins of stubs/, then the program under Mono on a virtual X display (Xvfb).
# Arguments are handed to the program, e.g. `bash run.sh disk` for an agent mode.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Dalvavel.UI/Dalvavel.UI.csproj -v q -nologo
bash stubs/start.sh
trap 'bash stubs/stop.sh' EXIT
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
# The idle board pings the settings' PingHost (default 1.1.1.1): a run pings this machine instead.
cfg="${XDG_CONFIG_HOME:-$HOME/.config}/Dalvavel/settings.json"
mkdir -p "$(dirname "$cfg")"; [ -s "$cfg" ] || echo '{}' >"$cfg"
python3 -c 'import json, sys; p = sys.argv[1]; s = json.load(open(p, encoding="utf-8-sig")); s["PingHost"] = "127.0.0.1"
json.dump(s, open(p, "w", encoding="utf-8"), ensure_ascii=False, indent=2)' "$cfg"
mono Dalvavel.UI/bin/Debug/net48/Dalvavel.UI.exe "$@"
