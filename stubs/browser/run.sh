#!/usr/bin/env bash
# Stand-in for a web browser started by the user: runs the program of browser.c as NAME (chrome,
# msedge, firefox...) with a window titled TITLE on $DISPLAY, until it is killed.
#   run.sh NAME TITLE
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
mkdir -p "$here/bin"
exe="$here/bin/$1"
# One build at a time: a program whose file is replaced while it runs is named "NAME (deleted)".
exec 9>"$here/bin/.lock"
flock 9
if [ ! -x "$exe" ] || [ "$here/browser.c" -nt "$exe" ]; then
  gcc -O2 -Wall -o "$exe.$$" "$here/browser.c" -ldl
  mv "$exe.$$" "$exe"
fi
exec 9>&-
exec "$exe" "$2"
