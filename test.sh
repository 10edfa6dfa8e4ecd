#!/usr/bin/env bash
# Builds everything, then runs the tests under Wine against the stand-in server (stubs/) and exits
# with the tests' exit code. Needs the .NET 10 SDK and Wine (Debian's wine64).
set -u
cd "$(dirname "$0")"

dotnet build Causeway.slnx || exit 1

dotnet stubs/bin/Debug/net10.0/StandInServer.dll --urls http://127.0.0.1:5077 --manifest src/providers.json \
    --Logging:LogLevel:Default=Warning &
server=$!
# A fresh prefix per run keeps each run's per-user files (caches, license.json) apart.
export WINEPREFIX=$(mktemp -d) WINEDEBUG=-all
cleanup() {
    kill "$server" 2>/dev/null
    wineserver -k 2>/dev/null
    rm -rf "$WINEPREFIX"
}
trap cleanup EXIT
for _ in $(seq 60); do
    (exec 3<>/dev/tcp/127.0.0.1/5077) 2>/dev/null && break
    sleep 0.5
done

dotnet publish tests/Causeway.Tests.csproj -r win-x64 --self-contained -o out/tests || exit 1
# Under Wine the test process hangs once a (non-Task) test has failed, after printing the failure:
# the time limit turns that hang into a failed run instead of a stuck one.
timeout -k 10 300 wine out/tests/Causeway.Tests.exe || {
    rc=$?
    [ "$rc" = 124 ] && echo "Tests timed out: the [FAIL] lines above say which failed." >&2
    exit "$rc"
}
