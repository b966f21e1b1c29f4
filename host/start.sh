#!/bin/sh
# Serves the site folder (SITE, default site/) on 127.0.0.1:PORT (default 8080):
# nginx in front, fastcgi-mono-server4 behind it on 127.0.0.1:FCGI_PORT (default PORT+1).
# Build first: dotnet build src
set -e
here=$(cd "$(dirname "$0")" && pwd)
site=$(cd "${SITE:-$here/../site}" && pwd)
port=${PORT:-8080}
fcgi_port=${FCGI_PORT:-$((port + 1))}
tmp=$(mktemp -d)
mkdir "$tmp/tmp"
sed -e "s|@PORT@|$port|" -e "s|@FCGI@|127.0.0.1:$fcgi_port|" "$here/nginx.conf" > "$tmp/nginx.conf"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:"$fcgi_port" &
fcgi=$!
nginx -p "$tmp" -c "$tmp/nginx.conf" &
web=$!
trap 'kill $fcgi $web 2>/dev/null; wait; rm -rf "$tmp"' EXIT
trap 'exit 143' INT TERM
wait $web
