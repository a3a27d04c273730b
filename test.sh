#!/usr/bin/env bash
# Builds every part and runs every test: the net10.0 tests with dotnet test, the net48 tests
# (tray host, installer) under Mono with Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build SyreTo.sln
dotnet test tests/SyreTo.Tests --no-build

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
MONO_IOMAP=all xvfb-run -a mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/SyreTo.Tests.Mono/bin/Debug/net48/SyreTo.Tests.Mono.dll
