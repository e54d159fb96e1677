#!/usr/bin/env bash
# The test command: builds everything, sets up the stand-ins (certificates, SoftHSM2 token) in a
# temporary folder used as HOME, and runs the xunit tests in-process under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/CyteMex.Tests/CyteMex.Tests.csproj -nologo -v q
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
bash stubs/token/setup.sh "$work" >/dev/null
source "$work/env.sh"
cd tests/CyteMex.Tests/bin/Debug/net48
MONO_IOMAP=all xvfb-run -a mono CyteMex.Tests.exe
