#!/usr/bin/env bash
# The one command: builds everything and runs the tests (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/UnityEngine/UnityEngine.csproj -c Release -nologo -v q
dotnet build 001_Jalsafen/Jalsafen.csproj -c Release -nologo -v q -clp:ErrorsOnly
dotnet build examples/JalsafenHost/JalsafenHost.csproj -c Release -nologo -v q -clp:ErrorsOnly
bash tests/Launcher.Tests/run.sh
dotnet test tests/Jalsafen.Tests/Jalsafen.Tests.csproj -c Release -nologo
