#!/usr/bin/env bash
# Installs what a new Debian machine lacks, builds, starts the program (start.sh) and runs the tests against it.
set -e
cd "$(dirname "$0")"
dpkg -s mono-complete mono-fastcgi-server4 nginx-light locales > /dev/null 2>&1 || {
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends mono-complete mono-fastcgi-server4 nginx-light locales
}
locale -a | grep -qx zh_TW.big5 || localedef -i zh_TW -f BIG5 zh_TW.BIG5
dotnet build -v q -nologo tests
mkdir -p .run
./start.sh > .run/start.log 2>&1 &
trap 'kill $! 2>/dev/null' EXIT
for port in 1433 9000 8080; do
    for i in $(seq 120); do (: > /dev/tcp/127.0.0.1/$port) 2> /dev/null && break; sleep 1; done
done
LANG=zh_TW.BIG5 DOTNET_CLI_UI_LANGUAGE=en dotnet test --no-build tests
