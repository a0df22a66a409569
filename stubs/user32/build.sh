#!/bin/sh
# Stand-in for Windows' user32.dll (not available on Linux): builds stubs/user32/user32.c with gcc
# into libuser32.so. Usage: sh stubs/user32/build.sh [OUTDIR]  (default: stubs/user32/bin)
set -e
here=$(cd "$(dirname "$0")" && pwd)
out=${1:-"$here/bin"}
mkdir -p "$out"
gcc -shared -fPIC -O2 -Wall -o "$out/libuser32.so" "$here/user32.c"
echo "built $out/libuser32.so"
