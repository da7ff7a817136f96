#!/usr/bin/env bash
# Starts the SQL Server stand-in (stubs/SqlServerStandIn) in the background on 127.0.0.1:14330, which hands the
# migration tool's T-SQL to MariaDB (start that first: scripts/start-mariadb.sh). Idempotent: a second call finds
# the port answering and returns. Log: /tmp/fiscalapp-sqlserver-standin.log. Extra arguments go to `dotnet run`
# (scripts/test.sh passes --no-build after building the solution).
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${SQLSERVER_STANDIN_PORT:-14330}"
LOG="${SQLSERVER_STANDIN_LOG:-/tmp/fiscalapp-sqlserver-standin.log}"
answers() { (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; }

answers && exit 0
nohup dotnet run --project stubs/SqlServerStandIn "$@" -- "$PORT" >"$LOG" 2>&1 &
for _ in $(seq 1 240); do
    answers && { echo "SQL Server stand-in on 127.0.0.1:$PORT (log $LOG)"; exit 0; }
    sleep 0.5
done
echo "The SQL Server stand-in did not start; see $LOG" >&2
exit 1
