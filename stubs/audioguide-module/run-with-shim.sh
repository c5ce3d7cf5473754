#!/usr/bin/env bash
# Part of the audioguide-module stand-in: runs a command (e.g. `mono KayakAudioguide.exe`) with the
# ptyshim.so LD_PRELOAD shim, so Mono's SerialPort can open the /dev/ttyUSB<n> ptys that stand in for
# USB serial modules. Builds the shim (gcc) into $AGM_RUN (default /tmp/audioguide-module) if needed.
# Without a command it only builds the shim and prints its path.
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run="${AGM_RUN:-/tmp/audioguide-module}"
so="$run/ptyshim.so"
mkdir -p "$run"
if [ ! -f "$so" ] || [ "$here/ptyshim.c" -nt "$so" ]; then
  command -v gcc >/dev/null || { apt-get update -qq && apt-get install -y -qq gcc libc6-dev >/dev/null; }
  gcc -shared -fPIC -O2 -o "$so" "$here/ptyshim.c" -ldl
fi
[ $# -eq 0 ] && { echo "$so"; exit 0; }
LD_PRELOAD="$so${LD_PRELOAD:+:$LD_PRELOAD}" exec "$@"
