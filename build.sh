#!/bin/bash
# Builds CyriNex, the stand-ins in stubs/ and the tests into out/, installing what a new machine lacks.
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-devel xvfb xauth mariadb-server >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth mariadb-server
fi
mkdir -p out
gcc -shared -fPIC -O2 -o out/libkernel32.so stubs/kernel32/kernel32.c -lpthread
gcc -shared -fPIC -O2 -o out/libfklftgls.so stubs/fklftgls/fklftgls.c -lpthread
dotnet build tests/CyriNex.Tests.csproj -nologo -v q
dotnet build example/Example.csproj -nologo -v q
