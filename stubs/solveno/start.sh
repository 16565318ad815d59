#!/usr/bin/env bash
# Starts the solveno.vn stand-in (server.py) on 127.0.0.1:443. First, once per folder: makes a
# throwaway CA and a certificate for solveno.vn with openssl in $SOLVENO_CERTS (a temporary folder,
# never committed), trusts that CA for Mono in this user's store (cert-sync --user, so HOME matters),
# and maps solveno.vn to 127.0.0.1 in /etc/hosts when it isn't. Arguments go on to server.py.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
certs=${SOLVENO_CERTS:-/tmp/solveno-stand-in}
mkdir -p "$certs"
if ! openssl x509 -checkend 86400 -noout -in "$certs/server.crt" >/dev/null 2>&1; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Stand-in CA for solveno.vn" \
        -keyout "$certs/ca.key" -out "$certs/ca.crt" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -subj "/CN=solveno.vn" -keyout "$certs/server.key" -out "$certs/server.csr" 2>/dev/null
    printf 'subjectAltName=DNS:solveno.vn\nextendedKeyUsage=serverAuth\n' > "$certs/ext.cnf"
    openssl x509 -req -in "$certs/server.csr" -CA "$certs/ca.crt" -CAkey "$certs/ca.key" -CAcreateserial \
        -days 30 -extfile "$certs/ext.cnf" -out "$certs/server.crt" 2>/dev/null
fi
cert-sync --quiet --user "$certs/ca.crt" >/dev/null
grep -qE '^127\.0\.0\.1[[:space:]].*\bsolveno\.vn\b' /etc/hosts || echo "127.0.0.1 solveno.vn" >> /etc/hosts
exec python3 "$here/server.py" --cert "$certs/server.crt" --key "$certs/server.key" "$@"
