# Stand-in for the release's portable_msvc.py, which fetches Microsoft's C++
# build components from Microsoft's server: here there is none, so
# --accept-license lays out empty include and lib folders itself.
import json
import os
import shutil
import sys

LICENSE_URL = "https://visualstudio.microsoft.com/license-terms/"

if sys.argv[1] == "--detect":
    # Visual Studio's C++ compiler
    sys.exit(0 if shutil.which("cl") else 1)
elif sys.argv[1] == "--license":
    print(LICENSE_URL)
elif sys.argv[1] == "--accept-license":
    target = sys.argv[2]
    parts = ["include", "lib"]
    for done, part in enumerate(parts, 1):
        os.makedirs(os.path.join(target, part), exist_ok=True)
        print(f"##download {part} {done} {len(parts)}")
    with open(os.path.join(target, "env.json"), "w") as f:
        json.dump({"INCLUDE": os.path.join(target, "include"), "LIB": os.path.join(target, "lib")}, f)
