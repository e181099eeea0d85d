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
        curl -sf -o /dev/null "$1" && return 0
        sleep 1
    done
    echo "not started: $1" >&2
    return 1
}

# SQL Server stand-in (stubs/SqlServer), one SQLite file per database in .run/sqldata
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 14330 --data .run/sqldata --schema K2=002_K2ServerAPI/sql/K2.sql --schema UPCompany1=004_UPOnLine/sql/UPCompany.sql \
    --schema UPCompany2=004_UPOnLine/sql/UPCompany.sql --schema UPM4GO=004_UPOnLine/sql/UPCompany.sql --schema UPNoService=004_UPOnLine/sql/UPCompany.sql > .run/SqlServer.log 2>&1 &
echo $! > .run/SqlServer.pid

# SMTP sink (Debian's python3-aiosmtpd): every mail is written to .run/smtp.log
/usr/bin/python3 -u -m aiosmtpd -n -l 127.0.0.1:8025 > .run/smtp.log 2>&1 &
echo $! > .run/smtp.pid

# ERP application server stand-in (stubs/ERPServer)
dotnet stubs/ERPServer/bin/Debug/net10.0/ERPServer.dll --urls http://127.0.0.1:5090 > .run/ERPServer.log 2>&1 &
echo $! > .run/ERPServer.pid

# Stand-in of the configuration host (stubs/config-host), reached by K2_ServerAPI through http_proxy
mkdir -p .run/config-host-temp
nginx -p "$PWD/" -c "$PWD/stubs/config-host/nginx.conf" &
echo $! > .run/config-host.nginx.pid
wait_for http://127.0.0.1:8081/remote.xml

# Stand-in of the vendor's site (stubs/vendor-site), reached by K2_ServerAPI through https_proxy; its certificate for
# www.vendor.example is made here and trusted by K2_ServerAPI through SSL_CERT_FILE
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=www.vendor.example \
    -addext subjectAltName=DNS:www.vendor.example -keyout .run/vendor-site.key -out .run/vendor-site.crt 2> /dev/null
/usr/bin/python3 -u stubs/vendor-site/vendor_site.py 8443 .run/vendor-site.crt .run/vendor-site.key > .run/vendor-site.log 2>&1 &
echo $! > .run/vendor-site.pid

# K2_ServerAPI
http_proxy=http://127.0.0.1:8081 https_proxy=http://127.0.0.1:8443 SSL_CERT_FILE="$PWD/.run/vendor-site.crt" dotnet 002_K2ServerAPI/bin/Debug/net10.0/K2_ServerAPI.dll --urls http://127.0.0.1:5080 > .run/K2_ServerAPI.log 2>&1 &
echo $! > .run/K2_ServerAPI.pid
wait_for http://127.0.0.1:5080/swagger/index.html
echo "K2_ServerAPI on http://127.0.0.1:5080"

# K2_Server: fastcgi-mono-server4 on 127.0.0.1:9000 behind nginx on 127.0.0.1:8080
fastcgi-mono-server4 /applications=/:"$PWD/003_K2Server/" /socket=tcp:127.0.0.1:9000 > .run/K2_Server-mono.log 2>&1 &
echo $! > .run/K2_Server-mono.pid
nginx -p "$PWD/" -c "$PWD/hosting/nginx.conf" > .run/K2_Server-nginx.log 2>&1 &
echo $! > .run/K2_Server-nginx.pid
wait_for "http://127.0.0.1:8080/RemoteConfig.asmx?wsdl"
echo "K2_Server on http://127.0.0.1:8080 (RemoteConfig.asmx, LocalConfig.asmx)"

# Mono's event log, where the request service writes, is one file per entry in .run/eventlog; the request service is
# started below and by UP_OnLine's Services.asmx, whose host passes this on
export MONO_EVENTLOG_TYPE=local:"$PWD/.run/eventlog"

# UP_OnLine: fastcgi-mono-server4 on 127.0.0.1:9001 behind nginx on 127.0.0.1:8082 ("/sync": the same build with
# synchronous data queries and a company whose database does not open, for the tests)
fastcgi-mono-server4 /applications=/:"$PWD/004_UPOnLine/",/sync:"$PWD/hosting/uponline-sync/" /socket=tcp:127.0.0.1:9001 > .run/UP_OnLine-mono.log 2>&1 &
echo $! > .run/UP_OnLine-mono.pid
nginx -p "$PWD/" -c "$PWD/hosting/uponline-nginx.conf" > .run/UP_OnLine-nginx.log 2>&1 &
echo $! > .run/UP_OnLine-nginx.pid
wait_for "http://127.0.0.1:8082/Data.asmx?wsdl"
echo "UP_OnLine on http://127.0.0.1:8082 (Data.asmx, Services.asmx)"

# The request service (005) under Debian's mono-service, as the ServiceController stand-in starts it
# (stubs/ServiceController/services.xml): lock file .run/UPRequestHandlerWeb.pid; stop, pause and continue with
# SIGTERM, SIGUSR1 and SIGUSR2 to its pid. mono-service refuses to start while a stale lock file is there.
running() { kill -0 "$(cat .run/UPRequestHandlerWeb.pid 2> /dev/null)" 2> /dev/null; }
running || rm -f .run/UPRequestHandlerWeb.pid .run/UPRequestHandlerWeb.pid.paused
mono-service -l:"$PWD/.run/UPRequestHandlerWeb.pid" -d:"$PWD/005_UPRequestServiceAPIweb/bin" -n:UPRequestHandlerWeb "$PWD/005_UPRequestServiceAPIweb/bin/UPRequestServiceAPIweb.exe"
for i in $(seq 1 30); do running && break; sleep 1; done
running || { echo "not started: UPRequestHandlerWeb" >&2; exit 1; }
echo "UPRequestHandlerWeb running (pid $(cat .run/UPRequestHandlerWeb.pid), event log in .run/eventlog)"
