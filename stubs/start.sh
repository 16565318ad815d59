#!/usr/bin/env bash
# Starts the stand-ins of stubs/ on this machine, then the program (under Xvfb when there is no
# display). The stand-ins stop when the program ends.
#   SQL Server stand-in: 127.0.0.1,1433, database GPLX_MOINHAT, login appuser / $GPLX_SQL_PASSWORD
#   solveno.vn stand-in: https://solveno.vn on 127.0.0.1:443, account $SOLVENO_ACCOUNT (user:password:name)
#   Notepad stand-in: stubs/notepad.exe, on PATH
set -u
cd "$(dirname "$0")/.."
: "${GPLX_SQL_PASSWORD:=appuser}"
: "${SOLVENO_ACCOUNT:=demo:demo:Người dùng thử}"
dotnet build CapNhatBC2.csproj -nologo -v q || exit 1
python3 stubs/sqlserver/tds_server.py --port 1433 --data stubs/sqlserver/gplx.sqlite --login "appuser:$GPLX_SQL_PASSWORD" &
pids=$!
bash stubs/solveno/start.sh --account "$SOLVENO_ACCOUNT" &
pids="$pids $!"
export PATH="$PWD/stubs:$PATH"
trap 'kill $pids 2>/dev/null' EXIT
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then mono bin/Debug/net48/CapNhatBC2.exe; else xvfb-run -a mono bin/Debug/net48/CapNhatBC2.exe; fi
