#!/bin/sh
# Lab part of the reporting stand-in (reporting.py): makes a lab TLS root and a server certificate
# for the reporting and update host names, starts reporting.py on <address>:443 in <reporting-ns>,
# maps the host names to <address> in the PC namespace's hosts file (ip netns exec bind-mounts
# /etc/netns/<pc-ns>/hosts over /etc/hosts) and makes Mono trust the root for the program's user
# ($SUDO_USER, else the caller). Prints the pid of reporting.py and the lab folder (root.pem, data/).
# Usage: lab.sh <reporting-ns> <address> <pc-ns>   (run as root; the namespaces already exist)
set -eu
ns=$1 address=$2 pc=$3
here=$(cd "$(dirname "$0")" && pwd)
names="reporting.example pelneno.example pelneno.com updates.example"
lab=$(mktemp -d /tmp/tornevex-reporting.XXXXXX)
# Each root gets its own name: cert-sync files Mono's store by subject hash and drops an older root of the same name.
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=TorneVex lab root ${lab##*.}" \
    -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
    -keyout "$lab/root.key" -out "$lab/root.pem" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj /CN=pelneno.com -keyout "$lab/server.key" -out "$lab/server.csr" 2>/dev/null
printf 'basicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nsubjectAltName=%s\n' \
    "$(printf 'DNS:%s,' $names | sed 's/,$//')" > "$lab/server.ext"
openssl x509 -req -days 30 -in "$lab/server.csr" -CA "$lab/root.pem" -CAkey "$lab/root.key" -CAcreateserial \
    -extfile "$lab/server.ext" -out "$lab/server.pem" 2>/dev/null
rm "$lab/root.key" "$lab/root.srl" "$lab/server.csr" "$lab/server.ext"

ip netns exec "$ns" python3 "$here/reporting.py" --address "$address" --port 443 --cert "$lab/server.pem" \
    --key "$lab/server.key" --data "$lab/data" > "$lab/reporting.log" 2>&1 &
echo $! > "$lab/reporting.pid"

mkdir -p "/etc/netns/$pc"
[ -e "/etc/netns/$pc/hosts" ] || printf '127.0.0.1 localhost\n::1 localhost\n' > "/etc/netns/$pc/hosts"
for name in $names; do echo "$address $name"; done >> "/etc/netns/$pc/hosts"

runuser -u "${SUDO_USER:-$(id -un)}" -- cert-sync --quiet --user "$lab/root.pem"

# The server key is read once at start; it is removed as soon as the stand-in answers.
for _ in $(seq 50); do grep -q "reporting stand-in on" "$lab/reporting.log" && break; sleep 0.1; done
rm "$lab/server.key"
echo "reporting: pid $(cat "$lab/reporting.pid"), lab folder $lab"
