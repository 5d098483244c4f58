#!/usr/bin/env bash
# Publishes aegis-service (013) for Windows, self-contained, and runs it under Wine in the foreground.
# Usage: scripts/run-service.sh [SECONDS] [verb ...]   SECONDS (default 600) bounds the run; the verb
# defaults to `run`, which hosts the engine on content/ (AEGIS_CONTENT_ROOT) with clamd (stubs/clamd) and the
# Collector (005) started beside it, or fed by a recorded capture instead when AEGIS_REPLAY names one.
# Ctrl+C stops it. Logs of what starts beside it: .publish/collector.log. Other verbs run alone, and can ask an
# engine another run-service.sh runs.
set -uo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
seconds=600
if [[ "${1:-}" =~ ^[0-9]+$ ]]; then seconds=$1; shift; fi
[ $# -gt 0 ] || set -- run
# `run` publishes afresh; other verbs reuse that build, so asking a running engine leaves its files alone.
if [ "$1" = run ] || [ ! -f "$PUBLISH/service/aegis-service.exe" ]; then
  dotnet publish 013_GalvaLiaService -nologo -v q -clp:ErrorsOnly -c Release -r "$RID" --self-contained \
    -o "$PUBLISH/service" || exit 1
fi
export AEGIS_CONTENT_ROOT="${AEGIS_CONTENT_ROOT:-$(winepath -w "$ROOT/content")}"
collector=""
clamd=""
stop() {
  if [ -n "$collector" ]; then
    kill -INT "$collector" 2>/dev/null
    for _ in $(seq 30); do kill -0 "$collector" 2>/dev/null || break; sleep 0.5; done
    kill "$collector" 2>/dev/null
  fi
  [ -z "$clamd" ] || bash stubs/clamd/clamd.sh stop >/dev/null 2>&1
  wineserver -k >/dev/null 2>&1 || true
}
if [ "$1" = run ]; then
  source "$ROOT/scripts/wine-up.sh"
  trap stop EXIT
  bash stubs/clamd/clamd.sh start && clamd=1
  if [ -n "${AEGIS_REPLAY:-}" ]; then
    [ -f "$AEGIS_REPLAY" ] && export AEGIS_REPLAY="$(winepath -w "$AEGIS_REPLAY")"
  elif dotnet publish 005_GalvaLiaCollector -nologo -v q -clp:ErrorsOnly -c Release -r "$RID" --self-contained \
      -o "$PUBLISH/collector"; then
    wine "$PUBLISH/collector/GalvaLia.Collector.exe" run >"$PUBLISH/collector.log" 2>&1 &
    collector=$!
  else
    echo "run-service: the Collector could not be built; the engine runs without telemetry." >&2
  fi
fi
timeout --foreground -s INT -k 15 "$seconds" wine "$PUBLISH/service/aegis-service.exe" "$@"
