#!/usr/bin/env bash
# Installs PostgreSQL from Debian's package when missing, starts it, creates the oblenor role and
# database, and applies db/schema.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
source scripts/env.sh
if ! command -v pg_ctlcluster >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
version=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$version main" || pg_createcluster "$version" main >/dev/null
pg_ctlcluster "$version" main start >/dev/null 2>&1 || true
for _ in $(seq 1 30); do pg_isready -q -h 127.0.0.1 && break; sleep 1; done
as_postgres() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA -c \"$1\""; }
[ "$(as_postgres "select 1 from pg_roles where rolname='oblenor'")" = 1 ] ||
  as_postgres "create role oblenor login password 'oblenor'"
[ "$(as_postgres "select 1 from pg_database where datname='oblenor'")" = 1 ] ||
  as_postgres "create database oblenor owner oblenor"
PGOPTIONS="-c client_min_messages=warning" PGPASSWORD=oblenor psql -h 127.0.0.1 -U oblenor -d oblenor -v ON_ERROR_STOP=1 -q -f db/schema.sql
