# Sourced: starts a persistent wineserver for the prefix (so services live between processes) and
# arranges for it to be ended when the sourcing script exits.
wineserver -p >>"$ROOT/.wineserver.log" 2>&1 || true
trap 'wineserver -k >/dev/null 2>&1 || true' EXIT
