#!/usr/bin/env bash
# Builds the module, lays out the example site with ~/FUMS/Kernel/ and bin/ in a fresh folder,
# then starts the SQL Server stand-in, fastcgi-mono-server4 and nginx on 127.0.0.1.
# Usage: ./start.sh [port]   (port 8080 by default; SQL_PORT, FCGI_PORT and SITE may be set)
set -euo pipefail
cd "$(dirname "$0")"
PORT=${1:-${PORT:-8080}}
SQL_PORT=${SQL_PORT:-14330}
FCGI_PORT=${FCGI_PORT:-9000}
SITE=${SITE:-$PWD/.site}
WWW=$SITE/www

dotnet build FileUploadManager.slnx -c Release -nologo -v q
rm -rf "$SITE"
mkdir -p "$WWW/bin" "$WWW/FUMS/Kernel" "$WWW/FUMS/Temp" "$WWW/FUMS/Uploads" "$SITE/nginx"
cp -r example/. "$WWW/"
(cd Sys.FileUploadManager/Kernel && find . -type f ! -name '*.cs' -exec cp --parents {} "$WWW/FUMS/Kernel/" \;)
# The code names the Kernel's folders in lower case too (script/, scriptx/, file/, filex/).
for d in "$WWW"/FUMS/Kernel/*/; do d=$(basename "$d"); [ "$d" = "${d,,}" ] || ln -s "$d" "$WWW/FUMS/Kernel/${d,,}"; done
cp Sys.FileUploadManager/bin/Release/net48/{Sys.FileUploadManager,Sys.FileUploadManager.DataAccessLayer,TM.Controller}.dll "$WWW/bin/"
sed -i "s/127.0.0.1,14330/127.0.0.1,$SQL_PORT/" "$WWW/web.config"
cat > "$SITE/nginx.conf" <<CONF
worker_processes 1;
pid $SITE/nginx.pid;
error_log $SITE/nginx/error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_max_body_size 50m;
    client_body_temp_path $SITE/nginx/body;
    fastcgi_temp_path $SITE/nginx/fastcgi;
    proxy_temp_path $SITE/nginx/proxy;
    uwsgi_temp_path $SITE/nginx/uwsgi;
    scgi_temp_path $SITE/nginx/scgi;
    server {
        listen 127.0.0.1:$PORT;
        server_name 127.0.0.1;
        root $WWW;
        location / {
            rewrite ^(.*/)$ \$1default.aspx break;
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_param SERVER_NAME \$host;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
dotnet stubs/SqlServer/bin/Release/net10.0/SqlServer.dll "$SQL_PORT" "$SITE/fums.db" Sys.FileUploadManager.DataAccessLayer/schema.sql &
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$WWW" /socket=tcp:127.0.0.1:$FCGI_PORT /printlog=False > "$SITE/fastcgi.log" 2>&1 &
nginx -c "$SITE/nginx.conf" -g 'daemon off;' &
for i in $(seq 1 120); do
    [ "$(curl -s -o /dev/null -w '%{http_code}' "http://127.0.0.1:$PORT/FUMS/Kernel/upload.ashx")" = 200 ] && break
    sleep 1
done
echo "Site: http://127.0.0.1:$PORT/"
wait
