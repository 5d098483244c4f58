#!/usr/bin/env bash
# Builds the solution, publishes the tests for Windows and runs them under Wine.
# Prints a last line "N passed, N failed" and exits non-zero on any failure.
set -uo pipefail
source "$(dirname "$0")/env.sh"
cd "$ROOT"
dotnet build GalvaLia.slnx -nologo -v q -clp:ErrorsOnly || exit 1
rm -rf "$PUBLISH/tests"
dotnet publish tests/GalvaLia.Tests -nologo -v q -clp:ErrorsOnly -c Debug -r "$RID" --self-contained -o "$PUBLISH/tests" || exit 1
source "$ROOT/scripts/wine-up.sh"
bash "$ROOT/stubs/clamd/clamd.sh" start || exit 1
trap 'bash "$ROOT/stubs/clamd/clamd.sh" stop; wineserver -k >/dev/null 2>&1 || true' EXIT
results="$PUBLISH/tests/results.txt"
rm -f "$results"
( cd "$PUBLISH/tests" && timeout 1200 wine GalvaLia.Tests.exe -noColor "$@" ) >"$results" 2>&1
cat "$results" | grep -v '^\s*$' | grep -Ev '^\[xUnit.net [0-9:.]+\]\s+(Discover|Starting|Finished)' | tail -n 200
summary=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$results" | tail -1)
if [ -z "$summary" ]; then
  echo "0 passed, 1 failed"
  exit 1
fi
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
passed=$((total - failed - skipped))
failed=$((failed + errors))
echo "$passed passed, $failed failed, $skipped skipped"
[ "$failed" -eq 0 ]
