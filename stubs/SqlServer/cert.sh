#!/usr/bin/env bash
# Stand-in for Microsoft SQL Server (dev/test only): makes the TLS certificate it serves.
# Creates, if missing, a self-signed certificate for localhost (CN=localhost, SAN DNS:localhost and
# IP:127.0.0.1) in stubs/SqlServer/certs/ (localhost.crt + localhost.key, git-ignored) and makes this
# machine trust it (/usr/local/share/ca-certificates + update-ca-certificates), so that clients can
# connect with Encrypt=True;TrustServerCertificate=False. Idempotent; needs root for the trust step.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
certs="$here/certs"
crt="$certs/localhost.crt"
key="$certs/localhost.key"

sudo_() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }

if ! command -v openssl >/dev/null || ! command -v update-ca-certificates >/dev/null; then
    sudo_ apt-get update -qq
    DEBIAN_FRONTEND=noninteractive sudo_ apt-get install -y -qq openssl ca-certificates >/dev/null
fi

mkdir -p "$certs"
if [ ! -s "$crt" ] || [ ! -s "$key" ]; then
    openssl req -x509 -newkey rsa:2048 -sha256 -days 3650 -nodes \
        -keyout "$key" -out "$crt" -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
    chmod 600 "$key"
fi

# Named after the certificate, so that several checkouts on one machine are each trusted.
trusted=/usr/local/share/ca-certificates/efg-sqlserver-standin-$(sha256sum "$crt" | cut -c1-16).crt
if ! cmp -s "$crt" "$trusted" 2>/dev/null; then
    sudo_ mkdir -p "$(dirname "$trusted")"
    sudo_ cp "$crt" "$trusted"
    sudo_ update-ca-certificates >/dev/null 2>&1
fi
echo "$crt"
