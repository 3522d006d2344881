#!/usr/bin/env python3
"""Stand-in for Ollama (a program this machine lacks), for Lyra.Desktop's local view: a small server on
127.0.0.1:11434 answering GET /api/tags, POST /api/show and streaming POST /api/chat (NDJSON).
The models are those named on the command line, each with its capabilities; a reply is made from the
conversation it is sent (the last message, the files in it, the memories in the system prompt).
usage: python3 stubs/ollama/ollama.py lyra:latest=completion,tools nomic-embed-text:latest=embedding
"""
import json, re, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODELS = {}
for arg in sys.argv[1:]:
    name, _, caps = arg.partition("=")
    MODELS[name] = [c for c in caps.split(",") if c]


def reply(messages):
    system = "\n".join(m["content"] for m in messages if m["role"] == "system")
    said = [m["content"] for m in messages if m["role"] == "user"]
    last = said[-1] if said else ""
    text = last.split("\n[Files ")[0].strip()
    files = re.findall(r"^--- (.+) ---$", last, re.M)
    memories = re.findall(r'^- \[[^\]]*\] "(.*)"$', system, re.M)
    out = [f'You said "{text[:160]}" ({len(text.split())} words; message {len(said)} of this talk).']
    if files:
        out.append(f"You shared {len(files)} file(s): {', '.join(files)}; the first begins "
                   f'"{last.split("--- " + files[0] + " ---")[1].split(chr(10) + "--- ")[0].strip()[:80]}".')
    out.append(f'From my memories: "{memories[0]}".' if memories else "No memory of mine matches that.")
    return " ".join(out)


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != "/api/tags":
            return self.send(404, {"error": "not found"})
        self.send(200, {"models": [{"name": n, "model": n} for n in MODELS]})

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        model = body.get("model")
        if model not in MODELS:
            return self.send(404, {"error": f"model '{model}' not found"})
        if self.path == "/api/show":
            return self.send(200, {"details": {"family": model.split(":")[0]}, "capabilities": MODELS[model]})
        if self.path != "/api/chat" or "completion" not in MODELS[model]:
            return self.send(400, {"error": f"{model} does not support chat"})
        self.send_response(200)
        self.send_header("Content-Type", "application/x-ndjson")
        self.end_headers()
        for word in reply(body.get("messages", [])).split(" "):
            line = {"model": model, "message": {"role": "assistant", "content": word + " "}, "done": False}
            self.wfile.write((json.dumps(line) + "\n").encode())
            self.wfile.flush()
            time.sleep(0.12)
        self.wfile.write((json.dumps({"model": model, "message": {"role": "assistant", "content": ""}, "done": True}) + "\n").encode())


ThreadingHTTPServer(("127.0.0.1", 11434), Handler).serve_forever()
