#!/bin/sh
# Builds the kernel32 stand-in (kernel32.c) to libkernel32.so beside this script.
set -e
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libkernel32.so kernel32.c
