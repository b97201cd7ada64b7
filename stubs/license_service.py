#!/usr/bin/env python3
"""Stand-in for the vendor's licence service, for tests and tries on this machine.

It is not the real service and issues no licence: every activation request is refused with a
reason, as the real service refuses a key it does not know. It listens on 127.0.0.1, on the port
given with --port (0 picks a free one), and prints "listening on PORT" once it is ready. Point the
program at it with the setting Licensing:ServiceUrl=http://127.0.0.1:PORT.
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REASON = "This license service does not issue licenses here: the activation was refused."


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            request = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            request = None
        if self.path != "/api/activations":
            self.answer(404, {"error": "Not found."})
        elif not isinstance(request, dict) or not request.get("licenseKey") or not request.get("activationRequest"):
            self.answer(400, {"error": "A license key and an activation request are required."})
        else:
            self.answer(403, {"error": REASON})

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    server = ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler)
    print(f"listening on {server.server_port}", flush=True)
    server.serve_forever()
