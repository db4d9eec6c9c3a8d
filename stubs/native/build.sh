#!/bin/sh
# Builds the Windows API stand-ins into the folder given (beside the exe that loads them).
set -e
here=$(dirname "$0")
gcc -shared -fPIC -O2 -o "$1/libuser32.so" "$here/user32.c" -lX11
gcc -shared -fPIC -O2 -o "$1/libuxtheme.so" "$here/uxtheme.c"
gcc -shared -fPIC -O2 -o "$1/libdxgi.so" "$here/dxgi.c"
