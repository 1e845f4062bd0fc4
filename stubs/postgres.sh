#!/bin/bash
# Installs and starts the PostgreSQL that the SQL Server stand-in (stubs/SqlServer) hands its
# statements to, and makes a superuser role for the current OS user, so that the stand-in
# connects through the Unix socket with no password. Safe to run twice.
set -e
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
read -r version cluster _ < <(pg_lsclusters -h)
pg_ctlcluster "$version" "$cluster" status >/dev/null || pg_ctlcluster "$version" "$cluster" start
user=$(id -un)
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '$user'\"" | grep -q 1; then
    su postgres -c "createuser --superuser '$user'"
fi
