#!/usr/bin/env bash
# Points every host name of stubs/hosts.txt at 127.0.0.1 in /etc/hosts (each name is added once),
# so that the project's hard-coded server names reach the local stand-ins. Needs root.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
hosts_file=${HOSTS_FILE:-/etc/hosts}
added=0
while read -r name; do
  name=${name%%#*}; name=$(echo "$name" | tr -d '[:space:]')
  [ -z "$name" ] && continue
  if ! grep -Eq "^[[:space:]]*127\.0\.0\.1([[:space:]]+[^#[:space:]]+)*[[:space:]]+${name//./\\.}([[:space:]]|#|$)" "$hosts_file"; then
    echo "127.0.0.1 $name" >> "$hosts_file"
    added=$((added + 1))
  fi
done < "$here/hosts.txt"
echo "hosts.sh: $added name(s) added to $hosts_file"
