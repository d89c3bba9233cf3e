#!/usr/bin/env bash
# Builds the solution and the stand-ins, then runs the tests. Chromium's sandbox refuses root, so
# when run as root the tests run as the unprivileged user "rapor" from a copy of the build output
# under $RAPOR_RUN_DIR (default /tmp/rapor-run); as root it also starts PostgreSQL with TLS
# (tests/start-postgres.sh). Arguments go to dotnet test (e.g. --filter ReportXmlTests).
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
cd "$root"
run="${RAPOR_RUN_DIR:-/tmp/rapor-run}"
dotnet build WebRaporMotoru.sln -c Release
bash stubs/pdf-worker/build.sh >/dev/null
mkdir -p "$run"
rm -rf "$run/tests" "$run/tds" "$run/smtp" "$run/pdf-worker"
cp -r tests/WebRaporMotoru.Tests/bin/Release/net10.0 "$run/tests"
cp -r stubs/TdsServer/bin/Release/net10.0 "$run/tds"
cp -r stubs/smtp/bin/Release/net10.0 "$run/smtp"
cp -r stubs/pdf-worker/build "$run/pdf-worker"
cp stubs/fleet-agent/fleet-agent.py "$run/fleet-agent.py"
export PLAYWRIGHT_BROWSERS_PATH="$run/browsers"
bash stubs/playwright/link-chromium.sh "$PLAYWRIGHT_BROWSERS_PATH" >/dev/null
export RAPOR_TDS="$run/tds/TdsServer.dll" RAPOR_SMTP="$run/smtp/SmtpServer.dll" RAPOR_FLEET_AGENT="$run/fleet-agent.py" RAPOR_PDF_WORKER="$run/pdf-worker" RAPOR_PG_CA="$run/postgres/ca.pem"
if [ "$(id -u)" = 0 ]; then
  bash tests/start-postgres.sh "$run/postgres"
  chown -R rapor "$run/tests" "$run/tds" "$run/smtp" "$run/pdf-worker"
  chmod a+rx "$run"
  exec runuser -u rapor -- env HOME=/home/rapor PLAYWRIGHT_BROWSERS_PATH="$PLAYWRIGHT_BROWSERS_PATH" \
    RAPOR_TDS="$RAPOR_TDS" RAPOR_SMTP="$RAPOR_SMTP" RAPOR_FLEET_AGENT="$RAPOR_FLEET_AGENT" RAPOR_PDF_WORKER="$RAPOR_PDF_WORKER" RAPOR_PG_CA="$RAPOR_PG_CA" \
    dotnet test "$run/tests/WebRaporMotoru.Tests.dll" "$@"
fi
exec dotnet test "$run/tests/WebRaporMotoru.Tests.dll" "$@"
