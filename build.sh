#!/usr/bin/env bash
# Builds both programs, the stand-ins in stubs/ and the tests.
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/host/native/build.sh    # the Windows host's C library (Win32 DLL stand-ins) and its Mono config
dotnet build All.slnx -nologo -v q
