#!/usr/bin/env bash
# Publishes the Collector (GalvaLia.Collector) for Windows, self-contained, built against the TraceEvent stand-in,
# and runs it under Wine in the foreground. Usage: scripts/run-collector.sh [SECONDS] [verb ...]
# SECONDS (default 600) bounds the run; the verb defaults to `run`. Ctrl+C stops it.
set -uo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
seconds=600
if [[ "${1:-}" =~ ^[0-9]+$ ]]; then seconds=$1; shift; fi
[ $# -gt 0 ] || set -- run
dotnet publish GalvaLia.Collector -nologo -v q -clp:ErrorsOnly -c Release -r "$RID" --self-contained \
  -o "$PUBLISH/collector" || exit 1
source "$ROOT/scripts/wine-up.sh"
timeout --foreground --preserve-status -s INT -k 15 "$seconds" wine "$PUBLISH/collector/GalvaLia.Collector.exe" "$@"
