#!/usr/bin/env bash
# Builds the whole solution (the launcher for Windows too) and runs the tests on Linux .NET.
# Exits non-zero on any failure.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Brivirio.slnx -c Release
dotnet test tests/Brivirio.Tests/Brivirio.Tests.csproj -c Release --no-build
