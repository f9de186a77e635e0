#!/usr/bin/env python3
"""Stand-in for the licence server (ToolLic.Server), for running Calnetro on this machine.

It is NOT the real server: it answers POST api/?a=tool and api/?a=release with the JSON that
ToolLic.Call reads, and always refuses. It makes no key or token, so the licence gate stays closed.
Usage: python3 stubs/license_server.py PORT   (listens on 127.0.0.1:PORT)
"""
import json, sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs

MESSAGES = {
    "tool": "This key is not valid here: the licence server stand-in refuses every key.",
    "release": "Nothing to release: the licence server stand-in holds no seats.",
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlparse(self.path)
        action = parse_qs(url.query).get("a", [""])[0]
        if not url.path.rstrip("/").endswith("/api") or action not in MESSAGES:
            self.send_response(404)
            self.end_headers()
            return
        body = json.dumps({"ok": False, "message": MESSAGES[action]}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
