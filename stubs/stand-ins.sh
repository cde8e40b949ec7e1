#!/usr/bin/env bash
# Starts and stops the stand-ins for what lies outside the library, for the tests and for trying
# the example by hand:
#   - the sound device: Debian's PulseAudio with a null sink "speaker" and a 440 Hz sine source
#     "mic"; the far-end phones take a 1000 Hz one, so that no echo canceller mistakes one for the
#     other;
#   - the registrar/proxy: Debian's kamailio on 127.0.0.1:5060 (stubs/kamailio.cfg);
#   - the far-end phones: Debian's linphone-daemon as bob, carol and operator (999), from
#     stubs/phones/*.rc, each with its command socket /tmp/peldebex-NAME; bob and carol answer
#     by themselves, operator lets a call ring.
# Every process that uses the devices needs XDG_RUNTIME_DIR=$work/pulse (this script sets it).
#   stand-ins.sh start | stop | test [dotnet test arguments...]
# "test" builds everything, starts the stand-ins, runs the tests, stops the stand-ins and exits
# with the tests' status.
set -u
here=$(cd "$(dirname "$0")" && pwd)
work=${PELDEBEX_STUBS:-/tmp/peldebex-stubs}
phones="bob carol operator"
export XDG_RUNTIME_DIR=$work/pulse

# Sends one command to a phone's socket and prints the reply.
phone() {
	python3 -c 'import socket,sys
s = socket.socket(socket.AF_UNIX); s.settimeout(5); s.connect(sys.argv[1]); s.sendall(sys.argv[2].encode())
print(s.recv(65536).decode())' "/tmp/peldebex-$1" "$2" 2>/dev/null
}

# Waits up to 20 s for a command to succeed.
await() {
	for _ in $(seq 100); do "$@" >/dev/null 2>&1 && return 0; sleep 0.2; done
	echo "stand-ins: timed out waiting for: $*" >&2
	return 1
}

start() {
	stop
	mkdir -p "$work/pulse" && chmod 700 "$work/pulse"
	pulseaudio -n --daemonize=no --exit-idle-time=-1 --disallow-exit -L module-native-protocol-unix \
		-L "module-null-sink sink_name=speaker" -L "module-sine-source source_name=mic frequency=440" \
		-L "module-sine-source source_name=farmic frequency=1000" \
		>"$work/pulseaudio.log" 2>&1 &
	echo $! >"$work/pulseaudio.pid"
	await pactl info || return 1

	kamailio -f "$here/kamailio.cfg" -DD -E -Y "$work" -P "$work/kamailio.pid" -w "$work" -m 64 -M 8 \
		>"$work/kamailio.log" 2>&1 &
	await test -s "$work/kamailio.pid" || return 1

	for name in $phones; do
		rm -rf "${work:?}/$name" && mkdir -p "$work/$name"
		cp "$here/phones/$name.rc" "$work/$name/rc"
		answer=--auto-answer
		[ "$name" = operator ] && answer=
		HOME=$work/$name linphone-daemon --pipe "peldebex-$name" $answer --config "$work/$name/rc" \
			--log "$work/$name/log" >"$work/$name/out" 2>&1 &
		echo $! >"$work/$name.pid"
	done
	for name in $phones; do
		await eval "phone $name 'register-status ALL' | grep -q LinphoneRegistrationOk" || return 1
	done
}

stop() {
	for name in $phones kamailio pulseaudio; do
		[ -f "$work/$name.pid" ] || continue
		kill "$(cat "$work/$name.pid")" 2>/dev/null
		rm -f "$work/$name.pid"
	done
	for name in $phones; do
		await eval "! test -S /tmp/peldebex-$name || ! phone $name help >/dev/null" && rm -f "/tmp/peldebex-$name"
	done
	return 0
}

case "${1:-}" in
start) start ;;
stop) stop ;;
test)
	shift
	cd "$here/.." && dotnet build tests && start || { stop; exit 1; }
	dotnet test tests --no-build "$@"
	rc=$?
	stop
	exit $rc
	;;
*) echo "usage: $0 start | stop | test [dotnet test arguments...]" >&2; exit 2 ;;
esac
