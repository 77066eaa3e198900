#!/usr/bin/env bash
# Stand-in for the update server's real certificate: the updater (006 SecureUpdateClient) accepts
# only HTTPS, so the local server stand-in (server.py --tls) needs a certificate that Mono trusts.
# This makes a self-signed certificate for 127.0.0.1/localhost in stubs/Servers/cert/ (not kept in
# git) and adds it to the current user's Mono trust store (cert-sync, ~/.config/.mono/), which
# WebClient/HttpWebRequest under Mono consult. Run once per machine, at setup:
#     bash stubs/Servers/make-cert.sh
# An existing certificate is kept (and added again); pass --force to make a new one.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
cert_dir="$here/cert"
mkdir -p "$cert_dir"

if [[ "${1:-}" == "--force" || ! -s "$cert_dir/server.crt" || ! -s "$cert_dir/server.key" ]]; then
    openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
        -keyout "$cert_dir/server.key" -out "$cert_dir/server.crt" \
        -subj "/O=Miravik local server stand-in/OU=$(date +%s)/CN=127.0.0.1" \
        -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
        -addext "extendedKeyUsage=serverAuth" 2>/dev/null
fi

# cert-sync makes Mono's user store (certs/Trust, and new-certs that Mono's TLS provider reads)
# hold exactly this certificate. Each new certificate gets its own subject (OU = time made),
# because cert-sync drops the new file when it replaces one with the same subject. Mono checks the
# host name against DNS names only, hence DNS:127.0.0.1 beside IP:127.0.0.1.
cert-sync --quiet --user "$cert_dir/server.crt"
echo "certificate: $cert_dir/server.crt (trusted by Mono for this user)"
