#!/usr/bin/env bash
# Builds the whole solution and runs all tests: core and server tests with dotnet test,
# the manager's (net48) tests under mono with the xunit console runner.
set -e
cd "$(dirname "$0")/.."
dotnet build Milezo.sln
dotnet test tests/Milezo.Tests/Milezo.Tests.csproj --no-build
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/Milezo.Server.Manager.Tests/bin/Debug/net48/Milezo.Server.Manager.Tests.dll
