#!/usr/bin/env bash
# Builds both programs, the tests and the stand-ins in stubs/.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o stubs/profile/libkernel32.so stubs/profile/kernel32.c
dotnet build FreeStyle.sln -c Release -nologo -v q
