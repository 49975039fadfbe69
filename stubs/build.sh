#!/usr/bin/env bash
# Builds the agent (src/), the Windows-call stand-in (stubs/lib) and, given "tests", the tests.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$root/stubs/lib"
gcc -shared -fPIC -O2 -o "$root/stubs/lib/libUser32.so" "$root/stubs/user32.c"
ln -sf libUser32.so "$root/stubs/lib/libuser32.so"
ln -sf libUser32.so "$root/stubs/lib/libkernel32.so"
dotnet build -c Release -v q -nologo "$root/src/FTSUploadAgent.csproj"
dotnet build -c Release -v q -nologo "$root/stubs/ClientApp/ClientApp.csproj"
if [ "${1:-}" = tests ]; then dotnet build -c Release -v q -nologo "$root/tests/FTSUploadAgent.Tests.csproj"; fi
