#!/usr/bin/env python3
# Stand-in for the plugin builds that totalcmd.net, www.ghisler.com and
# github.com offer for download: writes plugins/<name>-<version>/ for every
# plugin in catalogue.json, holding pluginst.inf and tiny fake plugin files.
# The output is committed; run this again only after changing the catalogue.
#
# A fake plugin file is just enough of a PE image for a bitness check: "MZ",
# e_lfanew = 64 at offset 60, "PE\0\0" at 64, then the machine field
# (0x014C for NAME.wlx and the like, 0x8664 for NAME.wlx64), then filler that
# carries the name and version so that every build differs. Not executable.
import hashlib
import json
import os
import struct
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
SIZE = 1024


def fake_pe(file_name, version):
    machine = 0x8664 if file_name.lower().endswith("64") else 0x014C
    head = bytearray(b"MZ" + b"\0" * 58 + struct.pack("<i", 64))
    head += b"PE\0\0" + struct.pack("<H", machine) + b"\0" * 18
    head += ("Stand-in plugin file %s, version %s. Not executable.\n"
             % (file_name, version)).encode("ascii")
    seed = ("%s %s" % (file_name, version)).encode("ascii")
    i = 0
    while len(head) < SIZE:
        head += hashlib.sha256(seed + struct.pack("<I", i)).digest()
        i += 1
    return bytes(head[:SIZE])


def pluginst(p):
    lines = ["[plugininstall]",
             "description=" + p["description"],
             "type=" + p["type"],
             "file=%s.%s" % (p["name"], p["type"]),
             "defaultdir=" + p["name"],
             "version=" + p["version"]]
    return ("\r\n".join(lines) + "\r\n").encode("ascii")


def write(path, data):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)
    print(os.path.relpath(path, HERE))


def main():
    with open(os.path.join(HERE, "catalogue.json"), encoding="utf-8") as f:
        cat = json.load(f)
    for p in cat["plugins"]:
        folder = os.path.join(HERE, "plugins", "%s-%s" % (p["name"], p["version"]))
        write(os.path.join(folder, "pluginst.inf"), pluginst(p))
        for name in p["files"]:
            write(os.path.join(folder, name), fake_pe(name, p["version"]))
        for extra in (p.get("github") or {}).get("extra_assets", []):
            src = os.path.join(HERE, "plugins", extra["folder"])
            write(os.path.join(src, "README.txt"),
                  ("%s %s - sources (stand-in)\r\n\r\nBuild with any C compiler; "
                   "this archive only stands in for a source release.\r\n"
                   % (p["name"], p["version"])).encode("ascii"))
            write(os.path.join(src, p["name"] + ".c"),
                  ("/* %s %s: stand-in source file. */\n"
                   "int ListGetDetectString(char *s, int n) { return 0; }\n"
                   % (p["name"], p["version"])).encode("ascii"))
    return 0


if __name__ == "__main__":
    sys.exit(main())
