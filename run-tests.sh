#!/usr/bin/env bash
# Builds the solution and runs the tests. Chromium's sandbox refuses root, so when run as root the
# tests run as the unprivileged user "rapor" from a copy of the test output that user can read.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
cd "$root"
dotnet build WebRaporMotoru.sln -c Release
run="${RAPOR_RUN_DIR:-/tmp/rapor-run}"
export PLAYWRIGHT_BROWSERS_PATH="$run/browsers"
rm -rf "$run/tests" && mkdir -p "$run"
cp -r tests/WebRaporMotoru.Tests/bin/Release/net10.0 "$run/tests"
bash stubs/playwright/link-chromium.sh "$PLAYWRIGHT_BROWSERS_PATH"
if [ "$(id -u)" = 0 ]; then
  id rapor >/dev/null 2>&1 || useradd -m rapor
  chown -R rapor "$run"
  chmod a+x "$run"
  exec runuser -u rapor -- env HOME=/home/rapor PLAYWRIGHT_BROWSERS_PATH="$PLAYWRIGHT_BROWSERS_PATH" \
    dotnet test "$run/tests/WebRaporMotoru.Tests.dll" "$@"
fi
exec dotnet test "$run/tests/WebRaporMotoru.Tests.dll" "$@"
