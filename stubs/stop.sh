#!/usr/bin/env bash
# Stops the stand-in servers that start.sh started.
pid=$(dirname "$0")/out/servers.pid
[ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"
