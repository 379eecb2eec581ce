#!/usr/bin/env bash
# Starts the stand-in servers and lays out a demo client, after build.sh. Idempotent.
#   stubs/out/tls      a CA and the server certificate (its SHA-256 pin in tls/pin), the CA
#                      trusted by Mono; launch.example, register.example and updates.example
#                      resolve to 127.0.0.1 through one /etc/hosts line
#   stubs/out/www      the discovery file and the demo release at the default update URL
#   stubs/out/demo     a client folder with the launcher and its cloud-launcher.json
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$here/out
mkdir -p "$out/tls"
if [ ! -f "$out/tls/server.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=FreeStyle stand-in CA $(openssl rand -hex 4)" \
    -keyout "$out/tls/ca.key" -out "$out/tls/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=launch.example" \
    -keyout "$out/tls/server.key" -out "$out/tls/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:launch.example,DNS:register.example,DNS:updates.example,IP:127.0.0.1,IP:127.0.0.2,IP:127.0.0.3\n' > "$out/tls/san"
  openssl x509 -req -in "$out/tls/server.csr" -CA "$out/tls/ca.crt" -CAkey "$out/tls/ca.key" -CAcreateserial \
    -days 3650 -extfile "$out/tls/san" -out "$out/tls/server.crt" 2>/dev/null
  openssl x509 -in "$out/tls/server.crt" -outform der | sha256sum | cut -c1-64 > "$out/tls/pin"
fi
cert-sync --quiet --user "$out/tls/ca.crt" >/dev/null
grep -q 'launch.example' /etc/hosts || echo '127.0.0.1 launch.example register.example updates.example' >> /etc/hosts
pin=$(cat "$out/tls/pin")
launcher=$here/../src/bin/Release
release="mono $here/Release/bin/Release/Release.exe"

# The demo release: the client stand-in, the launcher, a file large enough for delta updates,
# enough small files for the pack, and a seed file that a user's copy keeps.
src=$out/release-src
rm -rf "$src" && mkdir -p "$src/data/ui"
$release client "$src"
cp "$launcher/FreeStyleCloudLauncher.exe" "$src/"
head -c 3000000 /dev/urandom > "$src/data/court.pak"
for i in $(seq -w 1 20); do echo "ui $i" > "$src/data/ui/panel$i.txt"; done
echo "volume=80" > "$src/user.cfg"
www=$out/www
rm -rf "$www/cloud-update" && mkdir -p "$www/FreeStyleRetro"
$release publish "$src" "$www/cloud-update/-/releases/download" demo-1 user.cfg

nodes='[{"Id":"relay-a","Name":"中转 A","Host":"127.0.0.2","UdpEnabled":true},{"Id":"relay-b","Name":"中转 B","Host":"127.0.0.3","UdpEnabled":false}]'
cat > "$www/FreeStyleRetro/server.json" <<JSON
{"Host":"127.0.0.1","Port":31003,"CertificateSHA256":"$pin","UpdateUrl":"https://updates.example/cloud-update/-/releases/download/","Nodes":$nodes}
JSON
demo=$out/demo
mkdir -p "$demo"
cp "$launcher/FreeStyleCloudLauncher.exe" "$launcher/FreeStyleCloudLauncher.exe.config" "$demo/"
$release client "$demo"
cat > "$demo/cloud-launcher.json" <<JSON
{"Host":"127.0.0.1","Port":31003,"CertificateSHA256":"$pin","DiscoveryUrl":"https://launch.example/FreeStyleRetro/server.json","Nodes":$nodes,"Clients":[{"Name":"怀旧服","Directory":".","Executable":"FreeStyle.exe","Handoff":true}]}
JSON

if [ -f "$out/servers.pid" ] && kill -0 "$(cat "$out/servers.pid")" 2>/dev/null; then exit 0; fi
nohup dotnet "$here/Servers/bin/Release/Servers.dll" "$out" > "$out/servers.log" 2>&1 &
echo $! > "$out/servers.pid"
for _ in $(seq 1 100); do
  curl -sf --cacert "$out/tls/ca.crt" https://launch.example/FreeStyleRetro/server.json >/dev/null && exit 0
  sleep 0.2
done
echo "stand-in servers did not start; see $out/servers.log" >&2
exit 1
