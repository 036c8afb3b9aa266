#!/usr/bin/env bash
# Stops the web stand-in started by start.sh (by the pid it wrote).
here="$(cd "$(dirname "$0")" && pwd)"
[ -f "$here/.run/pid" ] && kill "$(cat "$here/.run/pid")" 2>/dev/null
rm -f "$here/.run/pid"
exit 0
