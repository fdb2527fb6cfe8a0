#!/usr/bin/env bash
# Prepares the PostgreSQL database behind the SQL Server stand-in: installs PostgreSQL where it is
# missing, starts its cluster, and makes role and database "pam" (password "pam") afresh with
# schema.sql loaded. Any further .sql files given are loaded after it (sample data).
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
if ! command -v pg_lsclusters >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
read -r version cluster _ < <(pg_lsclusters --no-header | head -n 1)
pg_ctlcluster "$version" "$cluster" start 2>/dev/null || true
as_postgres() { su postgres -c "psql -q -v ON_ERROR_STOP=1 $*"; }
as_postgres "-c \"DROP DATABASE IF EXISTS pam\""
as_postgres "-c \"DO \\\$\\\$BEGIN IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'pam') THEN CREATE ROLE pam LOGIN PASSWORD 'pam'; END IF; END\\\$\\\$\""
as_postgres "-c \"CREATE DATABASE pam OWNER pam\""
for file in "$here/schema.sql" "$@"; do
  PGPASSWORD=pam psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U pam -d pam -f "$file"
done
