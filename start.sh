#!/usr/bin/env bash
# Installs what is missing, starts MariaDB, Redis, the outside stand-in, fastcgi-mono-server4 and
# nginx, loads the schema into a new database, builds, and leaves the site on http://127.0.0.1:8080.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
RUN=/tmp/cydedex
mkdir -p "$RUN" "$ROOT/src/u" "$ROOT/src/excel" "$ROOT/src/logs"

missing=""
for c in mono:mono-complete fastcgi-mono-server4:mono-fastcgi-server4 nginx:nginx mariadbd:mariadb-server redis-server:redis-server; do
  command -v "${c%%:*}" >/dev/null 2>&1 || [ -x "/usr/sbin/${c%%:*}" ] || missing="$missing ${c#*:}"
done
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# MariaDB
if ! mysqladmin ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  (mysqld_safe --bind-address=127.0.0.1 --port=3306 >/dev/null 2>&1 &)
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS cydedex CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'cydedex'@'127.0.0.1' IDENTIFIED BY 'cydedex';
  GRANT ALL ON cydedex.* TO 'cydedex'@'127.0.0.1';"
if [ -z "$(mysql -N cydedex -e 'SHOW TABLES')" ]; then
  mysql cydedex < "$ROOT/db/schema.sql"
fi

# Redis
redis-cli -h 127.0.0.1 ping >/dev/null 2>&1 || redis-server --bind 127.0.0.1 --port 6379 --dir "$RUN" --daemonize yes >/dev/null

# the outside servers' stand-in (apps and keys match Web.config and the test fixture)
[ -f "$RUN/outside.pid" ] && kill "$(cat "$RUN/outside.pid")" 2>/dev/null || true
nohup python3 "$ROOT/stubs/outside.py" --wechat-app wxcydedex:cydedexsecret --mch 1900000001:cydedexpaykey0123456789abcdefghij \
  --im-app imkey:imsecret >"$RUN/outside.log" 2>&1 &
echo $! > "$RUN/outside.pid"

# build
dotnet build "$ROOT/src/CydeDex.WebAPI.csproj" -nologo -v q

# fastcgi-mono-server4 behind nginx
[ -f "$RUN/fastcgi.pid" ] && kill "$(cat "$RUN/fastcgi.pid")" 2>/dev/null && sleep 1 || true
(cd "$ROOT/src" && MONO_IOMAP=all exec fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000) >"$RUN/fastcgi.log" 2>&1 &
echo $! > "$RUN/fastcgi.pid"
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  include /etc/nginx/mime.types;
  access_log off;
  client_max_body_size 20m;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/src;
    location ~ ^/(u|excel)/ { try_files \$uri =404; }
    location / {
      fastcgi_pass 127.0.0.1:9000;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
if [ -f "$RUN/nginx.pid" ] && kill -0 "$(cat "$RUN/nginx.pid")" 2>/dev/null; then
  nginx -c "$RUN/nginx.conf" -s reload >/dev/null 2>&1
else
  nginx -c "$RUN/nginx.conf" >/dev/null 2>&1
fi

for i in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' -X POST -H 'Content-Type: application/json' -d '{}' http://127.0.0.1:8080/api/Sync/GetAppId || true)
  [ "$code" = 200 ] && { echo "site up on http://127.0.0.1:8080"; exit 0; }
  sleep 1
done
echo "site did not start; see $RUN/fastcgi.log" >&2
exit 1
