#!/usr/bin/env python3
# Stands in for the outside tool _tools/media_cfg.exe that edits the client's Media.pk2 (copy it
# there under that name). Verbs, as the launcher passes them:
#   inspect ARCHIVE                  prints the connection and the entries written so far
#   patch ARCHIVE NAME HOST PORT     sets the server name and gateway address
#   import ARCHIVE ENTRY SOURCE      stores SOURCE's size and SHA-1 under ENTRY
#   cropworld ARCHIVE                marks the world map as cropped
# What is written is kept in "ARCHIVE.media_cfg.json" beside the archive, and every write bumps the
# archive's modification time as an in-place write would.
import hashlib, json, os, sys


def main(args):
    if len(args) < 2 or not os.path.isfile(args[1]):
        sys.stderr.write("kullanım: inspect|patch|import|cropworld ARŞİV ...\n")
        return 2
    verb, archive = args[0], args[1]
    side = archive + ".media_cfg.json"
    state = {"connection": None, "entries": {}, "cropworld": False}
    if os.path.exists(side):
        with open(side) as f:
            state = json.load(f)
    if verb == "inspect" and len(args) == 2:
        c = state["connection"]
        print("archive: %s (%d bytes)" % (archive, os.path.getsize(archive)))
        print("division: %s" % (c["name"] if c else "-"))
        print("gateway: %s" % ("%s:%d" % (c["host"], c["port"]) if c else "-"))
        print("worldmap cropped: %s" % ("yes" if state["cropworld"] else "no"))
        print("entries: %d" % len(state["entries"]))
        for entry in sorted(state["entries"]):
            e = state["entries"][entry]
            print("  %s %d %s" % (entry, e["size"], e["sha1"]))
        return 0
    if verb == "patch" and len(args) == 5 and args[4].isdigit():
        state["connection"] = {"name": args[2], "host": args[3], "port": int(args[4])}
    elif verb == "import" and len(args) == 4 and os.path.isfile(args[3]):
        with open(args[3], "rb") as f:
            data = f.read()
        state["entries"][args[2]] = {"size": len(data), "sha1": hashlib.sha1(data).hexdigest()}
    elif verb == "cropworld" and len(args) == 2:
        state["cropworld"] = True
    else:
        sys.stderr.write("%s için hatalı argümanlar\n" % verb)
        return 2
    with open(side, "w") as f:
        json.dump(state, f)
    os.utime(archive)
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
