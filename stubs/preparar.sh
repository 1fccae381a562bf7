#!/usr/bin/env bash
# Readies this machine for the DrateVio stand-ins in stubs/ (run as root; safe to run twice):
#  - Debian packages: Mono, Xvfb, the Mono CA store hook, gcc, openssl, python3
#  - /etc/hosts: the four host names the launcher uses, all pointed at this machine
#  - stubs/pki/ (git-ignored): a CA, one server certificate for the four names signed by it, and
#    firma.key, the stand-in update server's own manifest-signing key
#  - the CA into the system trust store, and so into Mono's
#  - stubs/bin/L2.exe, the game-client stand-in, built from stubs/L2.c
set -e

AQUI="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
PKI="$AQUI/pki"
HOSTS="launcher.example juego.example dratevio.us game.example"

# --- packages -------------------------------------------------------------------------------
faltan=""
for p in mono-complete xvfb xauth ca-certificates-mono gcc openssl python3; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || faltan="$faltan $p"
done
if [ -n "$faltan" ]; then
    echo "Installing:$faltan"
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $faltan
fi

# --- /etc/hosts (may be a bind mount: only append, never replace the file) ------------------
falta_host=0
for h in $HOSTS; do
    awk -v h="$h" '$1 == "127.0.0.1" { for (i = 2; i <= NF && $i !~ /^#/; i++) if ($i == h) f = 1 }
                   END { exit !f }' /etc/hosts || falta_host=1
done
if [ "$falta_host" = 1 ]; then
    [ -n "$(tail -c1 /etc/hosts)" ] && echo >> /etc/hosts
    echo "127.0.0.1 $HOSTS" >> /etc/hosts
    echo "Added the stand-in hosts to /etc/hosts"
fi

# --- keys and certificates ------------------------------------------------------------------
mkdir -p "$PKI"
nueva_ca=0
if [ ! -s "$PKI/ca.key" ] || [ ! -s "$PKI/ca.crt" ]; then
    openssl genrsa -out "$PKI/ca.key" 2048 2>/dev/null
    openssl req -x509 -new -key "$PKI/ca.key" -sha256 -days 3650 -subj "/CN=DrateVio stand-ins CA" \
        -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" \
        -addext "subjectKeyIdentifier=hash" -out "$PKI/ca.crt"
    nueva_ca=1
    echo "Made the CA in $PKI"
fi
if [ "$nueva_ca" = 1 ] || [ ! -s "$PKI/servidor.key" ] || [ ! -s "$PKI/servidor.crt" ]; then
    tmp="$(mktemp -d)"
    san=""
    for h in $HOSTS; do san="$san${san:+,}DNS:$h"; done
    cat > "$tmp/ext.cnf" <<EOF
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$san
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid,issuer
EOF
    openssl genrsa -out "$PKI/servidor.key" 2048 2>/dev/null
    openssl req -new -key "$PKI/servidor.key" -subj "/CN=launcher.example" -out "$tmp/servidor.csr"
    openssl x509 -req -in "$tmp/servidor.csr" -CA "$PKI/ca.crt" -CAkey "$PKI/ca.key" \
        -set_serial "0x$(openssl rand -hex 16)" -days 825 -sha256 -extfile "$tmp/ext.cnf" \
        -out "$PKI/servidor.crt" 2>/dev/null
    rm -rf "$tmp"
    echo "Made the server certificate for: $HOSTS"
fi
if [ ! -s "$PKI/firma.key" ]; then
    openssl genrsa -out "$PKI/firma.key" 2048 2>/dev/null
    echo "Made the manifest signing key"
fi
chmod 600 "$PKI"/*.key

# --- trust store (ca-certificates-mono's hook syncs Mono's store) ---------------------------
cp "$PKI/ca.crt" /usr/local/share/ca-certificates/dratevio-stubs.crt
if ! update-ca-certificates >/dev/null 2>&1; then
    echo "update-ca-certificates failed" >&2
    exit 1
fi
if command -v cert-sync >/dev/null 2>&1; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi

# --- the game-client stand-in ---------------------------------------------------------------
mkdir -p "$AQUI/bin"
gcc -O2 -Wall -o "$AQUI/bin/L2.exe" "$AQUI/L2.c"
echo "Ready: stand-in CA trusted, hosts mapped, $AQUI/bin/L2.exe built"
