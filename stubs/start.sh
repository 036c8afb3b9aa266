#!/usr/bin/env bash
# Starts the stand-ins of stubs/ for tries and tests: the SQL Server stand-in (127.0.0.1:1433),
# the mail host stand-in (127.0.0.1:2525), the remote-support relay stand-in (127.0.0.1:5900) and
# the web stand-in (127.0.0.1:80/443). Before that it
# points the host names of stubs/hosts.txt at 127.0.0.1 and makes and trusts the local CA and the
# certificate for them (needs root). State, certificates, the database and received mail live in
# $DALVAVEL_STUBS (default $HOME/.dalvavel-stubs), outside git. Safe to run again.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${DALVAVEL_STUBS:-$HOME/.dalvavel-stubs}
mkdir -p "$state/run"
bash "$here/hosts.sh"
if [ ! -s "$state/server.crt" ] || [ "$here/hosts.txt" -nt "$state/server.crt" ]; then
  bash "$here/sqlserver/certs.sh" "$state"
fi

up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
wait_up() { for _ in $(seq 1 150); do up "$1" && return 0; sleep 0.2; done; echo "stand-in on port $1 did not start; see $state/run" >&2; return 1; }

dll="$here/sqlserver/bin/Debug/net10.0/SqlServerStub.dll"   # built again when missing or older than its sources
if [ ! -f "$dll" ] || [ -n "$(find "$here/sqlserver" -maxdepth 1 -name '*.cs' -newer "$dll")" ]; then
  dotnet build "$here/sqlserver/SqlServerStub.csproj" -v q -nologo >/dev/null
fi
if ! up 1433; then
  nohup dotnet "$here/sqlserver/bin/Debug/net10.0/SqlServerStub.dll" "$state/db" \
    "$here/../Dalvavel.Core/sql/schema.sql" --certs "$state" >"$state/run/sql.log" 2>&1 &
  echo $! >"$state/run/sql.pid"
fi
if ! up 2525; then
  nohup python3 "$here/smtp/smtp_stub.py" --port 2525 --dir "$state/mail" >"$state/run/smtp.log" 2>&1 &
  echo $! >"$state/run/smtp.pid"
fi
if ! up 5900; then
  nohup python3 "$here/relay/relay_stub.py" --port 5900 >"$state/run/relay.log" 2>&1 &
  echo $! >"$state/run/relay.pid"
fi
WEB_CERT="$state/server.crt" WEB_KEY="$state/server.key" bash "$here/web/start.sh" >/dev/null
wait_up 1433
# The try seed (one agency-admin account, a few models; sqlserver/seed.sql), loaded again at each start.
dotnet "$here/sqlserver/bin/Debug/net10.0/SqlServerStub.dll" "$state/db" "$here/../Dalvavel.Core/sql/schema.sql" \
  --seed "$here/sqlserver/seed.sql" >>"$state/run/sql.log" 2>&1 || echo "try seed not loaded; see $state/run/sql.log" >&2
wait_up 2525
wait_up 5900
echo "stand-ins running: SQL Server :1433, mail :2525, relay :5900, web :80/:443"
