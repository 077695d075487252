#!/usr/bin/env bash
# Makes the stand-in release archives: release.sh DIR [TAG] writes
# DIR/harmonyrecomp-package.zip (its release.txt holding TAG, default dev)
# and DIR/harmonyrecomp-toolchain.zip from the stand-ins in stubs/release.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1"
out=$(cd "$1" && pwd)
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
dotnet build "$stubs/python" -nologo -v q -o "$work/python-build" >/dev/null
cp -r "$stubs/release/package" "$work/package"
mkdir "$work/package/python"
cp "$work/python-build/python.exe" "$work/package/python/"
echo "${2:-dev}" > "$work/package/release.txt"
rm -f "$out/harmonyrecomp-package.zip" "$out/harmonyrecomp-toolchain.zip"
(cd "$work/package" && python3 -m zipfile -c "$out/harmonyrecomp-package.zip" python src sdk release.txt)
(cd "$stubs/release/toolchain" && python3 -m zipfile -c "$out/harmonyrecomp-toolchain.zip" .)
