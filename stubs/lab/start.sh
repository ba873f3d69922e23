#!/bin/bash
# Starts the lab that stands in for the venue network (run as root): builds what is missing or out of
# date, makes network namespaces joined by a bridge that has no address on the host (subnet
# 10.77.0.0/24, only inside the namespaces), starts the scoring-server stand-in and the other
# stand-ins, then runs the program in the PC namespace under Xvfb with the browser stand-in first on
# its PATH. Ctrl-C or TERM, or the program ending, stops everything and removes the lab.
# Usage: sudo stubs/lab/start.sh [command...]
#   With a command, that command runs in the PC namespace (same environment) instead of the program.
set -u
repo=$(cd "$(dirname "$0")/../.." && pwd)
lab=$repo/stubs/lab
export TVLAB_DIR=${TVLAB_DIR:-/tmp/tvlab} TVLAB_SERVER=10.77.0.2 TVLAB_PORT=10088
bridge=tvlab0
# One namespace (tvlab-NAME) per lab host: NAME:ADDRESS.
hosts=(pc:10.77.0.10 server:10.77.0.2 beacon1:10.77.0.21 beacon2:10.77.0.22 report:10.77.0.30)
exe=$repo/src/bin/Debug/net48/TorneVex.exe
server=$repo/stubs/Server/bin/Debug/net10.0/ScoringServer.dll
# Mono 6.8 ignores MONO_IOMAP: some of its file calls keep the backslashes of the program's
# C:\ProScore5\... Meet Summary folder as part of one name, others turn them into folders. Under the
# program's working directory ($TVLAB_DIR) the one name is a link to the folders, so both reach the
# folder the server's boards write to.
receipts=${TVLAB_RECEIPTS:-$TVLAB_DIR/C:/ProScore5/Server/PelneNoData/MeetSummary}
user=${SUDO_USER:-root}

[ "$(id -u)" = 0 ] || { echo "start.sh: run as root (sudo)." >&2; exit 1; }

teardown() {
	trap - EXIT INT TERM
	local h ns
	for h in "${hosts[@]}"; do ip netns pids "tvlab-${h%%:*}" 2>/dev/null | xargs -r kill 2>/dev/null; done
	sleep 1
	for h in "${hosts[@]}"; do
		ns=tvlab-${h%%:*}
		ip netns pids "$ns" 2>/dev/null | xargs -r kill -9 2>/dev/null
		ip netns del "$ns" 2>/dev/null
		rm -rf "/etc/netns/$ns"
	done
	ip link del "$bridge" 2>/dev/null
	return 0
}

# True when $1 is missing or any source under the other arguments is newer.
stale() {
	[ ! -f "$1" ] || [ -n "$(find "${@:2}" \( -name bin -o -name obj \) -prune -o -type f -newer "$1" -print -quit)" ]
}


need=()
for p in mono-devel libmono-system-windows-forms4.0-cil ca-certificates-mono xvfb xauth openssh-server sudo curl openssl python3 iproute2; do
	dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" || exit 1
fi

if [ $# -eq 0 ] && stale "$exe" "$repo/src" "$repo/stubs/Runtime" "$repo/stubs/WinRT"; then
	dotnet build "$repo/src/TorneVex.csproj" -nologo -v q || exit 1
fi
if stale "$server" "$repo/stubs/Server"; then
	dotnet build "$repo/stubs/Server/Server.csproj" -nologo -v q || exit 1
fi

teardown
trap teardown EXIT
trap 'exit 130' INT
trap 'exit 143' TERM
mkdir -p "$TVLAB_DIR" "$receipts"
ln -sfn "$receipts" "$TVLAB_DIR/"'C:\ProScore5\Server\PelneNoData\MeetSummary'
chown -R "$user" "$TVLAB_DIR"

ip link add "$bridge" type bridge
sysctl -qw "net.ipv6.conf.$bridge.disable_ipv6=1"
ip link set "$bridge" up
for h in "${hosts[@]}"; do
	name=${h%%:*} ns=tvlab-${h%%:*}
	ip netns add "$ns"
	ip link add "tvl-$name" type veth peer name eth0 netns "$ns"
	sysctl -qw "net.ipv6.conf.tvl-$name.disable_ipv6=1"
	ip link set "tvl-$name" master "$bridge" up
	ip -n "$ns" addr add "${h#*:}/24" brd + dev eth0
	ip -n "$ns" link set lo up
	ip -n "$ns" link set eth0 up
done
# The PC resolves the server's computer name (server-data.json) and, through stubs/Reporting/lab.sh,
# the reporting and update host names to their stand-ins, and nothing else.
mkdir -p /etc/netns/tvlab-pc
printf '127.0.0.1 localhost\n%s %s\n' "$TVLAB_SERVER" \
	"$(sed -n 's/.*"computerName": *"\([^"]*\)".*/\1/p' "$repo/stubs/Server/server-data.json")" > /etc/netns/tvlab-pc/hosts
printf '# lab: no name server\n' > /etc/netns/tvlab-pc/resolv.conf

ip netns exec tvlab-server dotnet "$server" --address "$TVLAB_SERVER" --port "$TVLAB_PORT" --receipts "$receipts" \
	> "$TVLAB_DIR/server.log" 2>&1 &
for _ in $(seq 50); do
	ip netns exec tvlab-pc curl -sf -o /dev/null "http://$TVLAB_SERVER:$TVLAB_PORT/Live/api/serveridentity_v1.nxscript" && break
	sleep 0.2
done || true

# Other stand-ins: the reporting stand-in (its lab TLS root is trusted for Mono) and two Beacons.
reporting=$(bash "$repo/stubs/Reporting/lab.sh" tvlab-report 10.77.0.30 tvlab-pc) && echo "$reporting"
bash "$repo/stubs/Beacon/lab.sh" tvlab-beacon2 10.77.0.22 beacon-deadbeef "Beacon 2" --event floor --display beacon-2-floor --server "$TVLAB_SERVER:$TVLAB_PORT" --folder Live
bash "$repo/stubs/Beacon/lab.sh" tvlab-beacon1 10.77.0.21 beacon-0a1b2c3d "Beacon 1" --peer 10.77.0.22:47790

echo "Lab up: scoring server http://$TVLAB_SERVER:$TVLAB_PORT/ (Live/api, Testing); logs in $TVLAB_DIR"
cd "$TVLAB_DIR"
run() { ip netns exec tvlab-pc runuser -u "$user" -- env MONO_IOMAP=all TORNEVEX_BLUETOOTH=10.77.0.21:47790 CURL_CA_BUNDLE="${reporting##*lab folder }/root.pem" PATH="$repo/stubs/Browser:$PATH" \
	TVLAB_BROWSER_LOG="$TVLAB_DIR/browser.log" "$@"; }
# In the background (keeping the terminal as input) so that TERM reaches the teardown at once.
if [ $# -gt 0 ]; then run "$@" <&0 & else run xvfb-run -a mono "$exe" <&0 & fi
wait $!
