#!/bin/sh
# Stands in for `playwright install chromium` (a browser download, which can't be had here).
# Lays out a Playwright browsers folder whose chromium and chromium-headless-shell entries are
# links to Debian's chromium executable (package `chromium`, /usr/lib/chromium/chromium behind
# the /usr/bin/chromium launcher), under the x64 and arm64 names Microsoft.Playwright looks for.
#
# Usage: link-chromium.sh [FOLDER]
#   FOLDER defaults to $PLAYWRIGHT_BROWSERS_PATH, else /opt/ms-playwright. Run the engine with
#   PLAYWRIGHT_BROWSERS_PATH=FOLDER. The directory names follow the browsers.json of the
#   Microsoft.Playwright package ($PLAYWRIGHT_BROWSERS_JSON, else the NuGet cache copy of
#   $PLAYWRIGHT_VERSION, default 1.65.1).
# Chromium's sandbox refuses root, so renders run as an unprivileged user: the script also makes
# the user $RAPOR_USER (default rapor) when it is missing.
set -eu

target=${1:-${PLAYWRIGHT_BROWSERS_PATH:-/opt/ms-playwright}}
version=${PLAYWRIGHT_VERSION:-1.65.1}
packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
json=${PLAYWRIGHT_BROWSERS_JSON:-$packages/microsoft.playwright/$version/.playwright/package/browsers.json}
user=${RAPOR_USER:-rapor}

[ -f "$json" ] || { echo "browsers.json bulunamadı: $json (önce dotnet restore)" >&2; exit 1; }
# /usr/bin/chromium is a shell launcher that execs this binary.
executable=/usr/lib/chromium/chromium
[ -x "$executable" ] || { echo "Debian chromium kurulu değil: apt-get install -y chromium" >&2; exit 1; }

# Revision of one browsers.json entry: "name": "<name>", then its "revision".
revision() {
    tr -d '\n' < "$json" | sed -n "s/.*\"name\": *\"$1\", *\"revision\": *\"\([0-9]*\)\".*/\1/p"
}

# link DIRECTORY SUBFOLDER FILE: DIRECTORY/SUBFOLDER/FILE -> chromium, with the marker files
# Playwright checks (INSTALLATION_COMPLETE for the installer, DEPENDENCIES_VALIDATED so launch
# skips its ldd pass for 30 days).
link() {
    mkdir -p "$target/$1/$2"
    ln -sfn "$executable" "$target/$1/$2/$3"
    touch "$target/$1/INSTALLATION_COMPLETE" "$target/$1/DEPENDENCIES_VALIDATED"
}

chromium=$(revision chromium)
shell=$(revision chromium-headless-shell)
[ -n "$chromium" ] || { echo "browsers.json içinde chromium yok: $json" >&2; exit 1; }
link "chromium-$chromium" chrome-linux64 chrome
link "chromium-$chromium" chrome-linux-arm64 chrome
link "chromium-$chromium" chrome-linux chrome
if [ -n "$shell" ]; then
    link "chromium_headless_shell-$shell" chrome-headless-shell-linux64 chrome-headless-shell
    link "chromium_headless_shell-$shell" chrome-headless-shell-linux-arm64 chrome-headless-shell
fi
chmod -R a+rX "$target"

id -u "$user" >/dev/null 2>&1 || useradd -m "$user"
echo "PLAYWRIGHT_BROWSERS_PATH=$target -> $executable (chromium-$chromium${shell:+, chromium_headless_shell-$shell}); user: $user"
