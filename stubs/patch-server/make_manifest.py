#!/usr/bin/env python3
"""Stand-in for the patch server's manifest builder.

Lists every file under DIR/files/ in DIR/manifest.json (path, size, lowercase hex MD5),
so that `python3 -m http.server 8080 --bind 127.0.0.1 --directory DIR` serves what the
launcher asks for: /manifest.json and /files/<path>.

Usage: python3 make_manifest.py DIR [VERSION] [LAUNCHER_VERSION]
"""
import hashlib
import json
import os
import sys


def main():
    if len(sys.argv) < 2:
        sys.exit("usage: make_manifest.py DIR [VERSION] [LAUNCHER_VERSION]")
    root = sys.argv[1]
    version = sys.argv[2] if len(sys.argv) > 2 else "1"
    launcher_version = sys.argv[3] if len(sys.argv) > 3 else "1.0"
    files_dir = os.path.join(root, "files")

    entries = []
    for dirpath, _, names in os.walk(files_dir):
        for name in names:
            full = os.path.join(dirpath, name)
            with open(full, "rb") as f:
                digest = hashlib.file_digest(f, "md5").hexdigest()
            entries.append({
                "path": os.path.relpath(full, files_dir).replace(os.sep, "/"),
                "size": os.path.getsize(full),
                "hash": digest,
            })
    entries.sort(key=lambda e: e["path"])

    manifest = {"version": version, "launcher_version": launcher_version, "files": entries}
    with open(os.path.join(root, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, indent=2)
    print(f"Listed {len(entries)} file(s) in {os.path.join(root, 'manifest.json')}")


if __name__ == "__main__":
    main()
