#!/usr/bin/env bash
# Starts one of the three programs from the install folder under Mono, with the stand-ins:
#   ./start.sh AlleRel.exe [--tray|--service|--inventory FILE|--probe-usb FILE]
#   ./start.sh MivolixUpdater.exe --check|--watch|--download-backend|--apply ...
#   ./start.sh MivolixBackend.exe --serve|--inventory|--probe-usb ...
# The launcher gets a virtual display (Xvfb) when there is none.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
export MONO_CONFIG="$HERE/stubs/winhost/mono.config" MONO_IOMAP=all PATH="$HERE/stubs/bin:$PATH"
program="$1"; shift
case "$program" in
  MivolixBackend.exe) exe="$(ls -d "$HERE"/install/versions/backend/*/ | tail -1)MivolixBackend.exe" ;;
  *) exe="$HERE/install/$program" ;;
esac
if [ "$program" = AlleRel.exe ] && [ -z "${DISPLAY:-}" ]; then
  exec xvfb-run -a -s "-screen 0 1280x900x24" mono "$exe" "$@"
fi
exec mono "$exe" "$@"
