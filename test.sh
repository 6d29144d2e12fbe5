#!/bin/bash
# Builds everything and runs all tests under Xvfb against the local MariaDB.
set -e
cd "$(dirname "$0")"
bash build.sh
bash scripts/db.sh
export MONO_IOMAP=all
xvfb-run -a mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe out/CyriNex.Tests.dll -parallel none -noshadow
