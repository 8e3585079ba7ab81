#!/bin/bash
# Builds RAC.dll and serves the site (site/) under the virtual directory /RacTool on
# 127.0.0.1 with nginx and fastcgi-mono-server4, under xvfb-run (the licence order's clipboard
# fallback needs a display). Ports: RAC_PORT (http, 8931) and RAC_FCGI_PORT (9031).
# --online: the online version. MariaDB (on RAC_DB_PORT, 3316) runs on a new database with the
# schema App_Data/schema.sql; the site is served from a copy made of links, whose web.config points
# SqlServer at it and drops mails as files into RAC_MAIL_DIR (default: mail/ in the run folder),
# and whose trace.xml logs to log/RacTool-online_<date>.log.
# What the online version stores is gone after the stop.
# Stops cleanly on Ctrl+C or SIGTERM.
set -e
cd "$(dirname "$0")"
SITE=$PWD/site
PORT=${RAC_PORT:-8931}
FCGI=${RAC_FCGI_PORT:-9031}
[ -n "$RAC_NOBUILD" ] || dotnet build RAC.csproj -nologo -v q >/dev/null
RUN=$(mktemp -d "${TMPDIR:-/tmp}/ractool-run.XXXXXX")
if [ "$1" = --online ]; then
  DBPORT=${RAC_DB_PORT:-3316}
  PICKUP=${RAC_MAIL_DIR:-$RUN/mail}
  DB="--no-defaults --socket=$RUN/db.sock"
  mariadb-install-db $DB --datadir="$RUN/db" --user="$(id -un)" --skip-test-db >"$RUN/db.log" 2>&1
  mariadbd $DB --datadir="$RUN/db" --user="$(id -un)" --bind-address=127.0.0.1 --port=$DBPORT --skip-log-bin >>"$RUN/db.log" 2>&1 &
  DB_PID=$!
  for i in $(seq 100); do [ -S "$RUN/db.sock" ] && break; sleep 0.2; done
  mariadb $DB -u "$(id -un)" <<SQL
create database rac character set utf8mb4;
create user rac@'127.0.0.1' identified by 'rac';
grant all on rac.* to rac@'127.0.0.1';
use rac;
source $SITE/App_Data/schema.sql
SQL
  # The site's entries as links, with a web.config of its own. SqlPwd is Cryptography.Encrypt("rac").
  mkdir -p "$SITE/log" "$RUN/site" "$PICKUP"
  ln -s "$SITE"/* "$RUN/site/"
  rm "$RUN/site/web.config" "$RUN/site/trace.xml"
  # A log of its own: two servers appending to one file overwrite each other's lines.
  sed 's|name="RacTool"|name="RacTool-online"|' "$SITE/trace.xml" >"$RUN/site/trace.xml"
  sed -e "s|\"SqlServer\" value=\"\"|\"SqlServer\" value=\"Server=127.0.0.1;Port=$DBPORT;Database=rac;User ID=rac\"|" \
      -e 's|"SqlPwd" value=""|"SqlPwd" value="aMqSSHqjqJu+7HRbNb8d1Q=="|' \
      -e 's|"MailServer" value=""|"MailServer" value="127.0.0.1"|' \
      -e 's|"MailReplyAddress" value=""|"MailReplyAddress" value="ractool@localhost"|' \
      -e 's|"Network"|"SpecifiedPickupDirectory"|' \
      -e "s|</configuration>|  <system.net><mailSettings><smtp deliveryMethod=\"SpecifiedPickupDirectory\"><specifiedPickupDirectory pickupDirectoryLocation=\"$PICKUP\" /></smtp></mailSettings></system.net>\n</configuration>|" \
      "$SITE/web.config" >"$RUN/site/web.config"
  SITE=$RUN/site
fi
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
stop() { kill $NGINX_PID $DB_PID 2>/dev/null; pkill -P $MONO_PID 2>/dev/null; kill $MONO_PID 2>/dev/null; wait; rm -rf "$RUN"; }
trap 'stop; exit 0' INT TERM
echo "RacTool: http://127.0.0.1:$PORT/RacTool/app.aspx?RC=GB&LANG=en"
[ -z "$PICKUP" ] || echo "Mails: $PICKUP"
wait
