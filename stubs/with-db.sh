#!/usr/bin/env bash
# Runs the command given to it beside a throwaway PostgreSQL cluster on 127.0.0.1 (the database that the
# Oracle and SQL Server stand-ins hand on to) and the SQL Server stand-in (stubs/TdsServer), then stops both
# whatever the command returned. Settings: JALMELIA_PG_PORT (54329), JALMELIA_TDS_PORT (14339); the role,
# password and database are all "jalmelia".
set -u
port=${JALMELIA_PG_PORT:-54329}
export JALMELIA_TDS_PORT=${JALMELIA_TDS_PORT:-14339}
here=$(cd "$(dirname "$0")" && pwd)
dotnet build -v q -nologo "$here/TdsServer/TdsServer.csproj" >/dev/null || exit 1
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
mono "$here/TdsServer/bin/Debug/net48/TdsServer.exe" >"$dir/tds.log" 2>&1 &
tds=$!
for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$JALMELIA_TDS_PORT") 2>/dev/null && break; sleep 0.2; done
"$@"
status=$?
kill $tds
as_postgres "$bin/pg_ctl" -D "$dir/data" -m fast -w stop >/dev/null
rm -rf "$dir"
exit $status
