#!/usr/bin/env bash
# Builds the service and serves it at http://localhost:8080/SMS.asmx until stopped,
# with the SQL Server stand-in from stubs/ printing each row it stores.
set -e
cd "$(dirname "$0")"
dotnet build src -nologo -v q
dotnet build stubs -nologo -v q
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
mono stubs/bin/SqlServer.exe &
fastcgi-mono-server4 /applications=/:"$PWD/src" /socket=tcp:127.0.0.1:9000 &
nginx -p "$PWD/" -c host/nginx.conf &
wait
