#!/usr/bin/env bash
# Makes a local CA and one server certificate for every host name in stubs/hosts.txt, and trusts the
# CA for the system (update-ca-certificates) and for Mono (cert-sync). Nothing here goes into git:
# the files go to $1, else $DALVAVEL_STUBS, else $HOME/.dalvavel-stubs (ca.crt, ca.key, server.crt,
# server.key, ca.crl). The SQL Server stand-in reads server.crt/server.key from there (--certs DIR)
# and serves ca.crl at http://127.0.0.1:1480/ca.crl, the CRL distribution point written into
# server.crt: Microsoft.Data.SqlClient checks revocation when it validates the certificate.
# Run again after hosts.txt changes; the CA is kept, so the trust stays valid. Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-${DALVAVEL_STUBS:-$HOME/.dalvavel-stubs}}
mkdir -p "$out"
chmod 700 "$out"

names=$(sed -e 's/#.*//' -e 's/[[:space:]]//g' "$here/../hosts.txt" | grep -v '^$')
[ -n "$names" ] || { echo "certs.sh: no host names in stubs/hosts.txt" >&2; exit 1; }

if [ ! -s "$out/ca.key" ] || [ ! -s "$out/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout "$out/ca.key" -out "$out/ca.crt" -subj "/CN=Dalvavel stand-ins local CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  echo "certs.sh: made CA $out/ca.crt"
  # a new CA: drop CRLs that .NET cached for an earlier one of the same name
  rm -f "$HOME"/.dotnet/corefx/cryptography/crls/*.crl 2>/dev/null || true
fi

# an empty CRL of the CA, valid for ten years, in DER
mkdir -p "$out/ca-db"
[ -f "$out/ca-db/index.txt" ] || : > "$out/ca-db/index.txt"
[ -f "$out/ca-db/crlnumber" ] || echo 1000 > "$out/ca-db/crlnumber"
cat > "$out/ca-db/ca.cnf" <<CNF
[ ca ]
default_ca = stub_ca
[ stub_ca ]
database = $out/ca-db/index.txt
crlnumber = $out/ca-db/crlnumber
default_md = sha256
default_crl_days = 3650
CNF
openssl ca -batch -gencrl -config "$out/ca-db/ca.cnf" -keyfile "$out/ca.key" -cert "$out/ca.crt" -out "$out/ca-db/ca.crl.pem" 2>/dev/null
openssl crl -in "$out/ca-db/ca.crl.pem" -outform DER -out "$out/ca.crl"

san="DNS:localhost,IP:127.0.0.1"
for n in $names; do san="$san,DNS:$n"; done
cat > "$out/server.ext" <<EXT
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$san
crlDistributionPoints=URI:http://127.0.0.1:1480/ca.crl
EXT
openssl req -newkey rsa:2048 -nodes -sha256 -keyout "$out/server.key" -out "$out/server.csr" \
  -subj "/CN=$(echo "$names" | head -n 1)" 2>/dev/null
openssl x509 -req -sha256 -days 825 -in "$out/server.csr" -CA "$out/ca.crt" -CAkey "$out/ca.key" \
  -CAcreateserial -out "$out/server.crt" -extfile "$out/server.ext" 2>/dev/null
chmod 600 "$out/server.key" "$out/ca.key"
rm -f "$out/server.csr"
echo "certs.sh: made $out/server.crt for: $(echo $names)"

# trust for the system (OpenSSL, .NET on Linux)
install -m 644 "$out/ca.crt" /usr/local/share/ca-certificates/dalvavel-stubs-ca.crt
update-ca-certificates >/dev/null
echo "certs.sh: CA trusted in /etc/ssl/certs"

# trust for Mono (mono-complete may still be installing: wait for cert-sync up to 15 minutes)
for _ in $(seq 1 180); do command -v cert-sync >/dev/null 2>&1 && break; sleep 5; done
if command -v cert-sync >/dev/null 2>&1; then
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
  echo "certs.sh: CA trusted for Mono (cert-sync)"
else
  echo "certs.sh: cert-sync not found (is mono-complete installed?); run: cert-sync /etc/ssl/certs/ca-certificates.crt" >&2
  exit 1
fi
