#!/usr/bin/env bash
# Builds everything and runs every test: starts MariaDB (and the stand-ins the tests use) first.
set -euo pipefail
cd "$(dirname "$0")/.."
scripts/start-mariadb.sh
dotnet build FiscalApp.sln -nologo -v q
dotnet test FiscalApp.sln --no-build -nologo -v q
