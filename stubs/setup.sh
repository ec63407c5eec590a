#!/usr/bin/env bash
# Stand-in setup for Linux: installs the served packages that stubs/bin hands on to
# (Debian's yt-dlp and ffmpeg, npm's deno) and makes the localhost certificate that
# the support server stand-in (support_server.py) uses, trusted by the system.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v yt-dlp >/dev/null || ! command -v ffmpeg >/dev/null || ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends yt-dlp ffmpeg openssl ca-certificates
fi
[ -x "$here/node_modules/.bin/deno" ] || npm install --prefix "$here" --no-save --no-package-lock deno@2.9.6
cert=/etc/panda-support
if [ ! -f "$cert/localhost.key" ]; then
  mkdir -p "$cert"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" \
    -keyout "$cert/localhost.key" -out "$cert/localhost.crt"
fi
if ! cmp -s "$cert/localhost.crt" /usr/local/share/ca-certificates/panda-support-localhost.crt; then
  cp "$cert/localhost.crt" /usr/local/share/ca-certificates/panda-support-localhost.crt
  update-ca-certificates --fresh >/dev/null
fi
