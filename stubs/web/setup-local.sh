#!/usr/bin/env bash
# Until the shared stubs/certs.sh and stubs/hosts.sh take stubs/web/hosts.txt: makes a local CA
# and a server certificate for every name of hosts.txt (in .certs/, never committed), trusts the
# CA for the system and for Mono (cert-sync), and points those names at 127.0.0.1 in /etc/hosts.
# Needs root. Safe to run again.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
d="$here/.certs"
mkdir -p "$d"
mapfile -t names < <(grep -v '^\s*#' "$here/hosts.txt" | sed 's/\s//g' | grep .)
if [ ! -f "$d/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=Dalvavel stand-in CA" \
    -keyout "$d/ca.key" -out "$d/ca.crt" 2>/dev/null
fi
san=$(printf 'DNS:%s,' "${names[@]}"); san="${san%,}"
openssl req -newkey rsa:2048 -nodes -subj "/CN=${names[0]}" -keyout "$d/web.key" -out "$d/web.csr" 2>/dev/null
printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "$san" >"$d/web.ext"
openssl x509 -req -in "$d/web.csr" -CA "$d/ca.crt" -CAkey "$d/ca.key" -CAcreateserial -days 825 \
  -extfile "$d/web.ext" -out "$d/web.crt" 2>/dev/null
cp "$d/ca.crt" /usr/local/share/ca-certificates/dalvavel-stand-in-web.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
for n in "${names[@]}"; do
  grep -qE "^127\.0\.0\.1\s+$n(\s|$)" /etc/hosts || echo "127.0.0.1 $n" >>/etc/hosts
done
echo "certificate for ${#names[@]} names in $d; CA trusted; /etc/hosts set"
