#!/usr/bin/env bash
# Builds and starts the service on 127.0.0.1: the SQL Server stand-in (stubs/SqlServer),
# fastcgi-mono-server4 with the web root, and nginx in front. Stops them all on exit.
# WEBROOT (default src/), DATA (databases, default run/data), PORT (default 8080),
# SQL_PORT (default 1433) and FCGI_PORT (default 9000) may be set.
set -eu
top=$(cd "$(dirname "$0")/.." && pwd)
WEBROOT=${WEBROOT:-$top/src}
RUN=${RUN:-$top/run}
DATA=${DATA:-$RUN/data}
PORT=${PORT:-8080}
SQL_PORT=${SQL_PORT:-1433}
FCGI_PORT=${FCGI_PORT:-9000}
mkdir -p "$RUN" "$DATA"

dotnet build "$top/src" -nologo -v q
dotnet build "$top/stubs/SqlServer" -nologo -v q -o "$RUN/sqlserver"

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
dotnet "$RUN/sqlserver/SqlServer.dll" "$DATA" "$SQL_PORT" &
fastcgi-mono-server4 --applications=/:"$WEBROOT" --socket=tcp:127.0.0.1:"$FCGI_PORT" > "$RUN/fastcgi.log" 2>&1 &
sed -e "s|@PORT@|$PORT|; s|@FCGI@|$FCGI_PORT|; s|@ROOT@|$WEBROOT|" "$top/host/nginx.conf" > "$RUN/nginx.conf"
nginx -p "$RUN" -c "$RUN/nginx.conf" &
echo "service on http://127.0.0.1:$PORT/ (SQL Server stand-in on 127.0.0.1,$SQL_PORT)"
wait
