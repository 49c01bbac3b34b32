#!/usr/bin/env bash
# Builds every part and runs every test: bash build.sh
set -euo pipefail
cd "$(dirname "$0")"
# Native stand-ins (stubs/) for the Windows libraries, loaded by tests and local runs only.
if [ -f stubs/Makefile ]; then make -s -C stubs; fi
dotnet build Torvero.sln -c Release -nologo -v q
dotnet test tests/Torvero.Tests -c Release --no-build -nologo -v q
# The setup's tests (net48) run under Mono.
if [ -f tests/Setup.Tests/Setup.Tests.csproj ]; then bash tests/Setup.Tests/run.sh; fi
