#!/usr/bin/env bash
# Stops the stand-ins that start.sh started.
here=$(cd "$(dirname "$0")" && pwd)
state=${DALVAVEL_STUBS:-$HOME/.dalvavel-stubs}
for s in sql smtp relay; do
  [ -f "$state/run/$s.pid" ] && kill "$(cat "$state/run/$s.pid")" 2>/dev/null
  rm -f "$state/run/$s.pid"
done
bash "$here/web/stop.sh"
exit 0
