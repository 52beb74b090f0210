#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono with a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
# -noreset: a server that resets when its last client leaves refuses a client that connects meanwhile.
xvfb-run -a -s "-screen 0 1280x1024x24 -noreset" dotnet test tests/SeltaVan.Tests --no-build -nologo
