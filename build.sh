#!/bin/bash
# Builds CyriNex, the stand-ins in stubs/ and the tests into out/, installing what a new machine lacks.
set -e
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v mysqld >/dev/null || ! command -v xauth >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth mariadb-server
fi
mkdir -p out
gcc -shared -fPIC -O2 -o out/libkernel32.so stubs/kernel32/kernel32.c -lpthread
gcc -shared -fPIC -O2 -o out/libfklftgls.so stubs/fklftgls/fklftgls.c -lpthread
dotnet build tests/CyriNex.Tests.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
