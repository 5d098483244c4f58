#!/usr/bin/env bash
# Starts GalvaLia.AICore under Wine: writes the stand-in models (stubs/ModelWriter) into content/models/,
# publishes AICore for Windows and runs it. It waits for the Collector's tim.pub (C:\ProgramData\GalvaLia in the
# Wine prefix), reads the Collector's pipe and prints and writes (JSONL) each verified, scored event.
# Extra arguments go to AICore before the script's own, so they win (e.g. --quiet, --pubkey <path>, --model-dir
# <dir>). AICORE_SECONDS bounds the run (default 3600); at its end AICore gets Ctrl+C, prints its verified/failed
# counts and exits with its own status.
set -euo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
dotnet run --project stubs/ModelWriter -v q -- "$ROOT/content/models" >/dev/null
dotnet publish GalvaLia.AICore -nologo -v q -clp:ErrorsOnly -c Debug -r "$RID" --self-contained -o "$PUBLISH/aicore"
models="$(winepath -w "$ROOT/content/models")"
jsonl="$(winepath -w "$PUBLISH/aicore-jsonl")"
exec timeout --preserve-status --signal=INT --kill-after=10 "${AICORE_SECONDS:-3600}" \
  wine "$PUBLISH/aicore/GalvaLia.AICore.exe" "$@" --model-dir "$models" --jsonl-dir "$jsonl"
