#!/usr/bin/env bash
# Prepares this machine for the portal stand-in (run as root; safe to run again): a CA and a
# server certificate for portal.obvotro.example in stubs/portal/certs (not tracked), the CA trusted
# by .NET (update-ca-certificates) and Mono (cert-sync), and portal.obvotro.example -> 127.0.0.1.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
certs="$here/certs"
host=portal.obvotro.example
mkdir -p "$certs"
if [[ ! -f $certs/server.crt ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ObvoTro portal stand-in CA" \
    -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=$host" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n' "$host" > "$certs/server.ext"
  openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
    -days 825 -sha256 -extfile "$certs/server.ext" -out "$certs/server.crt" 2>/dev/null
fi
if ! cmp -s "$certs/ca.crt" /usr/local/share/ca-certificates/obvotro-portal-stand-in.crt; then
  cp "$certs/ca.crt" /usr/local/share/ca-certificates/obvotro-portal-stand-in.crt
  update-ca-certificates >/dev/null 2>&1
fi
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt; fi
grep -q "[[:space:]]$host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
