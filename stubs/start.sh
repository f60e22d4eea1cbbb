#!/usr/bin/env bash
# Starts the installer against the release server stand-in: Python's own http.server serves
# stubs/release on 127.0.0.1, INSTALLER_PACKAGE_URL points the installer at it, and the server
# stops when the window closes. Under Xvfb where there is no display.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
port=${RELEASE_PORT:-8646}
python3 -m http.server "$port" --bind 127.0.0.1 --directory stubs/release &
trap "kill $!" EXIT
export INSTALLER_PACKAGE_URL="http://127.0.0.1:$port/wndlq/1.0.46/GALLAFEN%E4%B8%87%E8%83%BD%E7%99%BB%E5%BD%95%E5%99%A8.zip"
if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/GALLAFEN.Installer.exe; else xvfb-run -a mono src/bin/Debug/net48/GALLAFEN.Installer.exe; fi
