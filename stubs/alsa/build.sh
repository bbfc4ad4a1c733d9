#!/usr/bin/env bash
# Builds the ALSA sequencer stand-in (alsa.c) as stubs/alsa/libasound.so.2.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -Wextra -Wl,-soname,libasound.so.2 -o libasound.so.2 alsa.c -ldl -lpthread
