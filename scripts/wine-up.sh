# Sourced: starts a persistent wineserver for the prefix (so services live between processes). It stays when
# the sourcing script exits; only scripts/test.sh ends the whole prefix at its end.
wineserver -p >>"$ROOT/.wineserver.log" 2>&1 || true
