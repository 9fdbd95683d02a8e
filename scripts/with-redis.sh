#!/usr/bin/env bash
# Runs the given command beside a throwaway Redis that listens with TLS only on 127.0.0.1.
set -euo pipefail
if ! command -v redis-server >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
fi
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -keyout "$dir/redis.key" -out "$dir/redis.crt" 2>/dev/null
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
password=$(openssl rand -hex 16)
redis-server --port 0 --tls-port "$port" --tls-cert-file "$dir/redis.crt" --tls-key-file "$dir/redis.key" \
  --tls-auth-clients no --requirepass "$password" --bind 127.0.0.1 --save '' --dir "$dir" --daemonize no >"$dir/redis.log" &
pid=$!
trap 'kill $pid 2>/dev/null; wait $pid 2>/dev/null; rm -rf "$dir"' EXIT
export SSL_CERT_FILE="$dir/redis.crt" REDIS_ENDPOINT="127.0.0.1:$port" REDIS_PASSWORD="$password"
for _ in $(seq 50); do
  redis-cli --tls --cacert "$dir/redis.crt" -h 127.0.0.1 -p "$port" -a "$password" --no-auth-warning ping >/dev/null 2>&1 && break
  sleep 0.1
done
"$@"
