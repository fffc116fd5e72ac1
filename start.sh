#!/bin/sh
# Starts GPS_SubService in the SmartSystems host stand-in, with Debian's pyftpdlib serving stubs/ftp on
# 127.0.0.1:2121 and the SQL Server stand-in on 127.0.0.1,14330, on the settings in
# src/csharp/GPS_SubService/registry. Type XML messages, one a line; end the input (Ctrl-D) to stop.
set -e
cd "$(dirname "$0")"
dotnet build -v q stubs/SqlServer >&2
dotnet build -v q src/csharp/GPS_SubService >&2
mkdir -p run/Logs run/SSConfigDir
printf '%s %s\n' CN70-0001 "$(date -d '-30 days' +%F)" CN70-0002 "$(date +%F)" \
    CK71-0003 "$(date -d '-10 days' +%F)" CK71-0004 "$(date -d '-2 days' +%F)" > run/devices.txt
/usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -d stubs/ftp > run/ftp.log 2>&1 &
ftp=$!
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 run/devices.txt &
sql=$!
trap 'kill $ftp $sql' EXIT
MONO_REGISTRY_PATH=$PWD/src/csharp/GPS_SubService/registry MONO_IOMAP=all NTLM_USER_FILE=$PWD/stubs/SqlServer/ntlm_user \
    mono src/csharp/GPS_SubService/bin/Debug/net48/SmartSystems.exe
