#!/usr/bin/env bash
# Starts the migration tool (001_FiscalMigrationTool) with what it needs here: MariaDB (the new database) and the
# SQL Server stand-in (the old database, 127.0.0.1,14330). Arguments go to the tool: none = the wizard,
# `--config <file>` = a headless run (a relative path is taken from the current directory).
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
"$ROOT/scripts/start-mariadb.sh" >/dev/null
"$ROOT/scripts/start-sqlserver-standin.sh" >/dev/null
exec dotnet run --project "$ROOT/001_FiscalMigrationTool" -- "$@"
