#!/usr/bin/env bash
# WorkShop_Services: build, start, stop and test the service on this machine.
#   ./run.sh start   build, then start PostgreSQL, the SQL Server stand-in, fastcgi-mono-server4 and nginx
#   ./run.sh stop    stop what start started
#   ./run.sh test    build, start on a new database, run the tests, stop
# Settings (environment): RUN_DIR (databases, logs; default /tmp/workshop_services), HTTP_PORT (default 8080),
# FASTCGI_PORT (default 9000).
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
RUN_DIR=${RUN_DIR:-/tmp/workshop_services}
HTTP_PORT=${HTTP_PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9000}
SITE=$ROOT/src/WorkShop_Services
PG_BIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
export SERVICE_URL=${SERVICE_URL:-http://127.0.0.1:$HTTP_PORT/Service1.svc/}

build() {
  dotnet build "$SITE/WorkShop_Services.csproj" -nologo -v q
  dotnet build "$ROOT/stubs/SqlServer/SqlServer.csproj" -nologo -v q
}

wait_for() { # command, what
  for _ in $(seq 1 120); do
    if eval "$1" >/dev/null 2>&1; then return 0; fi
    sleep 1
  done
  echo "$2 did not start; see $RUN_DIR" >&2
  return 1
}

start() {
  build
  mkdir -p "$RUN_DIR/pg"
  chown postgres "$RUN_DIR" "$RUN_DIR/pg"
  if [ ! -f "$RUN_DIR/pg/data/PG_VERSION" ]; then
    su postgres -c "$PG_BIN/initdb -D '$RUN_DIR/pg/data' -A trust -U postgres" >"$RUN_DIR/initdb.log"
  fi
  su postgres -c "$PG_BIN/pg_ctl -D '$RUN_DIR/pg/data' -l '$RUN_DIR/pg/log' -o \"-k '$RUN_DIR/pg' -c listen_addresses=''\" -w start" >/dev/null
  : >"$RUN_DIR/sqlserver.log"
  nohup dotnet "$ROOT/stubs/SqlServer/bin/SqlServer.dll" --pg "Host=$RUN_DIR/pg;Port=5432;Username=postgres" --port 1433 \
    --create "seed3=$SITE/App_Data/seed3.sql" --create "payroll=$SITE/App_Data/payroll.sql" >>"$RUN_DIR/sqlserver.log" 2>&1 &
  echo $! >"$RUN_DIR/sqlserver.pid"
  wait_for "grep -q '^ready' '$RUN_DIR/sqlserver.log' || ! kill -0 $(cat "$RUN_DIR/sqlserver.pid")" "the SQL Server stand-in"
  grep -q '^ready' "$RUN_DIR/sqlserver.log" || { cat "$RUN_DIR/sqlserver.log" >&2; return 1; }
  nohup fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FASTCGI_PORT >"$RUN_DIR/fastcgi.log" 2>&1 &
  echo $! >"$RUN_DIR/fastcgi.pid"
  sed -e "s#@RUN_DIR@#$RUN_DIR#g" -e "s#@SITE@#$SITE#g" -e "s#@HTTP_PORT@#$HTTP_PORT#g" -e "s#@FASTCGI_PORT@#$FASTCGI_PORT#g" \
    "$ROOT/nginx.conf" >"$RUN_DIR/nginx.conf"
  nginx -c "$RUN_DIR/nginx.conf" -p "$RUN_DIR"
  wait_for "curl -sf '${SERVICE_URL}Test'" "the service"
  echo "WorkShop_Services answers at $SERVICE_URL"
}

stop() {
  [ -f "$RUN_DIR/nginx.pid" ] && nginx -c "$RUN_DIR/nginx.conf" -p "$RUN_DIR" -s stop 2>/dev/null || true
  for p in fastcgi sqlserver; do
    [ -f "$RUN_DIR/$p.pid" ] && kill "$(cat "$RUN_DIR/$p.pid")" 2>/dev/null || true
    rm -f "$RUN_DIR/$p.pid"
  done
  [ -f "$RUN_DIR/pg/data/postmaster.pid" ] && su postgres -c "$PG_BIN/pg_ctl -D '$RUN_DIR/pg/data' -m fast stop" >/dev/null || true
}

run_tests() {
  stop
  rm -rf "$RUN_DIR"
  trap stop EXIT
  start
  dotnet test "$ROOT/tests/WorkShop_Services.Tests/WorkShop_Services.Tests.csproj" -nologo
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  test) run_tests ;;
  *) echo "usage: $0 start|stop|test" >&2; exit 2 ;;
esac
