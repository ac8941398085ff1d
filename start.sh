#!/usr/bin/env bash
# Starts the stand-in servers (stubs/servers) and then the program, on $DISPLAY or under Xvfb.
# Arguments go to the program (e.g. /debug). Build first: see README.md.
[ -n "$DISPLAY" ] || exec xvfb-run -a -s "-screen 0 1280x1024x24" "$0" "$@"
cd "$(dirname "$0")/bin" || exit 1
mono StandInServers.exe > servers.log 2>&1 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
# The servers point the program's settings at themselves before they say so.
for i in $(seq 100); do grep -q '^ready' servers.log && break; sleep 0.1; done
export http_proxy=http://127.0.0.1:18080
# "Change profile" restarts the program (Application.Restart) in a new process that keeps this
# mark in its environment: the servers stay until no program with it is left.
mark=ECOMMUNICATOR_START=$$
env $mark mono ECommunicator.exe "$@"
while grep -qxz $mark /proc/[0-9]*/environ 2>/dev/null; do sleep 1; done
