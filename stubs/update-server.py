#!/usr/bin/env python3
"""Stand-in for the launcher's update server, which is not part of this project.

Packs GAME_DIR into a fresh temporary web root: each top-level entry into a zip chunk of its own
under files/, or with --package all of it into one zip there. Writes version.json with the keys
that the launcher's VersionManifest reads, and serves the root on 127.0.0.1:PORT.

Usage: python3 stubs/update-server.py GAME_DIR VERSION [--package] [--port PORT]
"""
import argparse
import functools
import hashlib
import http.server
import json
import os
import shutil
import tempfile
import zipfile


def pack(game_dir, entries, zip_path):
    """Zips the entries with paths relative to game_dir and describes the zip as the manifest does."""
    with zipfile.ZipFile(zip_path, "w", zipfile.ZIP_DEFLATED) as archive:
        for entry in entries:
            top = os.path.join(game_dir, entry)
            paths = [top] if os.path.isfile(top) else [
                os.path.join(folder, name) for folder, _, names in os.walk(top) for name in names]
            for path in sorted(paths):
                archive.write(path, os.path.relpath(path, game_dir))
    with open(zip_path, "rb") as stream:
        digest = hashlib.sha256(stream.read()).hexdigest()
    return {"name": os.path.basename(zip_path), "size": os.path.getsize(zip_path), "hash": digest}


def main():
    parser = argparse.ArgumentParser(description="Stand-in update server for the launcher.")
    parser.add_argument("game_dir")
    parser.add_argument("version")
    parser.add_argument("--package", action="store_true", help="one zip instead of chunks")
    parser.add_argument("--port", type=int, default=8080)
    args = parser.parse_args()

    root = tempfile.mkdtemp(prefix="lantarex-server-")
    files = os.path.join(root, "files")
    os.makedirs(files)
    entries = sorted(os.listdir(args.game_dir))
    manifest = {"version": args.version}
    if args.package:
        manifest["package"] = pack(args.game_dir, entries, os.path.join(files, f"game-{args.version}.zip"))
        manifest["totalSize"] = manifest["package"]["size"]
    else:
        manifest["chunks"] = [pack(args.game_dir, [entry], os.path.join(files, f"chunk-{index:03}.zip"))
                              for index, entry in enumerate(entries, 1)]
        manifest["totalSize"] = sum(chunk["size"] for chunk in manifest["chunks"])
    with open(os.path.join(root, "version.json"), "w", encoding="utf-8") as stream:
        json.dump(manifest, stream, indent=2)

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print(f"LANTAREX_BASE_URL=http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()
        shutil.rmtree(root, ignore_errors=True)


if __name__ == "__main__":
    main()
