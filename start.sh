#!/usr/bin/env bash
# Builds the back end and serves a web root on 127.0.0.1: Mono's FastCGI ASP.NET server behind nginx,
# both in the background, with MariaDB (demo database loaded) and the SQL Server stand-in on 1433.
# Running it again restarts them.
# Usage: ./start.sh [PORT (8080)] [WEBROOT (web)]
set -euo pipefail
cd "$(dirname "$0")"
PORT=${1:-8080}
WEBROOT=$(realpath "${2:-web}")
RUN=/tmp/backend-$PORT
dotnet build BackEnd.csproj -v q -nologo >/dev/null
dotnet build stubs/sqlserver -v q -nologo >/dev/null

mariadb-admin ping >/dev/null 2>&1 || service mariadb start >/dev/null
mariadb -u root < stubs/sqlserver/schema.sql

mkdir -p "$RUN"
for pidfile in "$RUN"/fastcgi.pid "$RUN"/nginx.pid /tmp/backend-sqlserver.pid; do
  [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
  rm -f "$pidfile"
done
sleep 1
rm -f "$RUN/fastcgi.sock"

cat > "$RUN/nginx.conf" <<CONF
daemon off;
user root;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body;
  fastcgi_temp_path $RUN/fastcgi;
  proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi;
  scgi_temp_path $RUN/scgi;
  server {
    listen 127.0.0.1:$PORT;
    root $WEBROOT;
    location / {
      fastcgi_pass unix:$RUN/fastcgi.sock;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF

setsid dotnet stubs/sqlserver/bin/Debug/net10.0/SqlServerStandIn.dll 1433 </dev/null >/tmp/backend-sqlserver.log 2>&1 &
echo $! > /tmp/backend-sqlserver.pid
setsid fastcgi-mono-server4 /applications=/:"$WEBROOT" /socket=unix:"$RUN/fastcgi.sock" \
  </dev/null >"$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
setsid nginx -c "$RUN/nginx.conf" </dev/null >"$RUN/nginx.log" 2>&1 &

for _ in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/include/restproxy.aspx" || true)
  if [ "$code" = 200 ] && (: </dev/tcp/127.0.0.1/1433) 2>/dev/null; then echo "Back end serving $WEBROOT on http://127.0.0.1:$PORT/"; exit 0; fi
  sleep 1
done
echo "The back end did not answer; see $RUN/" >&2
exit 1
