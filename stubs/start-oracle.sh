#!/usr/bin/env bash
# Starts the stand-in for the Oracle server: PostgreSQL with role and database ora and the setup script
# stubs/Oracle.DataAccess/setup.sql loaded. Idempotent; installs PostgreSQL with apt-get only if it is missing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v pg_ctlcluster >/dev/null 2>&1; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$ver main " || pg_createcluster "$ver" main >/dev/null
pg_lsclusters -h | grep "^$ver main " | grep -q online || pg_ctlcluster "$ver" main start
for _ in $(seq 30); do pg_isready -q -h localhost && break; sleep 1; done
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAc \"$1\""; }
[ "$(as_postgres "select 1 from pg_roles where rolname = 'ora'")" = 1 ] || as_postgres "create role ora login password 'ora'"
[ "$(as_postgres "select 1 from pg_database where datname = 'ora'")" = 1 ] || as_postgres "create database ora owner ora"
PGPASSWORD=ora psql -v ON_ERROR_STOP=1 -q -h localhost -U ora -d ora -f "$here/Oracle.DataAccess/setup.sql"
echo "oracle stand-in ready: Host=localhost;Username=ora;Password=ora;Database=ora"
