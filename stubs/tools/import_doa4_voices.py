"""Stand-in for the DOA4 voice importer; it is no part of the launcher.

A Dead or Alive 4 disc gets voices/doa4/voices.txt, the clips the importer would extract; any other
disc is an error.
"""
import os
import sys

from import_soundtrack import ROOT, detect


def main(iso):
    try:
        game = detect(iso)
    except OSError as error:
        print("error: cannot read " + iso + ": " + error.strerror)
        return 1
    if game != "doa4":
        print("error: no DOA4 voices on this disc (" + game + ")")
        return 1
    folder = os.path.join(ROOT, "voices", "doa4")
    os.makedirs(folder, exist_ok=True)
    print("Extracting hit and KO voices")
    with open(os.path.join(folder, "voices.txt"), "w") as listing:
        listing.write("hit-01.wav\nhit-02.wav\nko-01.wav\n")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1]))
