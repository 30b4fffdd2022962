#!/usr/bin/env bash
# Stand-in update server: ./setup.sh start [VERSION] | ./setup.sh stop | ./setup.sh publish VERSION [SEQUENCE]
#  start: makes a local CA and a certificate for the feed hosts, trusts the CA (update-ca-certificates,
#         which also feeds Mono), points the hosts at 127.0.0.1 in /etc/hosts, publishes VERSION
#         (default 0.5.13) from ../../build and starts server.py on 127.0.0.1:443.
#  publish: packages the build output as VERSION and signs a manifest with update-private-key.pem.
#  stop: stops the server that start started.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"; REPO="$(cd "$HERE/../.." && pwd)"
DATA="${UPDATE_SERVER_DATA:-$HERE/data}"; HOSTS="updates.example release-feed.example"
publish() {
  local version="$1" sequence="${2:-$(date +%s)}" work; work="$(mktemp -d)"
  mkdir -p "$DATA/updates/stable" "$DATA/updates/artifacts"
  cp "$REPO/build/AlleRel/AlleRel.exe" "$REPO/build/MivolixUpdater/MivolixUpdater.exe" "$REPO/build/MivolixBackend/MivolixBackend.exe" "$work/"
  sed "s/<title>/<meta name=\"release\" content=\"$version\"><title>/" "$REPO/MivolixBackend/Web.html" > "$work/Web.html"
  (cd "$work" && rm -f backend.zip web.zip && zip -q -X backend.zip AlleRel.exe MivolixUpdater.exe MivolixBackend.exe Web.html && zip -q -X web.zip Web.html)
  cp "$work/backend.zip" "$DATA/updates/artifacts/backend-$version.zip"; cp "$work/web.zip" "$DATA/updates/artifacts/web-$version.zip"
  python3 - "$DATA" "$version" "$sequence" > "$work/payload.json" <<'PY'
import hashlib, json, os, sys
data, version, sequence = sys.argv[1], sys.argv[2], int(sys.argv[3])
def artifact(kind):
    path = "/updates/artifacts/%s-%s.zip" % (kind, version)
    body = open(os.path.join(data, path.lstrip("/")), "rb").read()
    return {"Version": version, "Path": path, "Sha256": hashlib.sha256(body).hexdigest(), "Size": len(body),
            "Notes": "AlleRel %s: %s" % (version, "сервер, окно запуска и веб-интерфейс" if kind == "backend" else "веб-интерфейс"),
            "MinimumBackend": "0.5.12-development", "Api": 1}
sys.stdout.write(json.dumps({"Format": 1, "Sequence": sequence, "PublishedAt": "", "Backend": artifact("backend"), "Web": artifact("web")}))
PY
  openssl dgst -sha256 -sign "$HERE/update-private-key.pem" -out "$work/payload.sig" "$work/payload.json"
  python3 -c 'import base64,json,sys; p=open(sys.argv[1],"rb").read(); s=open(sys.argv[2],"rb").read(); print(json.dumps({"Payload": base64.b64encode(p).decode(), "Signature": base64.b64encode(s).decode(), "KeyId": "stand-in"}))' "$work/payload.json" "$work/payload.sig" > "$DATA/updates/stable/manifest.json"
  rm -rf "$work"
}
case "${1:-}" in
  start)
    command -v zip >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq zip >/dev/null; }
    mkdir -p "$DATA/tls"
    if [ ! -e "$DATA/tls/ca.pem" ]; then
      openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=AlleRel update stand-in CA $(date +%s%N)" -keyout "$DATA/tls/ca.key" -out "$DATA/tls/ca.pem" 2>/dev/null
      openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$DATA/tls/server.key" -out "$DATA/tls/server.csr" 2>/dev/null
      printf 'subjectAltName=DNS:updates.example,DNS:release-feed.example\n' > "$DATA/tls/ext"
      openssl x509 -req -in "$DATA/tls/server.csr" -CA "$DATA/tls/ca.pem" -CAkey "$DATA/tls/ca.key" -CAcreateserial -days 30 -extfile "$DATA/tls/ext" -out "$DATA/tls/server.pem" 2>/dev/null
    fi
    cp "$DATA/tls/ca.pem" /usr/local/share/ca-certificates/allerel-update-stand-in.crt
    update-ca-certificates >/dev/null 2>&1
    for host in $HOSTS; do grep -q " $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts; done
    publish "${2:-0.5.13}"
    "$0" stop
    nohup python3 "$HERE/server.py" "$DATA" "$DATA/tls/server.pem" "$DATA/tls/server.key" > "$DATA/server.log" 2>&1 &
    echo $! > "$DATA/server.pid"
    for _ in $(seq 50); do curl -sf https://updates.example/updates/stable/manifest.json -o /dev/null && exit 0; sleep 0.1; done
    echo "update server did not answer" >&2; exit 1 ;;
  publish) publish "$2" "${3:-}" ;;
  stop) [ -e "$DATA/server.pid" ] && kill "$(cat "$DATA/server.pid")" 2>/dev/null; rm -f "$DATA/server.pid" ;;
  *) echo "usage: $0 start [VERSION] | publish VERSION [SEQUENCE] | stop" >&2; exit 64 ;;
esac
