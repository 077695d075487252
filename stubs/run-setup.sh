#!/usr/bin/env bash
# The start here: builds the setup, puts the stand-in release archives beside
# it (none with HARMONYRECOMP_RELEASE_SERVER set: it downloads them) and runs
# it under Mono with the stand-ins first on PATH.
# run-setup.sh --game FILE --install-to DIR [the setup's other options]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
out=$stubs/../src/HarmonyRecompSetup/bin/Debug/net48
dotnet build "$stubs/../src/HarmonyRecompSetup" -nologo -v q >/dev/null
rm -f "$out"/harmonyrecomp-*.zip
[ -n "${HARMONYRECOMP_RELEASE_SERVER:-}" ] || "$stubs/release.sh" "$out"
PATH=$stubs:$PATH exec mono "$out/HarmonyRecompSetup.exe" "$@"
