#!/usr/bin/env bash
# Installs what the build, the tests and the program need on a Debian machine (run as root).
set -euo pipefail
need=()
for pkg in mono-complete xvfb postgresql espeak-ng libmp3lame0 socat gcc fonts-liberation python3; do
  dpkg -s "$pkg" >/dev/null 2>&1 || need+=("$pkg")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -q
  DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}"
fi
# Windows fonts for the PDFs: Liberation Sans stands in for Arial in the folder Mono reports
# for Environment.SpecialFolder.Fonts.
fonts="${HOME}/.fonts"
mkdir -p "$fonts"
ln -sf /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf "$fonts/arial.ttf"
ln -sf /usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf "$fonts/arialbd.ttf"
