#!/usr/bin/env bash
# Builds, starts the service with the SQL Server stand-in on a copy of the web root, runs the tests, stops it.
set -eu
top=$(cd "$(dirname "$0")" && pwd)
run=$(mktemp -d)
dotnet build "$top/src" -nologo -v q
dotnet build "$top/tests" -nologo -v q
cp -r "$top/src" "$run/www"
rm -f "$run/www/Message.config"
export WEBROOT=$run/www RUN=$run DATA=$run/data PORT=8091 SQL_PORT=14331 FCGI_PORT=9091
export SERVICE_URL=http://127.0.0.1:$PORT/ SQL_SERVER=127.0.0.1,$SQL_PORT
"$top/host/start.sh" > "$run/start.log" 2>&1 &
host=$!
trap 'kill $host; wait $host' EXIT
for i in $(seq 60); do
  curl -sf "${SERVICE_URL}hhh/Message/get" > /dev/null && break
  sleep 2
done
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$top/tests/bin/MessageSendApiServices.Tests.dll" \
  || { cat "$run/start.log" "$run/fastcgi.log"; exit 1; }
