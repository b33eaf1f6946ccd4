#!/usr/bin/env bash
# Sets up and starts the stand-in for the valritro.example server (server.js) on this machine: maps
# valritro.example to 127.0.0.1, makes a certificate for it that Debian's and Mono's stores trust, packs
# the offline engine stand-in (stubs/engine) into the zip it serves, and starts it on port 443 (as root).
# Run again, it does nothing twice: it restarts the server only when VALRITRO_SHELL_VERSION or
# VALRITRO_ENGINE_VERSION differ from the running one's.
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run="$here/run"
mkdir -p "$run"
grep -q ' valritro.example$' /etc/hosts || echo '127.0.0.1 valritro.example' >> /etc/hosts
crt=/usr/local/share/ca-certificates/valritro-example.crt
key=/etc/ssl/private/valritro-example.key
if [ ! -f "$crt" ] || [ ! -f "$key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=valritro.example \
    -addext subjectAltName=DNS:valritro.example -addext basicConstraints=critical,CA:TRUE \
    -keyout "$key" -out "$crt" 2>/dev/null
  update-ca-certificates >/dev/null 2>&1
fi
if [ ! -f "$run/engine.zip" ]; then
  mkdir -p "$run/engine/engine"
  mcs -nologo -out:"$run/engine/node.exe" "$here/../engine/node.cs"
  cp "$here/../engine/engine.js" "$run/engine/engine/"
  (cd "$run/engine" && bsdtar -a -cf ../engine.zip node.exe engine)
fi
settings="${VALRITRO_SHELL_VERSION:-2.0.1} ${VALRITRO_ENGINE_VERSION:-1.0.0}"
# A server killed by hand may stay a zombie: only a process that is not one counts as running.
if [ -f "$run/server.pid" ] && ps -o stat= -p "$(cat "$run/server.pid")" | grep -qv Z; then
  [ "$(cat "$run/settings")" = "$settings" ] && exit 0
  old=$(cat "$run/server.pid")
  kill "$old"
  while ps -o stat= -p "$old" | grep -qv Z; do sleep 0.1; done
fi
echo "$settings" > "$run/settings"
: > "$run/server.log"
nohup node "$here/server.js" "$run/engine.zip" "$crt" "$key" > "$run/server.log" 2>&1 &
echo $! > "$run/server.pid"
for i in $(seq 100); do grep -q listening "$run/server.log" && exit 0; sleep 0.1; done
cat "$run/server.log" >&2
exit 1
