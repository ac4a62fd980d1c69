#!/bin/sh
# Starts and stops the three services under mono-service, the service host on this machine, each
# in run/<service>/ with the link that Linux needs for the Log folder, against the asset server
# stand-in on 127.0.0.1 (started first when it is not running). Build first with `dotnet build`.
# Settings: PORT (8600), COMPANIES the stand-in knows (YOUR_COMPANY_GUID), LATEST_VERSION (1.0.0.1).
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/run
port=${PORT:-8600}
export WMI_REPOSITORY="${WMI_REPOSITORY:-$root/stubs/wmi.json}" AGENT_ROUTE_PROBE_ADDRESS=127.0.0.1
export AGENT_HOST_ADDRESS=http://127.0.0.1:$port AGENT_ASSET_MANAGEMENT_HOST_ADDRESS=http://127.0.0.1:$port
case "$2" in
  LastStatusService|WindowsService|WindowsUpdateService|AssetServer) ;;
  *) echo "usage: $0 start|stop LastStatusService|WindowsService|WindowsUpdateService|AssetServer" >&2; exit 2 ;;
esac
mkdir -p "$run"
if [ "$1" = stop ]; then
  kill "$(cat "$run/$2.lock")" 2>/dev/null || true
  rm -f "$run/$2.lock"
  exit
fi
if ! kill -0 "$(cat "$run/AssetServer.lock" 2>/dev/null)" 2>/dev/null; then
  [ -f "$run/installer.msi" ] || echo "sample installer" > "$run/installer.msi"
  mono "$root/stubs/AssetServer/bin/Debug/net48/AssetServer.exe" "http://127.0.0.1:$port/" "$run/server" \
    "${LATEST_VERSION:-1.0.0.1}" "$run/installer.msi" ${COMPANIES:-YOUR_COMPANY_GUID} >> "$run/server.log" 2>&1 &
  echo $! > "$run/AssetServer.lock"
  sleep 1
fi
[ "$2" = AssetServer ] && exit
log_dir=$(sed -n 's/.*Path.Combine(ProgramFilePath, @"\(.*\)");/\1/p' "$root/MachineService/src/HelperManager.cs")
mkdir -p "$run/$2"
[ -L "$run/$2/$log_dir" ] || ln -s . "$run/$2/$log_dir"
rm -f "$run/$2.lock"
mono-service -d:"$run/$2" -l:"$run/$2.lock" "$root/$2/bin/Debug/net48/$2.exe"
