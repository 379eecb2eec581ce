#!/usr/bin/env bash
# Builds everything, starts the stand-ins and runs the tests under Xvfb.
set -uo pipefail
cd "$(dirname "$0")"
bash build.sh && bash stubs/start.sh || exit 1
FS_OFFICIAL_HOST=127.0.0.1 LD_PRELOAD=$PWD/stubs/profile/libkernel32.so \
  xvfb-run -a dotnet test tests/FreeStyle.Tests -c Release --no-build
rc=$?
bash stubs/stop.sh
exit $rc
