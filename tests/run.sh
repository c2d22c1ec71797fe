#!/bin/sh
# Tests Lock's three jobs on the stand-in device; run under Xvfb, as the README says.
cd "$(dirname "$0")/.." && stubs/device >/dev/null && cd "/Program Files/Alvonix" || exit 1
export MONO_IOMAP=all
passed=0 failed=0 locks=
check() { if eval "$2"; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL: $1"; fi; }
# polls for up to ten seconds, as Lock and Mono take their time
soon() { i=0; until eval "$1"; do [ $i -ge 100 ] && return 1; i=$((i+1)); sleep 0.1; done; }
start() { mono Lock.exe & lock=$!; locks="$locks $lock"; }
# the writer waits until Lock has opened the queue
power() { timeout 5 sh -c "printf '\\1\\0\\0\\0\\$1\\0\\0\\0\\0\\0\\0\\0' > AlvonixPipe"; }
runs() { [ "$(cat alvonix.log 2>/dev/null | wc -l)" = "$1" ]; }
locked() { [ "$(cat lock.pid 2>/dev/null)" = "$1" ]; }
okbox() { xwininfo -root -tree | grep -q '"OK"'; }
trap 'kill $locks $(cat alvonix.log 2>/dev/null) 2>/dev/null' EXIT
rm -f lock.pid alvonix.log AlvonixPipe && mkfifo AlvonixPipe

start; first=$lock
check "first Lock writes its PID" 'soon "locked $first"'
timeout 10 mono Lock.exe; rc=$?
check "second Lock exits quietly" '[ $rc = 0 ] && locked $first && kill -0 $first'

power 0; sleep 1
check "Flags 0 start nothing" 'runs 0'
power 1
check "power-on starts Alvonix" 'soon "runs 1"'
power 1; sleep 1
check "no second Alvonix while one runs" 'runs 1 && kill -0 $(cat alvonix.log)'
kill $(cat alvonix.log); power 1
check "power-on starts an ended Alvonix again" 'soon "runs 2"'

kill $first $(tail -1 alvonix.log); wait $first 2>/dev/null; start
check "a stale lock.pid is taken over" 'soon "locked $lock"'
kill $lock; wait $lock 2>/dev/null; sleep infinity & other=$!; locks="$locks $other"; echo $other > lock.pid; start
check "a lock.pid naming another program is taken over" 'soon "locked $lock"'
# as after a reboot that gives Lock the PID it had
kill $lock; wait $lock 2>/dev/null; sh -c 'echo $$ > lock.pid; exec mono Lock.exe' & lock=$!; locks="$locks $lock"; sleep 2
check "a lock.pid naming Lock's own PID is taken over" 'kill -0 $lock'

mv Alvonix.exe Alvonix.gone; power 1
check "an unhandled exception shows the message box" 'soon okbox'
kill $lock; mv Alvonix.gone Alvonix.exe

echo "$passed passed, $failed failed"
[ $failed = 0 ]
