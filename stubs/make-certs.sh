#!/usr/bin/env bash
# Stand-in for the payment platform's certificates (test use only): makes in DIR a test CA (ca.crt),
# a server certificate for localhost signed by it (server.crt, server.key) and the merchant's
# certificate NAME.p12 signed by it with password KEY, written with -legacy so Mono reads it;
# then trusts ca.crt for Mono with cert-sync --user.
# Usage: make-certs.sh DIR NAME KEY
set -eu
[ $# -eq 3 ] || { echo "uso: $0 DIR NAME KEY" >&2; exit 2; }
dir=$1 name=$2 key=$3
mkdir -p "$dir" && cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Plataforma de prueba CA $(openssl rand -hex 6)" \
  -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 \
  -extfile <(printf 'subjectAltName=DNS:localhost\nextendedKeyUsage=serverAuth\n') -out server.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=$name" -keyout "$name.key" -out "$name.csr" 2>/dev/null
openssl x509 -req -in "$name.csr" -CA ca.crt -CAkey ca.key -CAcreateserial -days 30 \
  -extfile <(printf 'extendedKeyUsage=clientAuth\n') -out "$name.crt" 2>/dev/null
openssl pkcs12 -export -legacy -inkey "$name.key" -in "$name.crt" -passout "pass:$key" -out "$name.p12"
rm -f server.csr "$name.csr" "$name.key" "$name.crt" ca.srl
cert-sync --user ca.crt >/dev/null
