#!/usr/bin/env bash
# Builds the three programs, the Windows host stand-in, lays out the install folder in ./install
# and runs all tests. Installs what is missing first (Debian packages).
set -euo pipefail
cd "$(dirname "$0")"
ROOT="$PWD"
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v Xvfb >/dev/null || need+=(xvfb xauth)
command -v gcc >/dev/null || need+=(gcc)
[ -e /usr/lib/libgdiplus.so ] || [ -e /usr/lib/libgdiplus.so.0 ] || ls /usr/lib/*/libgdiplus.so* >/dev/null 2>&1 || need+=(libgdiplus)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
VERSION=0.5.12-development
for project in AlleRel/AlleRel.csproj MivolixUpdater/MivolixUpdater.csproj MivolixBackend/MivolixBackend.csproj; do
  dotnet build "$project" -c Release -nologo -v q -o "build/$(basename "$project" .csproj)"
done
make -s -C stubs/winhost
INSTALL="$ROOT/install"
mkdir -p "$INSTALL/versions/backend/$VERSION"
cp build/AlleRel/AlleRel.exe build/MivolixUpdater/MivolixUpdater.exe "$INSTALL/"
cp build/MivolixBackend/MivolixBackend.exe "$INSTALL/versions/backend/$VERSION/"
[ -e "$INSTALL/installed.json" ] || cp installed.json "$INSTALL/installed.json"
echo "install folder: $INSTALL"
if [ "${1:-}" != "--no-tests" ]; then
  bash tests/run.sh
fi
