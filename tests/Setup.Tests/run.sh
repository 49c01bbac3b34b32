#!/usr/bin/env bash
# Builds the setup's tests (net48) and runs them under Mono with xunit's console runner: bash tests/Setup.Tests/run.sh
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Setup.Tests.csproj -c Release -nologo -v q
target=$(dotnet msbuild Setup.Tests.csproj -nologo -p:Configuration=Release -getProperty:TargetPath)
packages=$(dotnet msbuild Setup.Tests.csproj -nologo -p:Configuration=Release -getProperty:NuGetPackageRoot)
mono "${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$target" -noappdomain
