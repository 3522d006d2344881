#!/usr/bin/env python3
"""Stand-in for Lyra's update source, a server this machine lacks (see README, "Update source stand-in").

Serves on 127.0.0.1:<port> what Lyra's UpdateClient asks for, computed from the files in <folder>:
  GET /api/info         UpdateInfo JSON: name, version, file, bytes, sha256, notes. The program is the file
                        whose embedded version resource names it (OriginalFilename "<its name>.dll", as in a
                        published Lyra or Lyra.exe); name and version are that resource's ProductName and
                        ProductVersion. notes.<language>.txt give the notes by language.
  GET /download/<file>  that file.
Usage: python3 server.py <folder> <port>
"""
import hashlib, json, os, re, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

folder, port = sys.argv[1], int(sys.argv[2])


def values(data, key):
    """(offset, value) of each version-resource string entry `key` (UTF-16, optionally padded)."""
    pattern = re.escape((key + "\0").encode("utf-16-le")) + rb"(?:\x00\x00)?((?:[^\x00]\x00)+)"
    return [(m.start(), m.group(1).decode("utf-16-le")) for m in re.finditer(pattern, data)]


def after(data, key, start):
    return next((v for at, v in values(data, key) if start < at < start + 2048), "")


def info():
    for name in sorted(os.listdir(folder)):
        path = os.path.join(folder, name)
        if not os.path.isfile(path) or name.startswith("notes."):
            continue
        data = open(path, "rb").read()
        stem = os.path.splitext(name)[0].lower()
        for at, original in values(data, "OriginalFilename"):
            if original.lower() == stem + ".dll":
                notes = {n[6:-4]: open(os.path.join(folder, n), encoding="utf-8").read().strip()
                         for n in os.listdir(folder) if re.fullmatch(r"notes\.\w+\.txt", n)}
                return {"name": after(data, "ProductName", at) or stem, "file": name, "bytes": len(data),
                        "version": after(data, "ProductVersion", at).split("+")[0],
                        "sha256": hashlib.sha256(data).hexdigest(), "notes": notes}
    return None


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body, kind = None, "application/octet-stream"
        if self.path.rstrip("/").endswith("/api/info"):
            found = info()
            body, kind = (json.dumps(found).encode(), "application/json") if found else (None, kind)
        elif "/download/" in self.path:
            path = os.path.join(folder, os.path.basename(self.path.split("/download/", 1)[1]))
            body = open(path, "rb").read() if os.path.isfile(path) else None
        self.send_response(200 if body is not None else 404)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body or b"")))
        self.end_headers()
        self.wfile.write(body or b"")


print(f"Update source for {folder} on http://127.0.0.1:{port}/", flush=True)
ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
