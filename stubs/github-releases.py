#!/usr/bin/env python3
# Stand-in for the releases API that the updater checks (the real one can't be reached here).
# Usage: python3 stubs/github-releases.py FOLDER [PORT]; no port or 0 takes a free one.
# FOLDER holds one subfolder per release, named by its tag, holding that release's asset files.
# The first line printed is the API address to put in TGPROXY_REPO_API.
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

root = sys.argv[1]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        parts = self.path.strip("/").split("/")
        if len(parts) == 5 and parts[0] == "repos" and parts[3:] == ["releases", "latest"]:
            tags = [d for d in os.listdir(root) if os.path.isdir(os.path.join(root, d))]
            if not tags:
                return self.reply(404, b'{"message": "Not Found"}')
            tag = max(tags, key=lambda d: os.path.getmtime(os.path.join(root, d)))
            base = "http://127.0.0.1:%d/download/%s/" % (self.server.server_port, tag)
            assets = [{"name": name, "browser_download_url": base + name}
                      for name in sorted(os.listdir(os.path.join(root, tag)))]
            return self.reply(200, json.dumps({"tag_name": tag, "assets": assets}).encode())
        path = os.path.join(root, *parts[1:])
        if len(parts) == 3 and parts[0] == "download" and os.path.isfile(path):
            with open(path, "rb") as f:
                return self.reply(200, f.read(), "application/octet-stream")
        self.reply(404, b'{"message": "Not Found"}')

    def reply(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", int(sys.argv[2]) if len(sys.argv) > 2 else 0), Handler)
print("http://127.0.0.1:%d/repos/owner/proxy/releases/latest" % server.server_port, flush=True)
server.serve_forever()
