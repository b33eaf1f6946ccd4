#!/usr/bin/env bash
# Starts ValriTro on this machine: builds it, then runs it under Mono with the stand-ins from stubs/,
# on the current DISPLAY, or under Xvfb when there is none. TRIPLE_USER_DATA and TRIPLE_LOCAL_DIR pass through.
# The valritro.example stand-in is started first (stubs/server/setup.sh, as root); stubs/bin (tar.exe,
# explorer.exe) comes first on PATH.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/server/setup.sh"
dotnet build "$here/../src" -nologo -v q
exe="$here/../src/bin/Debug/net48/ValriTro.exe"
export PATH="$here/bin:$PATH"
if [ -n "${DISPLAY:-}" ]; then exec mono "$exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1400x900x24" mono "$exe" "$@"
