#!/usr/bin/env bash
# Builds everything and runs every test: starts MariaDB (and the stand-ins the tests use) first.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/start-mariadb.sh
dotnet build FiscalApp.sln -nologo -v q
scripts/start-sqlserver-standin.sh --no-build   # the migration tests' old database
scripts/start-smtp-standin.sh                    # the mail tests' SMTP server
dotnet test FiscalApp.sln --no-build -nologo -v q
