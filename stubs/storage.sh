#!/usr/bin/env bash
# Stand-in patch storage: starts Debian's nginx (stubs/nginx.conf) serving <storage folder> over
# HTTPS on 127.0.0.1:$STORAGE_PORT (default 8443) as https://localhost:$STORAGE_PORT/. A self-signed
# certificate for localhost is made on first start and added to the system's trust.
# Usage: stubs/storage.sh <storage folder> <state folder>
set -euo pipefail
storage=$(realpath "$1")
mkdir -p "$2"
state=$(realpath "$2")
port=${STORAGE_PORT:-8443}
if [ ! -f "$state/localhost.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
        -keyout "$state/localhost.key" -out "$state/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$state/localhost.crt" /usr/local/share/ca-certificates/brivirio-storage.crt; then
    cp "$state/localhost.crt" /usr/local/share/ca-certificates/brivirio-storage.crt
    update-ca-certificates >/dev/null
fi
sed -e "s|@STORAGE@|$storage|" -e "s|@STATE@|$state|" -e "s|@PORT@|$port|" "$(dirname "$0")/nginx.conf" > "$state/nginx.conf"
# A storage started before from this state folder stops first.
if pkill -f "nginx -c $state/nginx.conf"; then sleep 0.5; fi
nginx -c "$state/nginx.conf"
echo "storage: https://localhost:$port/ serving $storage"
