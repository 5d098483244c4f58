#!/usr/bin/env bash
# Stand-in for the Windows clamd service: Debian's clamd (clamav-daemon) with a small signature
# database made for the project, reached by Wine processes on 127.0.0.1:3310 through relay.py,
# which maps Windows paths to Linux ones. Everything it makes lives in stubs/clamd/build/.
#   clamd.sh build   signature database (EICAR and the project's test marker, via sigtool) and clamd.conf
#   clamd.sh start   start clamd and the relay in the background, logging to build/*.log; waits for PING
#   clamd.sh stop    stop what start started, by pid
set -uo pipefail
source "$(dirname "$0")/../../scripts/env.sh"
B="$ROOT/stubs/clamd/build"
PORT=3310

ping_relay() {
  { exec 3<>"/dev/tcp/127.0.0.1/$PORT"; } 2>/dev/null || return 1
  printf 'zPING\0' >&3
  local reply=""
  IFS= read -r -d '' -t 5 reply <&3
  exec 3>&-
  [ "$reply" = "PONG" ]
}

case "${1:-}" in
build)
  set -e
  mkdir -p "$B/sig" "$B/db"
  hex() { printf '%s' "$1" | sigtool --hex-dump; }
  {
    echo "Eicar-Test-Signature:0:0:$(hex 'X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*')"
    echo "GalvaLia.Test.Marker-1:0:*:$(hex 'GALVALIA-TEST-MARKER-5c1e')"
  } >"$B/sig/daily.ndb"
  touch "$B/sig/COPYING"
  rm -f "$B/sig/daily.cud" "$B/db/"*
  (cd "$B/sig" && printf 'GalvaLia\n' | sigtool --build=daily.cud --unsigned --cvd-version=1 --datadir="$B/sig") >"$B/sigtool.log" 2>&1 || true
  [ -f "$B/sig/daily.cud" ] || { echo "clamd.sh: sigtool could not build the database (see $B/sigtool.log)" >&2; exit 1; }
  mv "$B/sig/daily.cud" "$B/db/"
  cat >"$B/clamd.conf" <<CONF
Foreground yes
LocalSocket $B/clamd.sock
DatabaseDirectory $B/db
LogTime yes
MaxThreads 4
ReadTimeout 30
CONF
  ;;
start)
  if ping_relay; then echo "clamd.sh: something already answers PING on 127.0.0.1:$PORT; using it"; exit 0; fi
  [ -f "$B/clamd.conf" ] || bash "$0" build
  rm -f "$B/clamd.sock"
  clamd --config-file="$B/clamd.conf" </dev/null >>"$B/clamd.log" 2>&1 &
  echo $! >"$B/clamd.pid"
  python3 "$ROOT/stubs/clamd/relay.py" "$B/clamd.sock" "$PORT" </dev/null >>"$B/relay.log" 2>&1 &
  echo $! >"$B/relay.pid"
  for _ in $(seq 1 120); do
    ping_relay && { echo "clamd.sh: clamd answers on 127.0.0.1:$PORT"; exit 0; }
    sleep 0.5
  done
  echo "clamd.sh: clamd did not answer within 60 s (see $B/clamd.log, $B/relay.log)" >&2
  exit 1
  ;;
stop)
  for name in relay clamd; do
    if [ -f "$B/$name.pid" ]; then kill "$(cat "$B/$name.pid")" 2>/dev/null || true; rm -f "$B/$name.pid"; fi
  done
  ;;
*) echo "usage: clamd.sh build|start|stop" >&2; exit 2 ;;
esac
