# Stand-in for the release's builder, which recompiles the game: it reads the
# game package, prints the stages and progress lines that the setup shows and
# installs a placeholder harmonyrecomp.exe (no game is really built).
import argparse
import os
import sys
import time

parser = argparse.ArgumentParser()
parser.add_argument("--game", required=True)
parser.add_argument("--sdk-dir", required=True)
parser.add_argument("--install-to", required=True)
parser.add_argument("--jobs", type=int, default=1)
parser.add_argument("--dlc-dir")
parser.add_argument("--app-local-runtime", action="store_true")
args = parser.parse_args()

print("##stage extract")
try:
    size = os.path.getsize(args.game)
except OSError as e:
    print(f"Cannot read the game package: {e}")
    sys.exit(1)
if args.dlc_dir is not None and not any(files for _, _, files in os.walk(args.dlc_dir)):
    print(f"##warning The DLC folder {args.dlc_dir} holds no file: built without DLC.")

print("##stage codegen")
for n in range(1, 4):
    print(f"  [codegen] phase gen-pass-{n:02}: done")

print("##stage compile")
total = max(1, size // 4096)
for i in range(1, total + 1):
    time.sleep(0.02)  # as a compile takes its time
    print(f"[{i}/{total}] ppc_recomp.{i}.cpp ({args.jobs} jobs)")

print("##stage install")
with open(os.path.join(args.install_to, "harmonyrecomp.exe"), "w") as f:
    f.write("HarmonyRecomp placeholder: no game is really built by the stand-in builder.\n")
