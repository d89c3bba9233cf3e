#!/usr/bin/env bash
# Starts Debian's PostgreSQL for the tests with TLS that VerifyFull accepts: a local CA made here
# and a server certificate for "localhost". Makes the roles the tests use:
#   rapor_admin   (creates the test data)      rapor_okur (read-only report role)
#   rapor_yazar   (can create objects: the hand-SQL policy must refuse it)
# Copies the CA to $1/ca.pem (default /tmp/rapor-run/postgres) and prints nothing else on success.
set -euo pipefail
dir="${1:-/tmp/rapor-run/postgres}"
mkdir -p "$dir"
version=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
conf="/etc/postgresql/$version/main"
# One CA per cluster: the certificates live beside its configuration and every run copies the CA.
if [ ! -f "$conf/rapor-server.key" ]; then
  work=$(mktemp -d)
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=Rapor Test CA" \
    -keyout "$work/ca.key" -out "$work/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout "$work/server.key" -out "$work/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > "$work/san.ext"
  openssl x509 -req -in "$work/server.csr" -CA "$work/ca.pem" -CAkey "$work/ca.key" -CAcreateserial \
    -days 365 -extfile "$work/san.ext" -out "$work/server.pem" 2>/dev/null
  install -o postgres -m 600 "$work/server.key" "$conf/rapor-server.key"
  install -o postgres -m 644 "$work/server.pem" "$conf/rapor-server.pem"
  install -m 644 "$work/ca.pem" "$conf/rapor-ca.pem"
  rm -rf "$work"
fi
cp "$conf/rapor-ca.pem" "$dir/ca.pem"
chmod 755 "$dir"; chmod 644 "$dir/ca.pem"
pg_conftool "$version" main set ssl on
pg_conftool "$version" main set ssl_cert_file "$conf/rapor-server.pem"
pg_conftool "$version" main set ssl_key_file "$conf/rapor-server.key"
pg_conftool "$version" main set listen_addresses localhost
if pg_ctlcluster "$version" main status >/dev/null 2>&1; then pg_ctlcluster "$version" main reload; else pg_ctlcluster "$version" main start; fi
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 <<'SQL'
SELECT 'CREATE ROLE rapor_admin LOGIN SUPERUSER PASSWORD ''rapor_admin'''
  WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'rapor_admin') \gexec
SELECT 'CREATE ROLE rapor_okur LOGIN PASSWORD ''rapor_okur'''
  WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'rapor_okur') \gexec
SELECT 'CREATE ROLE rapor_yazar LOGIN PASSWORD ''rapor_yazar'''
  WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'rapor_yazar') \gexec
SELECT 'CREATE DATABASE rapor OWNER rapor_admin'
  WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = 'rapor') \gexec
SQL
