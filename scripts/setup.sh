#!/usr/bin/env bash
# Installs what the machine needs (idempotent) and creates the project's Wine prefix.
set -euo pipefail
source "$(dirname "$0")/env.sh"
need=()
for pkg in wine wine64 gcc-mingw-w64-x86-64 clamav-daemon clamav; do
  dpkg-query -W -f='${Status}' "$pkg" 2>/dev/null | grep -q 'install ok installed' || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends wine wine64 gcc-mingw-w64-x86-64 clamav-daemon clamav >/dev/null
fi
if [ ! -f "$WINEPREFIX/.galvalia-ready" ]; then
  mkdir -p "$WINEPREFIX"
  timeout 300 wineboot --init >"$ROOT/.wine-setup.log" 2>&1 || true
  timeout 120 wine winecfg -v win10 >>"$ROOT/.wine-setup.log" 2>&1 || true
  timeout 60 wine reg add 'HKCU\Software\Wine\Drivers' /v Graphics /d null /f >>"$ROOT/.wine-setup.log" 2>&1
  timeout 60 wine reg add 'HKCU\Software\Wine\WineDbg' /v ShowCrashDialog /t REG_DWORD /d 0 /f >>"$ROOT/.wine-setup.log" 2>&1
  timeout 60 wineserver -w || true
  touch "$WINEPREFIX/.galvalia-ready"
fi
# Stand-ins built from source (output in stubs/*/build): the yara_x_capi DLL, clamd's database and config.
mkdir -p "$ROOT/stubs/yara-x/build"
x86_64-w64-mingw32-gcc -O2 -s -shared -static-libgcc -o "$ROOT/stubs/yara-x/build/yara_x_capi.dll" "$ROOT/stubs/yara-x/yara_x_capi.c"
bash "$ROOT/stubs/clamd/clamd.sh" build
echo "setup: Wine prefix ready at $WINEPREFIX"
