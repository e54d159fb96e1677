#!/usr/bin/env bash
# The start command: builds the program, sets up the stand-ins once in ./run (kept out of git:
# test certificates in Mono's store, a SoftHSM2 token in place of the USB token), and starts it.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build CyteMex.Host/CyteMex.Host.csproj -nologo -v q
[ -f run/env.sh ] || bash stubs/token/setup.sh "$PWD/run"
source run/env.sh
export MONO_IOMAP=all
exe=CyteMex.Host/bin/Debug/net48/CyteMex.Host.exe
# Dialogs need a display; without one, a virtual one (Xvfb) that outlives a restart of the program.
if [ -z "${DISPLAY:-}" ]; then
    export DISPLAY=:${XVFB_DISPLAY:-88}
    pgrep -f "Xvfb $DISPLAY " >/dev/null || (Xvfb "$DISPLAY" -screen 0 1280x1024x24 -nolisten tcp >/dev/null 2>&1 &)
    sleep 1
fi
exec mono "$exe"
