#!/usr/bin/env bash
# Starts the web stand-in (server.py) in the background on 127.0.0.1: HTTP :80, HTTPS :443.
# Makes the try data first (make_data.py). The certificate for the names of hosts.txt comes from
# WEB_CERT/WEB_KEY (default server.crt/.key of stubs/sqlserver/certs.sh, which names every host);
# without one only HTTP runs. /etc/hosts must already point the names of stubs/hosts.txt at 127.0.0.1.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
data="${WEB_DATA:-$here/data}"
cert="${WEB_CERT:-${DALVAVEL_STUBS:-$HOME/.dalvavel-stubs}/server.crt}"
key="${WEB_KEY:-${DALVAVEL_STUBS:-$HOME/.dalvavel-stubs}/server.key}"
mkdir -p "$here/.run"
ping() { python3 - <<'PY'
import urllib.request, sys
try:
    sys.exit(0 if urllib.request.urlopen("http://127.0.0.1/_stub/ping", timeout=2).read().startswith(b"ok") else 1)
except Exception:
    sys.exit(1)
PY
}
python3 "$here/make_data.py" "$data" >/dev/null
if ping; then echo "web stand-in already running"; exit 0; fi
args=("$data")
[ -f "$cert" ] && [ -f "$key" ] && args+=(--cert "$cert" --key "$key")
nohup python3 "$here/server.py" "${args[@]}" >"$here/.run/server.log" 2>&1 &
echo $! >"$here/.run/pid"
for _ in $(seq 1 50); do ping && { echo "web stand-in started (pid $(cat "$here/.run/pid"))"; exit 0; }; sleep 0.2; done
echo "web stand-in did not start; see $here/.run/server.log" >&2
exit 1
