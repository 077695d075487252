#!/usr/bin/env bash
# The start here: builds the setup, puts the stand-in release archives beside
# it and runs it under Mono with the stand-ins first on PATH.
# run-setup.sh --game FILE --install-to DIR [the setup's other options]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
setup=$stubs/../src/backuparchivedfiles/HarmonyRecompSetup
dotnet build "$setup" -nologo -v q >/dev/null
"$stubs/release.sh" "$setup/bin/Debug/net48"
PATH=$stubs:$PATH exec mono "$setup/bin/Debug/net48/HarmonyRecompSetup.exe" "$@"
