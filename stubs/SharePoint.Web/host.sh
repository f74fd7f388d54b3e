#!/usr/bin/env bash
# Stand-in for SharePoint's web front end (not SharePoint): fastcgi-mono-server4 behind nginx,
# on the site URL's port of the loopback address only, serving the web root and hive the build lays
# out. Settings as everywhere: SP_FARM_FILE, SP_HIVE, SP_SITE_URL (see README).
# Usage: stubs/SharePoint.Web/host.sh [--no-build]     (stop it with Ctrl+C)
set -euo pipefail
repo=$(cd "$(dirname "$0")/../.." && pwd)
export SP_FARM_FILE=$(realpath -m "${SP_FARM_FILE:-build/farm.json}")
export SP_HIVE=$(realpath -m "${SP_HIVE:-build/hive}")
export SP_SITE_URL=${SP_SITE_URL:-http://127.0.0.1:8080}
port=${SP_SITE_URL##*:}
port=${port%%/*}
[ "${1:-}" = --no-build ] || dotnet build "$repo/TermManager.sln" -nologo -v q
web=$(realpath "$SP_HIVE/../web")
run=$(mktemp -d "/tmp/sp-web-$port-XXXXXX")

sed -e "s|@RUN@|$run|g" -e "s|@WEB@|$web|g" -e "s|@PORT@|$port|g" -e "s|@USER@|$(id -un)|g" > "$run/nginx.conf" <<'CONF'
daemon off;
user @USER@;
worker_processes 1;
pid @RUN@/nginx.pid;
error_log @RUN@/error.log;
events { worker_connections 256; }
http {
    include /etc/nginx/mime.types;
    access_log off;
    client_body_temp_path @RUN@/body;
    fastcgi_temp_path @RUN@/fastcgi;
    proxy_temp_path @RUN@/proxy;
    uwsgi_temp_path @RUN@/uwsgi;
    scgi_temp_path @RUN@/scgi;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:@PORT@;
        root @WEB@;
        # scripts are registered under /~/_layouts/15; /_layouts/ without a version is 15
        rewrite ^/~(/.*)$ $1;
        rewrite ^/_layouts/(?!15/)(.*)$ /_layouts/15/$1;
        location ~* \.(js|css|png|gif|jpg|ico|htm|html)$ { try_files $uri =404; }
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name;
            fastcgi_pass unix:@RUN@/fastcgi.sock;
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$web" /socket=unix:"$run/fastcgi.sock" > "$run/mono.log" 2>&1 &
mono=$!
nginx -c "$run/nginx.conf" -p "$run" &
server=$!
trap 'kill $server $mono 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' TERM INT
echo "serving $SP_SITE_URL (logs: $run)"
wait -n
