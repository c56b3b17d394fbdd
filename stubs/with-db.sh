#!/usr/bin/env bash
# Runs the command given to it beside a throwaway PostgreSQL cluster on 127.0.0.1 (the database that the
# Oracle and SQL Server stand-ins hand on to), then stops the cluster whatever the command returned.
# Settings: JALMELIA_PG_PORT (54329); the role, password and database are all "jalmelia".
set -u
port=${JALMELIA_PG_PORT:-54329}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
dir=$(mktemp -d)
chown postgres "$dir"
as_postgres() { runuser -u postgres -- "$@"; }
as_postgres "$bin/initdb" -D "$dir/data" --auth-local=trust --auth-host=scram-sha-256 >"$dir/initdb.log" || { cat "$dir/initdb.log"; exit 1; }
as_postgres "$bin/pg_ctl" -D "$dir/data" -l "$dir/server.log" -w \
  -o "-p $port -k $dir -c listen_addresses=127.0.0.1" start >/dev/null || { cat "$dir/server.log"; exit 1; }
as_postgres psql -q -h "$dir" -p "$port" -d postgres \
  -c "CREATE ROLE jalmelia LOGIN PASSWORD 'jalmelia'" -c "CREATE DATABASE jalmelia OWNER jalmelia"
export JALMELIA_PG="Host=127.0.0.1;Port=$port;Username=jalmelia;Password=jalmelia;Database=jalmelia"
"$@"
status=$?
as_postgres "$bin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null
rm -rf "$dir"
exit $status
