#!/usr/bin/env bash
# Starts the stand-in servers (stubs/servers) and then the program, on $DISPLAY or under Xvfb.
# Arguments go to the program (e.g. /debug). Build first: see README.md.
cd "$(dirname "$0")/bin" || exit 1
mono StandInServers.exe > servers.log 2>&1 &
servers=$!
trap 'kill $servers 2>/dev/null' EXIT
# The servers point the program's settings at themselves before they say so.
for i in $(seq 100); do grep -q '^ready' servers.log && break; sleep 0.1; done
export http_proxy=http://127.0.0.1:18080
if [ -n "$DISPLAY" ]; then
	mono ECommunicator.exe "$@"
else
	xvfb-run -a -s "-screen 0 1280x1024x24" mono ECommunicator.exe "$@"
fi
