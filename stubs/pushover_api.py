#!/usr/bin/env python3
"""Stand-in for the Pushover messages API, for tests and tries on this machine.

It is not the real service and delivers nothing to a phone. POST /1/messages.json takes the same
form fields and checks token and user the way the service does (30 letters and digits each),
answering {"status": 1, "request": ...} or a 400 with the service's error fields. Every message it
accepts is kept, and GET /messages returns them as a JSON list for a test or a person to read.
It listens on 127.0.0.1, on the port given with --port (0 picks a free one), and prints
"listening on PORT" once ready. Point the program at it with the setting
Pushover:ApiUrl=http://127.0.0.1:PORT/1/messages.json.
"""
import argparse
import json
import re
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

KEY = re.compile(r"^[A-Za-z0-9]{30}$")
received = []


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/messages":
            self.answer(200, received)
        else:
            self.answer(404, {"status": 0, "errors": ["not found"]})

    def do_POST(self):
        if self.path != "/1/messages.json":
            self.answer(404, {"status": 0, "errors": ["not found"]})
            return
        length = int(self.headers.get("Content-Length") or 0)
        form = {name: values[0] for name, values in parse_qs(self.rfile.read(length).decode()).items()}
        request = str(uuid.uuid4())
        if not KEY.match(form.get("token", "")):
            self.answer(400, {"token": "invalid", "errors": ["application token is invalid"], "status": 0, "request": request})
        elif not KEY.match(form.get("user", "")):
            self.answer(400, {"user": "invalid", "errors": ["user identifier is not a valid user, group, or subscribed user key"], "status": 0, "request": request})
        elif not form.get("message"):
            self.answer(400, {"message": "cannot be blank", "errors": ["message cannot be blank"], "status": 0, "request": request})
        else:
            received.append(form)
            self.answer(200, {"status": 1, "request": request})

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
