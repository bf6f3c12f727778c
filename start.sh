#!/usr/bin/env bash
# Starts the back end on a built tree: the SQL Server stand-in, the SMTP sink, the FastCGI Mono server
# on the app root and nginx (HTTPS and plain HTTP on 127.0.0.1). Ctrl-C stops them all.
# Usage: ./start.sh [app root, default src]
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
app=$(cd "${1:-$top/src}" && pwd)
run=${RUN_DIR:-$top/.run}
https_port=${HTTPS_PORT:-8443}
http_port=${HTTP_PORT:-8080}
fcgi_port=${FCGI_PORT:-9123}
smtp_port=${SMTP_PORT:-2525}
sql_port=${SQL_PORT:-14330}
mkdir -p "$run/tmp" "$app/App_Data"

pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; wait 2>/dev/null || true; }
trap stop EXIT INT TERM

dotnet "$top/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll" --port $sql_port --db "$app/App_Data/obviLor.db" \
    --schema "$top/src/App_Data/Schema.sql" > "$run/sqlserver.log" 2>&1 &
pids+=($!)
python3 -W ignore -u -m smtpd -n -c DebuggingServer 127.0.0.1:$smtp_port > "$run/smtp.log" 2>&1 &
pids+=($!)

if [ ! -f "$run/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
        -keyout "$run/key.pem" -out "$run/cert.pem" 2>/dev/null
fi
cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_max_body_size 100m;
    client_body_temp_path $run/tmp/body;
    fastcgi_temp_path $run/tmp/fastcgi;
    proxy_temp_path $run/tmp/proxy;
    uwsgi_temp_path $run/tmp/uwsgi;
    scgi_temp_path $run/tmp/scgi;
    server {
        listen 127.0.0.1:$http_port;
        listen 127.0.0.1:$https_port ssl;
        ssl_certificate $run/cert.pem;
        ssl_certificate_key $run/key.pem;
        root $app;
        location / {
            fastcgi_pass 127.0.0.1:$fcgi_port;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_read_timeout 300;
        }
    }
}
CONF
nginx -c "$run/nginx.conf" &
pids+=($!)

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$app"/ /socket=tcp:127.0.0.1:$fcgi_port \
    > "$run/fastcgi.log" 2>&1 &
pids+=($!)

echo "HTTPS: https://127.0.0.1:$https_port/api/  HTTP: http://127.0.0.1:$http_port/  (Ctrl-C stops)"
wait
