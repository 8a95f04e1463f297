#!/usr/bin/env bash
# Lays out the updater as it is installed for its users and starts it:
#   ROOT/TelneTec/TelneTec-v<version>/  the exe, its DLLs and config/
#   ROOT/TelneTec/Current               a symlink to it
# then runs: xvfb-run -a mono ROOT/TelneTec/Current/TelneTecUpdater.exe [args...]
# An existing layout is left as it is (the updater itself re-points Current).
# Usage: ./updater.sh ROOT [python|download] [-key=value ...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
root=$(realpath -m "${1:?usage: $0 ROOT [args...]}"); shift
out="$here/001_DraleLio/bin/Release/net48"
[ -f "$out/TelneTecUpdater.exe" ] || dotnet build "$here/001_DraleLio/TelneTecUpdater.csproj" -c Release -v q
version=$(sed -n 's:.*<Version>\(.*\)</Version>.*:\1:p' "$here/001_DraleLio/TelneTecUpdater.csproj")
dir="$root/TelneTec/TelneTec-v$version"
if [ ! -e "$root/TelneTec/Current" ]; then
  mkdir -p "$dir"
  cp -r "$out"/. "$dir"/
  ln -s "$dir" "$root/TelneTec/Current"
fi
exec xvfb-run -a -s "-screen 0 1024x768x24" mono "$root/TelneTec/Current/TelneTecUpdater.exe" "$@"
