#!/bin/bash
# Builds the site and serves it on loopback: the SQL Server stand-in (stubs/SqlServer) on the sample
# data, fastcgi-mono-server4 with the site under /rollup, and nginx in front. Ctrl-C stops them all.
# DB_PORT, FCGI_PORT and WEB_PORT pick the ports; APPS ("/path:web root,...") the applications.
set -e
cd "$(dirname "$0")"
DB_PORT=${DB_PORT:-14330} FCGI_PORT=${FCGI_PORT:-9000} WEB_PORT=${WEB_PORT:-8080}
APPS=${APPS:-/rollup:$PWD/web}
dotnet build src -nologo -v q
mkdir -p stubs/SqlServer/bin
mcs -nologo -out:stubs/SqlServer/bin/SqlServer.exe -r:System.Data -r:Mono.Data.Sqlite stubs/SqlServer/SqlServer.cs
RUN=$(mktemp -d)
chmod 755 "$RUN"
trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$RUN"' EXIT
trap exit INT TERM
mono stubs/SqlServer/bin/SqlServer.exe "$DB_PORT" rollup rollup-viewer db/schema.sql stubs/SqlServer/sample-data.sql &
fastcgi-mono-server4 --applications="$APPS" --socket=tcp:127.0.0.1:"$FCGI_PORT" &
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log stderr;
events {}
http {
  access_log off;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $PWD/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
nginx -p "$RUN" -c "$RUN/nginx.conf" &
echo "Dashboard: http://127.0.0.1:$WEB_PORT/rollup/WebForm1.aspx"
wait
