#!/bin/bash
# Installs and starts the PostgreSQL that the SQL Server stand-in (stubs/SqlServer) hands its
# statements to, and makes a superuser role for the current OS user, so that the stand-in
# connects through the Unix socket with no password. Safe to run twice.
set -e
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql
fi
read -r version cluster port _ _ data _ < <(pg_lsclusters -h)
# A server that did not stop cleanly leaves its pid file and socket lock file, whose pid a new
# process may hold, so whether the server answers decides; the stale files go before it starts.
if ! pg_isready -q -p "$port"; then
    rm -f "$data/postmaster.pid" "/var/run/postgresql/.s.PGSQL.$port.lock"
    pg_ctlcluster --skip-systemctl-redirect "$version" "$cluster" start
fi
user=$(id -un)
if ! su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname = '$user'\"" | grep -q 1; then
    su postgres -c "createuser --superuser '$user'"
fi
