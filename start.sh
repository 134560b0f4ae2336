#!/usr/bin/env bash
# Builds and starts the program on 127.0.0.1: the SQL Server stand-in (port 1433, database .run/TrlData.db),
# fastcgi-mono-server4 on the web root under the zh_TW.BIG5 locale (port 9000), and nginx (port 8080).
# Open http://127.0.0.1:8080/Default.aspx?MenuID=TRL01 ; Ctrl-C stops all three.
set -e
cd "$(dirname "$0")"
web=src/TrlDataCollection
dotnet build -v q -nologo $web
dotnet build -v q -nologo stubs/SqlServer
mkdir -p .run/tmp /srv/TrlData/Read /srv/TrlData/Write
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 1433 .run/TrlData.db src/TrlDataCollection.DAT/Z_TrlTables.sql stubs/SysMenu.sql &
LANG=zh_TW.BIG5 fastcgi-mono-server4 /socket=tcp:127.0.0.1:9000 /applications=/:$PWD/$web &
nginx -p .run/ -c ../nginx.conf -e stderr -g 'daemon off;' &
wait -n
