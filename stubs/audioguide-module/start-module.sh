#!/usr/bin/env bash
# Stand-in for an Audioguide module plugged in over USB serial: a socat pty pair whose one end is
# linked as /dev/ttyUSB<n> (listed by Mono's SerialPort.GetPortNames) and whose other end is served
# by module.py, which stores the module's SD card in <folder>. Runs in the background.
#   start-module.sh <n> <folder> [IMEI] [FW] [MODEL] [BAT_mV] [BATPCT]   (SILENT=1: a port that never answers)
#   start-module.sh stop [<n>]       stops module n (default: every module started here)
# Log of received commands: $AGM_RUN/module<n>.log (AGM_RUN default /tmp/audioguide-module).
# The program must run under ./run-with-shim.sh (LD_PRELOAD shim for DTR/RTS on ptys).
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
run="${AGM_RUN:-/tmp/audioguide-module}"
mkdir -p "$run"

stop_one() {  # $1 = n
  local f="$run/module$1.pids"
  [ -f "$f" ] || return 0
  for pid in $(cat "$f"); do kill "$pid" 2>/dev/null || true; done
  rm -f "$f"
  sleep 0.2
  [ -L "/dev/ttyUSB$1" ] && rm -f "/dev/ttyUSB$1"
  echo "module $1 stopped"
}

if [ "$1" = stop ]; then
  if [ -n "$2" ]; then stop_one "$2"; else
    for f in "$run"/module*.pids; do [ -e "$f" ] && { n="${f##*/module}"; stop_one "${n%.pids}"; }; done
  fi
  exit 0
fi

[ $# -ge 2 ] && [[ "$1" =~ ^[0-9]+$ ]] || { sed -n '5,7p' "$0"; exit 2; }
n="$1"; folder="$2"; shift 2
command -v socat >/dev/null || { apt-get update -qq && apt-get install -y -qq socat >/dev/null; }
"$here/run-with-shim.sh" >/dev/null   # build the shim now
stop_one "$n"
[ -e "/dev/ttyUSB$n" ] && { echo "/dev/ttyUSB$n exists and is not ours" >&2; exit 1; }

socat pty,raw,echo=0,link="/dev/ttyUSB$n" pty,raw,echo=0,link="$run/module$n.pty" >"$run/socat$n.log" 2>&1 &
spid=$!
for _ in $(seq 50); do [ -e "$run/module$n.pty" ] && [ -e "/dev/ttyUSB$n" ] && break; sleep 0.1; done
python3 -u "$here/module.py" "$run/module$n.pty" "$folder" "$@" >"$run/module$n.log" 2>&1 &
echo "$spid $!" >"$run/module$n.pids"
sleep 0.3
kill -0 $! 2>/dev/null || { cat "$run/module$n.log" >&2; stop_one "$n"; exit 1; }
echo "module $n on /dev/ttyUSB$n, folder $folder, log $run/module$n.log"
