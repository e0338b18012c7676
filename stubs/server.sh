#!/usr/bin/env bash
# Stand-in download server for the installer (not the game's real server): starts or stops
# Debian's nginx (package nginx-light) on 127.0.0.1:1517, serving stubs/data.
# Usage: stubs/server.sh start|stop
set -e
here="$(cd "$(dirname "$0")" && pwd)"
run="${STUB_RUN:-/tmp/installer-stub}"
nginx="$(command -v nginx || echo /usr/sbin/nginx)"
case "$1" in
  start)
    "$0" stop
    mkdir -p "$run"
    sed -e "s|@DATA@|$here/data|g" -e "s|@RUN@|$run|g" "$here/nginx.conf" > "$run/nginx.conf"
    "$nginx" -p "$run" -e "$run/error.log" -c "$run/nginx.conf" ;;
  stop)
    if [ -f "$run/nginx.pid" ]; then
      "$nginx" -p "$run" -e "$run/error.log" -c "$run/nginx.conf" -s quit 2>/dev/null || true
      for i in 1 2 3 4 5 6 7 8 9 10; do [ -f "$run/nginx.pid" ] || break; sleep 0.3; done
    fi ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
