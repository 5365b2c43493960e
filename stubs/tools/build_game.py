"""Stand-in for the game's build pipeline; it is no part of the launcher.

The real pipeline lifts and compiles the game from the user's Disc 2 ISO. This one checks that the
image can be read and is not empty, prints progress lines while child processes stand in for the
compilers, and writes small executable stand-ins for Game.exe, VoiceEditor.exe and
JukeboxEditor.exe into the launcher's folder. Each appends its name and arguments to
private/stand-in.log when it runs.
"""
import os
import subprocess
import sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PROGRAM = """#!/bin/sh
# Stand-in for %s, written by the build stand-in.
echo "%s $*" >> "$(dirname "$0")/private/stand-in.log"
"""


def main(iso):
    try:
        with open(iso, "rb") as image:
            empty = not image.read(2048)
    except OSError as error:
        print("error: cannot read " + iso + ": " + error.strerror)
        return 1
    if empty:
        print("error: " + iso + " is empty; choose the Disc 2 ISO")
        return 1
    for step in ("Reading the disc image", "Lifting the executable", "Compiling", "Linking"):
        print(step + "...")
        # The real steps run other programs, so a stopped build has children to end as well.
        subprocess.run([sys.executable, "-c", "import time; time.sleep(0.5)", iso], check=True)
    os.makedirs(os.path.join(ROOT, "private"), exist_ok=True)
    for name in ("Game.exe", "VoiceEditor.exe", "JukeboxEditor.exe"):
        path = os.path.join(ROOT, name)
        with open(path, "w") as program:
            program.write(PROGRAM % (name, name))
        os.chmod(path, 0o755)
    print("Built Game.exe")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1]))
