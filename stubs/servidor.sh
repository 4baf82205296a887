#!/usr/bin/env bash
# STAND-IN do servidor de downloads: o nginx do Debian servindo uma pasta em localhost (com Range).
#   stubs/servidor.sh iniciar PASTA_SERVIDA PORTA PASTA_DO_NGINX
#   stubs/servidor.sh parar PASTA_DO_NGINX
set -eu
acao=$1
if [ "$acao" = parar ]; then
    run=$(realpath "$2")
    [ -f "$run/nginx.pid" ] && kill "$(cat "$run/nginx.pid")" 2>/dev/null || true
    exit 0
fi
raiz=$(realpath "$2"); porta=$3; mkdir -p "$4"; run=$(realpath "$4")
cat > "$run/nginx.conf" <<CONF
user root;
worker_processes 1;
daemon on;
pid $run/nginx.pid;
error_log $run/erro.log;
events { worker_connections 64; }
http {
    access_log $run/acesso.log;
    client_body_temp_path $run/tmp;
    proxy_temp_path $run/tmp;
    fastcgi_temp_path $run/tmp;
    uwsgi_temp_path $run/tmp;
    scgi_temp_path $run/tmp;
    types { application/json json; }
    default_type application/octet-stream;
    server {
        listen 127.0.0.1:$porta;
        root $raiz;
    }
}
CONF
mkdir -p "$run/tmp"
"$0" parar "$run"
sleep 0.3
/usr/sbin/nginx -c "$run/nginx.conf" -p "$run" 2>/dev/null
