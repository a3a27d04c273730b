#!/usr/bin/env bash
# Builds every part and runs every test: the net10.0 tests with dotnet test, the net48 tests
# (tray host, installer) under Mono with Xvfb.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build SyreTo.sln
dotnet test tests/SyreTo.Tests --no-build

# One process per part: Mono's Windows Forms keeps process-wide state (the first UI thread's
# synchronization context) that the installer's wizard runs would leave to the tray host's tests.
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
for part in Installer TrayHost; do
  MONO_IOMAP=all xvfb-run -a mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/SyreTo.Tests.Mono/bin/Debug/net48/SyreTo.Tests.Mono.dll -namespace "SyreTo.Tests.Mono.$part"
done
