#!/usr/bin/env bash
# Builds the back end and the SQL Server stand-in, then runs the tests (they start the stack themselves).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src/obviLor.csproj
dotnet build stubs/SqlServer/SqlServer.csproj
dotnet test tests/Tests.csproj "$@"
