# Sourced by the project's scripts: where the Wine prefix and build output live.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
export WINEPREFIX="${WINEPREFIX:-$ROOT/.wine}"
export WINEDEBUG="${WINEDEBUG:--all}"
export WINEARCH=win64
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
unset DISPLAY
PUBLISH="$ROOT/.publish"
RID="${RID:-win-x64}"
# .NET's W^X double mapping crashes under Wine when a dynamic method's code is freed
# (Internal CLR error in DynamicResolver+DestroyScout.Finalize): programs run here turn it off.
export DOTNET_EnableWriteXorExecute=0
