#!/bin/bash
# Builds RAC.dll and serves the site (006_RacTool/site) under the virtual directory /RacTool on
# 127.0.0.1 with nginx and fastcgi-mono-server4, under xvfb-run (the licence order's clipboard
# fallback needs a display). Ports: RAC_PORT (http, 8931) and RAC_FCGI_PORT (9031).
# Stops cleanly on Ctrl+C or SIGTERM.
set -e
cd "$(dirname "$0")"
SITE=$PWD/006_RacTool/site
PORT=${RAC_PORT:-8931}
FCGI=${RAC_FCGI_PORT:-9031}
[ -n "$RAC_NOBUILD" ] || dotnet build RAC.csproj -nologo -v q >/dev/null
RUN=$(mktemp -d "${TMPDIR:-/tmp}/ractool-run.XXXXXX")
# WebApplication.Init counts the folders of the session root and fails while it is missing.
mkdir -p "${TMPDIR:-/tmp}/RacTool/Sessions"
cat > "$RUN/nginx.conf" <<EOF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { }
http {
  access_log off;
  client_body_temp_path $RUN; fastcgi_temp_path $RUN; proxy_temp_path $RUN;
  uwsgi_temp_path $RUN; scgi_temp_path $RUN;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:$PORT;
    location /RacTool/ {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME $SITE\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:$FCGI;
    }
  }
}
EOF
export MONO_IOMAP=all
cd "$SITE"
xvfb-run -a fastcgi-mono-server4 /applications=/RacTool:"$SITE" /socket=tcp:127.0.0.1:$FCGI >"$RUN/mono.log" 2>&1 &
MONO_PID=$!
nginx -c "$RUN/nginx.conf" &
NGINX_PID=$!
stop() { kill $NGINX_PID 2>/dev/null; pkill -P $MONO_PID 2>/dev/null; kill $MONO_PID 2>/dev/null; wait; rm -rf "$RUN"; }
trap 'stop; exit 0' INT TERM
echo "RacTool: http://127.0.0.1:$PORT/RacTool/app.aspx?RC=GB&LANG=en"
wait
