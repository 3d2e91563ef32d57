#!/usr/bin/env bash
# Builds everything and starts a program in bin/ with the stand-ins from stubs/:
#   stubs/start.sh launcher [launcher arguments, e.g. --xex "$PWD/stubs/game/default.xex"]
#   stubs/start.sh play
# Runs on the current display, or under xvfb-run where there is none.
set -euo pipefail
stubs="$(cd "$(dirname "$0")" && pwd)"; bin="$(dirname "$stubs")/bin"
dotnet build "$(dirname "$stubs")/BeatlesLauncher.sln" -nologo -v q
for exe in BeatlesRockBandLauncher BeatlesRockBandPlay; do cp "$stubs/mono.config" "$bin/$exe.exe.config"; done
cp "$stubs/game-files.json" "$bin/"
for file in controllers.txt microphones.txt; do [ -e "$bin/runtime/$file" ] || cp "$stubs/$file" "$bin/runtime/"; done
# DLC paths carry the Windows prefix \\?\, an ordinary folder name here: point it at /.
[ -L "$bin/\\\\?\\" ] || ln -s / "$bin/\\\\?\\"
case "${1:-}" in
  launcher) exe=BeatlesRockBandLauncher.exe ;;
  play) exe=BeatlesRockBandPlay.exe ;;
  *) echo "usage: stubs/start.sh launcher [arguments] | play" >&2; exit 2 ;;
esac
shift
cd "$bin"
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; else exec xvfb-run -a mono "$exe" "$@"; fi
