#!/usr/bin/env bash
# Builds the three parts and the stand-ins in stubs/, then runs every test: the CodexTab tests
# under Mono with xunit's console runner, the CodexLed tests with dotnet test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build tests/CodexTab.Tests/CodexTab.Tests.csproj
mono tests/CodexTab.Tests/bin/Debug/xunit.console.exe tests/CodexTab.Tests/bin/Debug/CodexTab.Tests.dll -noshadow
dotnet test tests/CodexLed.Tests/CodexLed.Tests.csproj
