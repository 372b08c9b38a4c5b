#!/usr/bin/env bash
# Builds the stand-ins for Windows, Prism and Eden into stubs/build/ (see README, "Stand-ins").
# Each stubs/win32/NAME.c becomes NAME.dll.so, which .NET on Linux loads for DllImport("NAME.dll")
# when stubs/build is on LD_LIBRARY_PATH; stubs/prism/*.c becomes the Prism library; stubs/eden/*.c
# becomes the program named eden.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out="$here/build"
mkdir -p "$out"
for c in "$here"/win32/*.c; do
  [ -e "$c" ] || continue
  gcc -shared -fPIC -O2 -Wall -o "$out/$(basename "$c" .c).dll.so" "$c"
done
if compgen -G "$here/prism/*.c" > /dev/null; then
  gcc -shared -fPIC -O2 -Wall -o "$out/libprism.so" "$here"/prism/*.c
fi
if compgen -G "$here/eden/*.c" > /dev/null; then
  gcc -O2 -Wall -o "$out/eden" "$here"/eden/*.c
fi
