#!/usr/bin/env bash
# Stand-in for the Win32 DLLs: builds the C library and the Mono config that maps the DLL names to it.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
out="$(cd "$here/.." && pwd)/bin/native"
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libwinhost.so" "$here/winhost.c" -ldl -lpthread
# user32.dll & co. are found as lib<name>.so on LD_LIBRARY_PATH
for n in user32 shell32 netapi32 cryptui; do ln -sf libwinhost.so "$out/lib$n.so"; done
# kernel32 and gdi32 are claimed by /etc/mono/config: a copy of it with their functions mapped here
lib="$out/libwinhost.so"
{
  sed '/<\/configuration>/d' /etc/mono/config
  for f in AttachConsole; do echo "	<dllmap dll=\"i:kernel32.dll\"><dllentry dll=\"$lib\" name=\"$f\" target=\"$f\"/></dllmap>"; done
  for f in AddFontMemResourceEx; do echo "	<dllmap dll=\"i:gdi32.dll\"><dllentry dll=\"$lib\" name=\"$f\" target=\"$f\"/></dllmap>"; done
  for n in user32 shell32 netapi32 cryptui winhost; do echo "	<dllmap dll=\"i:$n.dll\" target=\"$lib\"/>"; echo "	<dllmap dll=\"$n\" target=\"$lib\"/>"; done
  echo "</configuration>"
} > "$out/mono.config"
