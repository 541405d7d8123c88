#!/bin/bash
# Test stub. Stands in for the release feed https://release-feed.example (and
# https://release-files.example) that src/RenveRioUpdates.cs fetches
# config.json and manifest.json from. Serves FOLDER over TLS on 127.0.0.1:443
# with a throw-away CA that is trusted only in Mono's user store.
# Run as root:  bash stubs/release-feed.sh start FOLDER
#               bash stubs/release-feed.sh stop
set -u
STATE=/tmp/renverio-feed
MARK="# renverio-release-feed-stub"
HOSTS_LINE="127.0.0.1 release-feed.example release-files.example $MARK"
TRUST_DIRS="$HOME/.config/.mono/certs/Trust $HOME/.config/.mono/new-certs/Trust"

die() { echo "release-feed: $*" >&2; exit 1; }

# Rewrites /etc/hosts in place (it may be a bind mount), without our line.
hosts_remove() {
    local tmp; tmp=$(mktemp) || return
    grep -vF "$MARK" /etc/hosts > "$tmp"
    cat "$tmp" > /etc/hosts && rm -f "$tmp"
}

# SHA-256 fingerprint of a PEM or DER certificate file, empty if not a cert.
fp() {
    openssl x509 -in "$1" -noout -fingerprint -sha256 2>/dev/null ||
    openssl x509 -in "$1" -inform DER -noout -fingerprint -sha256 2>/dev/null
}

start() {
    local dir="${1:-}"
    [ "$(id -u)" = 0 ] || die "eseguire come root"
    [ -d "$dir" ] || die "cartella non trovata: $dir"
    [ -e "$STATE" ] && die "già avviato ($STATE esiste): eseguire prima stop"
    dir=$(cd "$dir" && pwd)
    mkdir -p "$STATE" && chmod 700 "$STATE" && cd "$STATE" || die "impossibile creare $STATE"

    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -keyout ca.key -out CA.crt \
        -subj "/CN=RenveRio release-feed test CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null || die "openssl CA"
    openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr \
        -subj "/CN=release-feed.example" 2>/dev/null || die "openssl csr"
    printf 'basicConstraints=CA:FALSE\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:release-feed.example,DNS:release-files.example\n' > server.ext
    openssl x509 -req -in server.csr -CA CA.crt -CAkey ca.key -CAcreateserial -days 30 \
        -sha256 -extfile server.ext -out server.crt 2>/dev/null || die "openssl server cert"

    grep -qF "$MARK" /etc/hosts || echo "$HOSTS_LINE" >> /etc/hosts

    # Mono may still be installing (apt-get install mono-complete in the background).
    local i=0
    until command -v cert-sync >/dev/null; do
        [ $i -ge 360 ] && die "cert-sync non disponibile (Mono non installato?)"
        [ $i = 0 ] && echo "In attesa dell'installazione di Mono (cert-sync)..."
        i=$((i + 1)); sleep 10
    done
    cert-sync --quiet --user CA.crt || die "cert-sync --user fallito"

    cat > serve.py <<'EOF'
import functools, http.server, ssl, sys
h = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1])
srv = http.server.ThreadingHTTPServer(("127.0.0.1", 443), h)
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.minimum_version = ssl.TLSVersion.TLSv1_2
ctx.load_cert_chain(sys.argv[2], sys.argv[3])
srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
srv.serve_forever()
EOF
    nohup setsid python3 serve.py "$dir" server.crt server.key > server.log 2>&1 < /dev/null &
    echo $! > server.pid
    sleep 1
    kill -0 "$(cat server.pid)" 2>/dev/null || { cat server.log >&2; die "server non avviato (porta 443 occupata?)"; }
    echo "Feed attivo: https://release-feed.example/ -> $dir (pid $(cat server.pid), CA $STATE/CA.crt)"
}

stop() {
    [ "$(id -u)" = 0 ] || die "eseguire come root"
    if [ -f "$STATE/server.pid" ]; then
        local pid i; pid=$(cat "$STATE/server.pid")
        kill "$pid" 2>/dev/null
        for i in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
    fi
    hosts_remove
    # cert-sync has no --remove: delete the files it wrote for our CA (matched by fingerprint).
    if [ -f "$STATE/CA.crt" ]; then
        local want f; want=$(fp "$STATE/CA.crt")
        for d in $TRUST_DIRS; do
            [ -d "$d" ] || continue
            for f in "$d"/*; do
                [ -f "$f" ] && [ "$(fp "$f")" = "$want" ] && rm -f "$f" && echo "Rimosso $f"
            done
            rmdir "$d" "$(dirname "$d")" 2>/dev/null   # only if left empty
        done
        rmdir "$HOME/.config/.mono" 2>/dev/null
    fi
    rm -rf "$STATE"
    echo "Feed fermato."
}

case "${1:-}" in
    start) start "${2:-}" ;;
    stop) stop ;;
    *) die "uso: $0 start FOLDER | stop" ;;
esac
