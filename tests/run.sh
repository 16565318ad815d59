#!/usr/bin/env bash
# Builds the program and its tests, starts the SQL Server stand-in of stubs/ (127.0.0.1,1433, a new
# data file), then runs the tests under Mono and Xvfb with a fresh home folder
# (settings, encrypted store and Mono's key files start empty). Ends with 'N passed, N failed'.
set -u
cd "$(dirname "$0")/.."
packages=${NUGET_PACKAGES:-$HOME/.nuget/packages}
dotnet build tests/CapNhatBC2.Tests -nologo -v q || exit 1
home=$(mktemp -d)
out=$(mktemp)
python3 stubs/sqlserver/tds_server.py --port 1433 --data "$home/gplx.sqlite" --login 'appuser:Gplx#2026' >"$home/sqlserver.log" 2>&1 &
pids=$!
trap 'kill $pids 2>/dev/null' EXIT
wait_port() { for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "no server on port $1"; return 1; }
wait_port 1433 || exit 1
# The solveno.vn stand-in is started and stopped by the tests themselves; stubs/ holds Notepad's.
HOME=$home MONO_IOMAP=all PATH="$PWD/stubs:$PATH" NOTEPAD_OUT="$home/notepad.txt" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/CapNhatBC2.Tests/bin/Debug/net48/CapNhatBC2.Tests.dll -parallel none -noappdomain "$@" 2>&1 | tee "$out"
line=$(grep -E 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' "$out" | tail -1)
[ -n "$line" ] || { echo "0 passed, 1 failed"; exit 1; }
read -r total errors failed skipped < <(echo "$line" | sed -E 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/')
echo "$((total - failed - skipped)) passed, $((failed + errors)) failed"
[ "$failed" -eq 0 ] && [ "$errors" -eq 0 ] && [ "$total" -gt 0 ]
