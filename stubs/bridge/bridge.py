#!/usr/bin/env python3
"""Stand-in for the Sanctuary's bridge (a server this machine lacks), for Lyra.Desktop: on 127.0.0.1 it answers
POST /api/public/dell-sync when the Bearer credential is the one given: ping; pull_all in pages of --page from
the memories file (JSON lines, read anew each request); push_sensors with the number of well-formed readings it
accepted. It also serves GET /downloads/<file> from --downloads (the release feed, see stubs/release).
usage: python3 stubs/bridge/bridge.py --secret TOKEN --memories FILE [--port 8790] [--page 2] [--downloads DIR]
"""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ap = argparse.ArgumentParser()
ap.add_argument("--secret", required=True)
ap.add_argument("--memories", required=True)
ap.add_argument("--port", type=int, default=8790)
ap.add_argument("--page", type=int, default=2)
ap.add_argument("--downloads", default=".")
opt = ap.parse_args()
STATES = ("supported", "unavailable", "permission-needed")


def memories():
    with open(opt.memories, encoding="utf-8") as f:
        return [json.loads(l) for l in f if l.strip()]


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        name = os.path.basename(self.path)
        path = os.path.join(opt.downloads, name)
        if not self.path.startswith("/downloads/") or not os.path.isfile(path):
            return self.send(404, {"error": "not found"})
        with open(path, "rb") as f:
            self.send(200, f.read(), "application/octet-stream")

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if self.path != "/api/public/dell-sync":
            return self.send(404, {"error": "not found"})
        if self.headers.get("Authorization") != "Bearer " + opt.secret:
            return self.send(401, {"error": "unauthorized"})
        action = body.get("action")
        if action == "ping":
            return self.send(200, {"ok": True})
        if action == "pull_all":
            all_, start = memories(), int(body.get("offset", 0))
            page = all_[start:start + opt.page]
            return self.send(200, {"ok": True, "memories": page, "done": start + len(page) >= len(all_),
                                   "next_offset": start + len(page)})
        if action == "push_sensors":
            ok = [s for s in body.get("sensors", []) if isinstance(s, dict) and isinstance(s.get("id"), str)
                  and s.get("availability") in STATES]
            print("push_sensors from", body.get("device"), {s["id"]: s.get("value") for s in ok}, flush=True)
            return self.send(200, {"ok": True, "accepted": len(ok)})
        self.send(400, {"error": f"unknown action {action!r}"})


ThreadingHTTPServer(("127.0.0.1", opt.port), Handler).serve_forever()
