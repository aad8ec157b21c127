#!/usr/bin/env bash
# The one command: builds everything and runs the tests (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build stubs/UnityEngine/UnityEngine.csproj -c Release -nologo -v q
bash tests/Launcher.Tests/run.sh
# The game does not compile yet (a later issue makes it a gate): print its error count, without failing on it.
skips=$(grep -o 'Compile Remove="src/[^"]*"' 001_Jalsafen/Jalsafen.csproj | sed 's/Compile Remove="\(.*\)"/--skip \1/' || true)
echo "game (001_Jalsafen/src): $(../shared/tools/alldiag/alldiag $skips stubs/UnityEngine 001_Jalsafen/src 2>/dev/null | tail -n 1 || true)"
