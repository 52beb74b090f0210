#!/usr/bin/env bash
# Builds everything, then runs the tests under Mono with a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
./build.sh
xvfb-run -a dotnet test tests/SeltaVan.Tests --no-build -nologo
