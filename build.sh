#!/usr/bin/env bash
# Builds every part and runs every test: bash build.sh
set -euo pipefail
cd "$(dirname "$0")"
# Native stand-ins (stubs/) for the Windows libraries, loaded by tests and local runs only.
make -s -C stubs
dotnet build Torvero.sln -c Release -nologo -v q
dotnet test tests/Torvero.Tests -c Release --no-build -nologo -v q
# The setup's tests (net48) run under Mono.
bash tests/Setup.Tests/run.sh
