#!/usr/bin/env bash
# Publishes aegis-service (GalvaLia.Service) for Windows, self-contained, and runs it under Wine in the foreground.
# Usage: scripts/run-service.sh [SECONDS] [verb ...]   SECONDS (default 600) bounds the run; the verb
# defaults to `run`, which hosts the engine on content/ (AEGIS_CONTENT_ROOT) with clamd (stubs/clamd), the stand-in
# models (stubs/ModelWriter) in content/models/ and the Collector (GalvaLia.Collector) started beside it, or fed by a recorded capture
# instead when AEGIS_REPLAY names one. Ctrl+C stops it. Logs of what starts beside it: .publish/collector.log.
# `install` lays out the installed copy in .publish/GalvaLia/ (the binary in x64/, rules/, yara-rules/ and models/
# beside it), starts clamd for it and registers that copy as the GalvaLia.Engine service; `uninstall` removes the
# service, that copy and a clamd that install started. Other verbs run alone, on the installed copy when there is one,
# and can ask an engine another run-service.sh runs.
set -uo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
seconds=600
if [[ "${1:-}" =~ ^[0-9]+$ ]]; then seconds=$1; shift; fi
[ $# -gt 0 ] || set -- run
installed="$PUBLISH/GalvaLia"
# `run` and a first `install` publish afresh; other verbs reuse that build, so asking a running engine leaves its
# files alone.
if [ "$1" = run ] || { [ "$1" = install ] && [ ! -d "$installed/x64" ]; } || [ ! -f "$PUBLISH/service/aegis-service.exe" ]; then
  dotnet publish GalvaLia.Service -nologo -v q -clp:ErrorsOnly -c Release -r "$RID" --self-contained \
    -o "$PUBLISH/service" || exit 1
fi
exe="$PUBLISH/service/aegis-service.exe"
[ "$1" = run ] || [ ! -f "$installed/x64/aegis-service.exe" ] || exe="$installed/x64/aegis-service.exe"
models() { dotnet run --project stubs/ModelWriter -v q -- "$1" >/dev/null; }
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
}
# Starts clamd unless one already answers; true only when this script started it.
start_clamd() {
  local said
  said=$(bash stubs/clamd/clamd.sh start) || return 1
  echo "$said"
  [[ "$said" != *"using it" ]]
}
case "$1" in
run)
  source "$ROOT/scripts/wine-up.sh"
  trap stop EXIT
  models "$ROOT/content/models" || echo "run-service: the stand-in models could not be written." >&2
  start_clamd && clamd=1
  if [ -n "${AEGIS_REPLAY:-}" ]; then
    [ -f "$AEGIS_REPLAY" ] && export AEGIS_REPLAY="$(winepath -w "$AEGIS_REPLAY")"
  elif dotnet publish GalvaLia.Collector -nologo -v q -clp:ErrorsOnly -c Release -r "$RID" --self-contained \
      -o "$PUBLISH/collector"; then
    wine "$PUBLISH/collector/GalvaLia.Collector.exe" run >"$PUBLISH/collector.log" 2>&1 &
    collector=$!
  else
    echo "run-service: the Collector could not be built; the engine runs without telemetry." >&2
  fi
  ;;
install)
  if [ ! -d "$installed/x64" ]; then
    mkdir -p "$installed"
    cp -r "$PUBLISH/service" "$installed/x64"
    cp -r content/rules content/yara-rules "$installed/"
    models "$installed/models" || exit 1
    exe="$installed/x64/aegis-service.exe"
  fi
  source "$ROOT/scripts/wine-up.sh"
  # The installed service outlives this script: the clamd started for it is left running until uninstall.
  ! start_clamd || touch "$installed/clamd-started"
  ;;
uninstall)
  source "$ROOT/scripts/wine-up.sh"
  wine "$exe" uninstall || exit
  [ ! -f "$installed/clamd-started" ] || bash stubs/clamd/clamd.sh stop
  rm -rf "$installed"
  exit 0
  ;;
esac
timeout --foreground -s INT -k 15 "$seconds" wine "$exe" "$@"
