#!/usr/bin/env python3
"""Stand-in for the vendor's web services that the program calls: licence activation, the recovery
email relay, the employee portal address lookup, the online service, the update feed and the
browsers' web push services.

Start: python3 stubs/vendor-services/server.py --port 8900, then run the program with
BRARANIX_SERVICES=http://127.0.0.1:8900 so that every vendor address goes here with its path kept.

Each service is a module beside this file, listed in SERVICES. A module has PATHS (path prefixes
it answers, including its own /_stub/<name>/ inspection paths for tests) and
handle(method, path, query, headers, body) -> (status, content_type, body bytes or a value to send
as JSON). It prints one line when it listens.
"""
import argparse
import importlib
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SERVICES = ["activation", "relay", "licensing", "online", "updates", "push"]
sys.path.insert(0, os.path.dirname(os.path.abspath(__file__)))
modules = [importlib.import_module(name) for name in SERVICES
           if os.path.exists(os.path.join(os.path.dirname(os.path.abspath(__file__)), name + ".py"))]


class Handler(BaseHTTPRequestHandler):
    def answer(self, method):
        url = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        for module in modules:
            if any(url.path.startswith(prefix) for prefix in module.PATHS):
                status, content_type, data = module.handle(method, url.path, parse_qs(url.query), self.headers, body)
                break
        else:
            status, content_type, data = 404, "application/json", {"error": "not found"}
        if not isinstance(data, bytes):
            data = json.dumps(data).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def log_message(self, *args):
        pass


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    options, rest = parser.parse_known_args()
    for module in modules:
        if hasattr(module, "configure"):
            module.configure(rest)
    server = ThreadingHTTPServer(("127.0.0.1", options.port), Handler)
    print("vendor services listening on port %d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
