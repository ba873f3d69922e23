#!/bin/bash
# Stands in for the Beacon device in the lab: starts the Beacon stand-in (Beacon.dll) and Debian's
# openssh-server in network namespace <namespace>, both in one private mount namespace in which the
# Beacon's state folder is bind-mounted at /var/lib/pelneno-beacon (so each Beacon has its own
# enrollment.json there, the file the Companion reads and rewrites over SSH). The administrator
# account is gymmeet / beacon-admin (member of sudo). State starts fresh on each run.
# With --server, --display and --event it first creates that display on the scoring server, so
# the seeded Beacon has a display to show; without --server-id it takes the server's identity.
# Usage (root, the namespace exists and is on the lab bridge):
#   lab.sh <namespace> <address> <beacon-id> <name> [Beacon options: --peer HOST:PORT --event E --display ID --server ADDR:PORT --folder F ...]
# Logs: $TVLAB_DIR/<namespace>.log (the Beacon, its "monitor" lines included) and .../beacons/<id>/sshd.log.
set -eu
ns=$1 address=$2 id=$3 name=$4
shift 4
here=$(cd "$(dirname "$0")" && pwd)
dll=$here/bin/Debug/net10.0/Beacon.dll
lab=${TVLAB_DIR:-/tmp/tvlab}
base=$lab/beacons/$id

if [ ! -f "$dll" ] || [ -n "$(find "$here" \( -name bin -o -name obj \) -prune -o -name '*.cs' -newer "$dll" -print -quit)" ]; then
    dotnet build "$here/Beacon.csproj" -nologo -v q > /dev/null
fi

# The options the seeding needs.
args=("$@") display="" event="" server="" folder=Live serverid=""
for ((i = 0; i + 1 < ${#args[@]}; i += 2)); do
    case ${args[i]} in
        --display) display=${args[i+1]} ;; --event) event=${args[i+1]} ;; --server) server=${args[i+1]} ;;
        --folder) folder=${args[i+1]} ;; --server-id) serverid=${args[i+1]} ;;
    esac
done
if [ -n "$server" ]; then
    api=http://$server/$([ "$folder" = Live ] && echo Live/api || echo "$folder")
    if [ -z "$serverid" ]; then
        serverid=$(ip netns exec "$ns" curl -sf "$api/serveridentity_v1.nxscript" | python3 -c 'import json,sys; print(json.load(sys.stdin)["serverId"])')
        set -- "$@" --server-id "$serverid"
    fi
    if [ -n "$display" ] && [ -n "$event" ]; then
        label=$(printf '%s' "$name" | base64 | tr '+/' '-_' | tr -d '=')
        key=$(printf '%s' "$name" | tr -cd 'A-Za-z0-9' | tr 'A-Z' 'a-z')
        ip netns exec "$ns" curl -sf -o /dev/null "$api/displaydefinition_save_v1.nxscript?mode=create&display=$display&name=$label&nameKey=$key&event=$event"
    fi
fi

rm -rf "$base"
mkdir -p "$base/device" "$base/ssh" /var/lib/pelneno-beacon /run/sshd
id -u gymmeet > /dev/null 2>&1 || useradd -m -s /bin/bash -G sudo gymmeet
echo 'gymmeet:beacon-admin' | chpasswd
ssh-keygen -q -t ed25519 -N '' -C "$id" -f "$base/ssh/host_ed25519_key"
cat > "$base/ssh/sshd_config" <<EOF
ListenAddress $address
HostKey $base/ssh/host_ed25519_key
PidFile $base/ssh/sshd.pid
PasswordAuthentication yes
KbdInteractiveAuthentication no
UsePAM no
PermitRootLogin no
AllowUsers gymmeet
Subsystem sftp internal-sftp
EOF

# sshd and the Beacon share the mount namespace; the device is off (sshd stopped) when the Beacon exits.
ip netns exec "$ns" unshare -m --propagation private bash -c '
    base=$1; shift
    mount --bind "$base/device" /var/lib/pelneno-beacon
    /usr/sbin/sshd -f "$base/ssh/sshd_config" -E "$base/sshd.log"
    dotnet "$@"
    kill "$(cat "$base/ssh/sshd.pid")"
' lab-beacon "$base" "$dll" --state /var/lib/pelneno-beacon --id "$id" --name "$name" --address "$address" "$@" \
    > "$lab/$ns.log" 2>&1 &
for _ in $(seq 50); do grep -q "MONITOR" "$lab/$ns.log" 2>/dev/null && break; sleep 0.2; done
echo "beacon $id ($name): $address, ssh gymmeet/beacon-admin, Bluetooth bridge $address:47790, log $lab/$ns.log"
