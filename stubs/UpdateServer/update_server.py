#!/usr/bin/env python3
"""Stand-in for PhotoStudio's update server (a plain static web server holding manifest.json and the package zip).

It zips a folder into a package, writes manifest.json beside it with the zip's real SHA-256 (fields as
Updater/src/UpdateManifest.cs reads them), and serves the whole root folder on 127.0.0.1.
Prints the manifest's URL on its first line, then serves until stopped.
"""
import argparse
import functools
import hashlib
import http.server
import json
import os
import tempfile
import zipfile


def main():
    parser = argparse.ArgumentParser(description="Package a folder and serve it as an update on 127.0.0.1.")
    parser.add_argument("source", help="folder whose files make the package")
    parser.add_argument("--version", required=True, help="version written to the manifest")
    parser.add_argument("--launch", default="PhotoStudio.exe", help="launchExecutable written to the manifest")
    parser.add_argument("--notes", default="", help="releaseNotes written to the manifest")
    parser.add_argument("--port", type=int, default=0, help="port to listen on (0: a free one)")
    parser.add_argument("--root", help="folder served (default: a new temp folder)")
    parser.add_argument("--path", default="", help="subfolder of the root holding manifest.json and the zip")
    parser.add_argument("--relative", action="store_true", help="write packageUrl relative to the manifest's URL")
    args = parser.parse_args()

    root = args.root or tempfile.mkdtemp(prefix="update-server-")
    folder = os.path.join(root, args.path)
    os.makedirs(folder, exist_ok=True)
    package_name = f"PhotoStudio-{args.version}.zip"
    package_path = os.path.join(folder, package_name)
    with zipfile.ZipFile(package_path, "w", zipfile.ZIP_DEFLATED) as archive:
        for directory, _, files in os.walk(args.source):
            for name in files:
                path = os.path.join(directory, name)
                archive.write(path, os.path.relpath(path, args.source))
    with open(package_path, "rb") as package:
        sha256 = hashlib.sha256(package.read()).hexdigest()

    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    prefix = "/".join(part for part in args.path.strip("/").split("/") if part)
    base = f"http://127.0.0.1:{server.server_address[1]}/" + (prefix + "/" if prefix else "")
    manifest = {
        "version": args.version,
        "packageUrl": package_name if args.relative else base + package_name,
        "sha256": sha256,
        "launchExecutable": args.launch,
        "releaseNotes": args.notes,
    }
    with open(os.path.join(folder, "manifest.json"), "w", encoding="utf-8") as file:
        json.dump(manifest, file, ensure_ascii=False, indent=2)
    print(base + "manifest.json", flush=True)
    print(f"root: {root}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
