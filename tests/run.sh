#!/usr/bin/env bash
# Runs every test project under Mono, with the Windows host stand-in and a fresh printer state.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_CONFIG="$PWD/stubs/winhost/mono.config" MONO_IOMAP=all
export WINHOST_STATE="$(mktemp -d)" PATH="$PWD/stubs/bin:$PATH"
export ALLEREL_REPO="$PWD"
stubs/update-server/setup.sh start
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :91 -screen 0 1280x900x24 >/dev/null 2>&1 & xvfb=$!
  export DISPLAY=:91
fi
trap 'stubs/update-server/setup.sh stop; [ -n "${xvfb:-}" ] && kill $xvfb' EXIT
status=0
for project in tests/*/*.csproj; do
  dotnet test "$project" -nologo -v q || status=1
done
exit $status
