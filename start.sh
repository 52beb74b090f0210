#!/usr/bin/env bash
# Starts a program of this repository with what it needs from stubs/: the gateway stand-in on
# 127.0.0.1:8443 with stubs/gateway/policy.json (started once, its certificate trusted by Mono),
# a virtual display (:42) when there is none, and the Windows host stand-in.
#   ./start.sh agent [options]          the agent, e.g. --action connect --server 127.0.0.1:8443 --teamid team1
#   ./start.sh ixvotro SETUP OPTIONS    the updater
#   ./start.sh open URL                 a link, as a browser opens it (e.g. PritaVioSEM://...)
set -euo pipefail
cd "$(dirname "$0")"
[ -f stubs/host/bin/Debug/net48/WinHost.exe ] || ./build.sh
if ! (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null; then
  python3 stubs/gateway/gateway.py --trust >/dev/null
  nohup python3 stubs/gateway/gateway.py --port 8443 --policy stubs/gateway/policy.json > stubs/gateway/gateway.log 2>&1 &
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8443) 2>/dev/null && break; sleep 0.2; done
fi
what=$1; shift
case "$what" in
  agent) set -- SeltaVan/bin/Debug/net48/TelbetroWebAgent.exe "$@" ;;
  ixvotro) set -- SeltaVan/bin/Debug/net48/IxvoTro.exe "$@" ;;
  open) set -- --open "$@" ;;
  *) echo "usage: $0 agent|ixvotro|open ..." >&2; exit 2 ;;
esac
if [ -z "${DISPLAY:-}" ]; then
  # One virtual display for all the programs, so that a program started by another (after an
  # update, say) still has it.
  export DISPLAY=:42
  [ -e /tmp/.X11-unix/X42 ] || { nohup Xvfb :42 -screen 0 1280x1024x24 -noreset >/dev/null 2>&1 & sleep 1; }
fi
exec stubs/host/run.sh "$@"
