#!/bin/bash
# Builds everything, starts the SQL Server stand-in on a fresh SQLite file at the port that
# tests/App.config names, runs the tests and stops the stand-in.
set -e
cd "$(dirname "$0")"
PORT=$(grep -o '127.0.0.1,[0-9]*' tests/App.config | head -1 | cut -d, -f2)
dotnet build stubs/SqlServer/SqlServer.csproj -v q -nologo
DB=$(mktemp -d)/test.db
mono stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe "$PORT" "$DB" &
SERVER=$!
sleep 1
trap 'kill $SERVER; rm -rf "$(dirname "$DB")"' EXIT
dotnet test tests/Solvivia.Framework.Data.Tests.csproj "$@"
