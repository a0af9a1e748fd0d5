#!/usr/bin/env python3
"""Stand-in for the game's HTTP update server, for trying and testing the launcher on this machine.

Publishes a folder of game files the way the launcher's Updater reads them (manifest.json,
objects/<first two hex>/<sha256>, changelog.txt) and serves the result on 127.0.0.1 under
/trainedge/, answering "Range: bytes=N-" with 206 as a static server does.

  update-server.py --game DIR --version 1.0.1 [--changelog FILE_OR_TEXT]
                   [--launcher EXE --launcher-version V] [--out DIR] [--port 8787] [--publish-only]

Publishing another version into the same --out folder (with --publish-only while the server
runs) is how an update is shown.
"""
import argparse, datetime, hashlib, http.server, json, os, shutil


def sha256(path):
    h = hashlib.sha256()
    with open(path, "rb") as f:
        for block in iter(lambda: f.read(1 << 20), b""):
            h.update(block)
    return h.hexdigest()


def store(out, path):
    """Copies a file into objects/ under its hash and returns (hash, size)."""
    digest = sha256(path)
    obj = os.path.join(out, "objects", digest[:2], digest)
    os.makedirs(os.path.dirname(obj), exist_ok=True)
    shutil.copyfile(path, obj)
    return digest, os.path.getsize(path)


def publish(args):
    os.makedirs(args.out, exist_ok=True)
    files = []
    for root, _, names in os.walk(args.game):
        for name in names:
            full = os.path.join(root, name)
            digest, size = store(args.out, full)
            files.append({"path": os.path.relpath(full, args.game).replace(os.sep, "/"), "size": size, "sha256": digest})
    files.sort(key=lambda f: f["path"])
    manifest = {"format": 1, "game": "TrainEdge", "version": args.version,
                "published": datetime.datetime.now(datetime.timezone.utc).isoformat(timespec="seconds"),
                "exe": "TrainEdge.exe", "totalSize": sum(f["size"] for f in files), "files": files}
    if args.launcher and args.launcher_version:
        digest, size = store(args.out, args.launcher)
        manifest["launcher"] = {"version": args.launcher_version, "sha256": digest, "size": size}
    changelog = args.changelog or "Wersja " + args.version
    if os.path.isfile(changelog):
        shutil.copyfile(changelog, os.path.join(args.out, "changelog.txt"))
    else:
        with open(os.path.join(args.out, "changelog.txt"), "w", encoding="utf-8") as f:
            f.write(changelog + "\n")
    with open(os.path.join(args.out, "manifest.json"), "w", encoding="utf-8") as f:
        json.dump(manifest, f, indent=1)
    print("published %s: %d files in %s" % (args.version, len(files), args.out), flush=True)


class Handler(http.server.SimpleHTTPRequestHandler):
    prefix = "/trainedge/"

    def translate_path(self, path):
        # The base class drops the launcher's ?t= query.
        return super().translate_path("/" + path[len(self.prefix):])

    def send_head(self):
        if not self.path.startswith(self.prefix):
            self.send_error(404)
            return None
        rng = self.headers.get("Range", "")
        path = self.translate_path(self.path)
        if not rng.startswith("bytes=") or not os.path.isfile(path):
            return super().send_head()
        start = int(rng[6:].split("-", 1)[0] or 0)
        size = os.path.getsize(path)
        if start >= size:
            self.send_error(416)
            return None
        f = open(path, "rb")
        f.seek(start)
        self.send_response(206)
        self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Range", "bytes %d-%d/%d" % (start, size - 1, size))
        self.send_header("Content-Length", str(size - start))
        self.end_headers()
        return f


def main():
    p = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    p.add_argument("--game", required=True, help="folder of game files to publish")
    p.add_argument("--version", required=True)
    p.add_argument("--changelog", help="file, or text, for changelog.txt")
    p.add_argument("--launcher", help="a newer TrainEdgeLauncher.exe to offer as self-update")
    p.add_argument("--launcher-version")
    p.add_argument("--out", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "www"))
    p.add_argument("--port", type=int, default=8787)
    p.add_argument("--publish-only", action="store_true")
    args = p.parse_args()
    publish(args)
    if args.publish_only:
        return
    handler = lambda *a, **kw: Handler(*a, directory=args.out, **kw)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), handler)
    print("serving http://127.0.0.1:%d%s" % (server.server_address[1], Handler.prefix), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
