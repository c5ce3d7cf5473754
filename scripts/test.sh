#!/usr/bin/env bash
# Installs what is missing, builds, starts the stand-ins the tests need and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/install.sh
dotnet build KayakAudioguide.slnx -nologo -v q
bash stubs/Microsoft.Data.SqlClient/start-postgres.sh
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :98 -screen 0 1280x1024x24 >/dev/null 2>&1 &
  export DISPLAY=:98
  sleep 1
fi
export MONO_IOMAP=all
runner=$(ls -d ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net4*/ | tail -1)
result=/tmp/kayak-tests.xml
rm -f "$result"
set +e
timeout 1200 stubs/audioguide-module/run-with-shim.sh mono "$runner/xunit.console.exe" \
  tests/KayakAudioguide.Tests/bin/Debug/net48/KayakAudioguide.Tests.dll -xml "$result" -parallel none
code=$?
set -e
python3 - "$result" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
print(f"{int(a.get('passed'))} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {int(a.get('skipped'))} skipped")
PY
exit $code
