#!/bin/bash
# Starts the project's servers and stand-ins in the background on this machine.
# Logs and pids go to .run/; stop them with: kill $(cat .run/*.pid)
set -e
cd "$(dirname "$0")"
mkdir -p .run
dotnet build Backend.slnx -v q -nologo

# wait_for URL: waits until the URL answers
wait_for() {
    for i in $(seq 1 60); do
        curl -s -o /dev/null "$1" && return 0
        sleep 1
    done
    echo "not started: $1" >&2
    return 1
}

# Stand-in of the configuration host (stubs/config-host), reached by K2_ServerAPI through http_proxy
mkdir -p .run/config-host-temp
nginx -p "$PWD/" -c "$PWD/stubs/config-host/nginx.conf" &
echo $! > .run/config-host.nginx.pid
wait_for http://127.0.0.1:8081/

# K2_ServerAPI
http_proxy=http://127.0.0.1:8081 dotnet run --project 002_K2ServerAPI --no-build -- --urls http://127.0.0.1:5080 > .run/K2_ServerAPI.log 2>&1 &
echo $! > .run/K2_ServerAPI.pid
wait_for http://127.0.0.1:5080/swagger/index.html
echo "K2_ServerAPI on http://127.0.0.1:5080"
