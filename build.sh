#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build All.slnx -nologo -v q
