#!/bin/bash
# Runs the built monitor as its client program would, each case in its own temporary folder.
cd "$(dirname "$0")/.." || exit 1
root=$PWD
passed=0 failed=0

# store DIR KEY INDEX NAME ...: writes a Perflib key's Counter table into Mono's registry store at DIR
store() {
	local key="$1/LocalMachine/software/microsoft/windows nt/currentversion/perflib/$2"
	mkdir -p "$key"
	shift 2
	{ printf '<values>\n<value name="Counter"\ntype="string-array">\n'; printf '<string>%s</string>\n' "$@"; printf '</value>\n</values>\n'; } > "$key/values.xml"
}

# waitfor CONDITION [TENTHS]: true once the condition holds, false after 15 seconds or the tenths given
waitfor() {
	local i
	for i in $(seq ${2:-150}); do eval "$1" && return 0; sleep 0.1; done
	return 1
}

# reads the monitor's line into $line the way the client does, holding its reading lock
sample() {
	touch rbmonitorclient-reading.lck
	waitfor '[ ! -e rbmonitorserver-writing.lck ]' 20
	line=$(cat outfile-rbmonitor.txt 2>/dev/null)
	rm -f rbmonitorclient-reading.lck
}

# begin NAME: a new folder for the case, with the shipped store
begin() {
	name=$1 line=
	cd "$(mktemp -d)" || exit 1
	registry=$root/stubs/registry
}

# monitor: starts the monitor alone in the background
monitor() {
	MONO_REGISTRY_PATH=$registry mono "$root/bin/RbMonitor64.exe" > stdout.txt 2>&1 &
	pid=$!
}

# stop: leaves the done marker; true if the monitor then ends by itself, which it is made to otherwise
stop() {
	touch rbmonitor-done.lck
	waitfor '! kill -0 $pid 2>/dev/null'
	local ended=$?
	kill $pid 2>/dev/null
	wait $pid 2>/dev/null
	return $ended
}

# result OK: counts the case, named with what it saw when it failed
result() {
	if [ "$1" = 0 ]; then
		passed=$((passed + 1)); echo "ok: $name"
	else
		failed=$((failed + 1)); echo "FAILED: $name (line: '$line'; printed: '$(cat stdout.txt 2>/dev/null)')"
	fi
	cd "$root" && rm -rf "$OLDPWD"
}

begin start
registry=$PWD/registry
store "$registry" 009 1004 "Total write bytes/sec" 1000 "ReadyBoost Cache" 1006 Other 1002 "Total read bytes/sec"
store "$registry" currentlanguage 1000 ReadyBoost-Cache 1002 "Gelesene Bytes/s" 1004 "Geschriebene Bytes/s" 1006 Anderes
monitor
waitfor 'sample; [[ $line == *" counters_initialized "* ]]'
ok=$?
stop
[ $ok = 0 ] && [ "$(cat stdout.txt)" = $'Geschriebene Bytes/s\nReadyBoost-Cache\nGelesene Bytes/s' ]
result $?

begin sampling
for i in $(seq 50); do echo "3000000 1000000"; sleep 0.2; done | MONO_REGISTRY_PATH=$registry mono "$root/bin/ReadyBoost.exe" > stdout.txt 2>&1 &
pid=$!
rates='sample; read r w s n <<< "$line"; [ "$s" = counters_initialized ] && [ "$w" -gt 0 ] && [ "$r" -gt "$w" ]'
waitfor "$rates"
ok=$? first=$n
waitfor "$rates"' && [ "$n" -gt "$first" ]'
ok=$((ok + $?))
stop
result $ok

begin handshake
touch rbmonitorclient-reading.lck
monitor
sleep 2
[ ! -e outfile-rbmonitor.txt ]
ok=$?
rm rbmonitorclient-reading.lck
waitfor '[ -e outfile-rbmonitor.txt ]'
ok=$((ok + $?))
stop
result $ok

# unavailable NAME KEY INDEX NAME ...: with the shipped store but KEY's table replaced, the line reports
# the counters as not initialized, and the monitor still stops on the done marker
unavailable() {
	begin "$1"
	registry=$PWD/registry
	cp -r "$root/stubs/registry" .
	store "$registry" "${@:2}"
	monitor
	waitfor 'sample; [[ $line =~ ^0\ 0\ counters_not_initialized\ \(-?[0-9]+\)\ [0-9]+$ ]]'
	local ok=$?
	stop
	result $((ok + $?))
}

unavailable "counters unavailable" currentlanguage 1006 Anderes
unavailable "names missing from 009" 009 1006 Other

begin stop
monitor
waitfor '[ -e outfile-rbmonitor.txt ]'
stop && [ ! -e rbmonitor-done.lck ]
result $?

echo "$passed passed, $failed failed"
[ $failed = 0 ]
