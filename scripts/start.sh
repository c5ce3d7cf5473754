#!/usr/bin/env bash
# Starts the program with its stand-ins (SQL Server on PostgreSQL, the serial-port shim).
set -euo pipefail
cd "$(dirname "$0")/.."
exe=src/bin/Debug/net48/KayakAudioguide.exe
bash scripts/install.sh
[ -f "$exe" ] || dotnet build KayakAudioguide.slnx -nologo -v q
bash stubs/Microsoft.Data.SqlClient/start-postgres.sh
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :99 -screen 0 1920x1200x24 >/dev/null 2>&1 &
  export DISPLAY=:99
  sleep 1
fi
export MONO_IOMAP=all
exec stubs/audioguide-module/run-with-shim.sh mono "$exe" "$@"
