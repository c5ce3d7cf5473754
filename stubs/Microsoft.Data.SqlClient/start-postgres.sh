#!/usr/bin/env bash
# Stand-in for the SQL Server DORREZA: installs and starts the local PostgreSQL (127.0.0.1:5432) that the
# Microsoft.Data.SqlClient stand-in talks to, creates database dorreza and applies src/Database/DORREZA.sql
# (T-SQL) through the stand-in. Idempotent; quick when all is up. Run as root (Debian).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(cd "$here/../.." && pwd)
cd /tmp # runuser -u postgres needs a readable working directory
as_pg() { runuser -u postgres -- "$@"; }

if ! command -v pg_ctlcluster >/dev/null || ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -n | tail -1)
pg_lsclusters -h | grep -q "^$ver main " || pg_createcluster "$ver" main >/dev/null
pg_lsclusters -h | grep "^$ver main " | grep -q online || pg_ctlcluster "$ver" main start

# The stand-in's default setting (KAYAK_PG_CONNECTION unset): postgres / postgres over 127.0.0.1.
if [ -z "${KAYAK_PG_CONNECTION:-}" ] && ! PGPASSWORD=postgres psql -h 127.0.0.1 -U postgres -d postgres -tAc 'SELECT 1' >/dev/null 2>&1; then
    as_pg psql -qc "ALTER USER postgres PASSWORD 'postgres'"
fi
as_pg psql -tAc "SELECT 1 FROM pg_database WHERE datname = 'dorreza'" | grep -q 1 || as_pg createdb dorreza

exe="$here/apply/bin/Debug/net48/apply-tsql.exe"
if [ ! -f "$exe" ] || [ -n "$(find "$here" -name '*.cs*' -not -path '*/obj/*' -not -path '*/bin/*' -newer "$exe")" ]; then
    dotnet build "$here/apply" -nologo -v q >/dev/null
fi
mono "$exe" "$root/src/Database/DORREZA.sql" dorreza
