"""Stand-in for the soundtrack importer; it is no part of the launcher.

It names a disc by the title in its first MiB: doa3, doa4, doaxbv or unknown. With --detect it
prints only that name. Otherwise a known disc gets jukebox/<name>/tracks.txt, the tracks the
importer would rip, and names.txt, their titles; an unknown one is an error.
"""
import os
import sys

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
TITLES = (("doa3", b"dead or alive 3"), ("doa4", b"dead or alive 4"), ("doaxbv", b"xtreme beach volleyball"))


def detect(iso):
    with open(iso, "rb") as image:
        head = image.read(1 << 20).lower()
    return next((game for game, title in TITLES if title in head), "unknown")


def main(args):
    try:
        game = detect(args[-1])
    except OSError as error:
        print("error: cannot read " + args[-1] + ": " + error.strerror)
        return 1
    if args[0] == "--detect":
        print(game)
        return 0
    if game == "unknown":
        print("error: not a Dead or Alive 3, 4 or Xtreme Beach Volleyball disc")
        return 1
    folder = os.path.join(ROOT, "jukebox", game)
    os.makedirs(folder, exist_ok=True)
    tracks = ["%s-%02d.wav" % (game, n) for n in range(1, 4)]
    print("Ripping " + str(len(tracks)) + " tracks from " + game)
    with open(os.path.join(folder, "tracks.txt"), "w") as listing:
        listing.write("\n".join(tracks) + "\n")
    with open(os.path.join(folder, "names.txt"), "w") as names:
        names.write("\n".join("Track " + str(n) for n in range(1, len(tracks) + 1)) + "\n")
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
