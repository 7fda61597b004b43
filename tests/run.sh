#!/usr/bin/env bash
# Builds everything, starts PostgreSQL and the stand-ins (SQL Server on 1433, Prinono API on 5080), loads
# db/schema.sql through the SQL Server stand-in, runs the xunit tests under Mono and Xvfb, then stops the stand-ins.
set -u
cd "$(dirname "$0")/.."
dotnet build QuantumFastSell.sln -v q -nologo || exit 1

pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; done; }
trap cleanup EXIT
wait_port() { for _ in $(seq 1 100); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 did not open"; return 1; }

pg_ctlcluster 15 main start 2>/dev/null || true
wait_port 5432 || exit 1
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\"" >/dev/null || exit 1

PG="Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres"
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port=1433 --pg="$PG" > /tmp/qfs-sqlserver.log 2>&1 &
pids+=($!)
dotnet stubs/PrinonoApi/bin/Debug/net10.0/PrinonoApi.dll --port=5080 --username=prinono --password=prinono123 > /tmp/qfs-prinonoapi.log 2>&1 &
pids+=($!)
wait_port 1433 && wait_port 5080 || exit 1
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --pg="$PG" --load=db/schema.sql || exit 1

out=$(mktemp)
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/QuantumFastSell.Tests.dll -parallel none "$@" > "$out" 2>&1
rc=$?
cat "$out"
summary=$(grep -oE 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
if [ -n "$summary" ]; then
  set -- $(echo "$summary" | grep -oE '[0-9]+')
  echo "$(( $1 - $2 - $3 - $4 )) passed, $(( $2 + $3 )) failed, $4 skipped"
fi
exit $rc
