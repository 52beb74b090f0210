#!/usr/bin/env bash
# Stand-in for Windows starting a program: runs PROGRAM.exe on the Windows host stand-in (WinHost.exe
# with the Win32 C library), or opens a URL/file as the Windows shell does.
#   run.sh PROGRAM.exe [args...]      run.sh --open URL
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
native="$here/bin/native"
host="$here/bin/Debug/net48/WinHost.exe"
if [ ! -f "$host" ] || [ ! -f "$native/mono.config" ]; then
  echo "run.sh: the host is not built; run build.sh at the top of the repo" >&2
  exit 1
fi
export LD_LIBRARY_PATH="$native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$native/mono.config"
exec mono "$host" "$@"
