#!/usr/bin/env python3
"""Stand-in for the vendor's update service, for tests and tries on this machine.

It is not the real service and offers no real release. At start it makes a signing key of its own
(ECDSA P-256) and a small package, writes the public key (base64 SubjectPublicKeyInfo) to the file
given with --public-key-out for the program's Updates:SigningPublicKey setting, and serves
GET /api/updates/manifest, a manifest signed with that key naming --version, and
GET /packages/<name>, the package that the manifest names by size and SHA-256.
It listens on 127.0.0.1, on the port given with --port (0 picks a free one), and prints
"listening on PORT" once ready. Point the program at it with Updates:ServiceUrl=http://127.0.0.1:PORT.
"""
import argparse
import base64
import hashlib
import json
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec


def build(version):
    key = ec.generate_private_key(ec.SECP256R1())
    public = key.public_key().public_bytes(serialization.Encoding.DER, serialization.PublicFormat.SubjectPublicKeyInfo)
    package = f"Database Monitor {version} update package (stand-in)\n".encode() * 64
    name = f"database-monitor-{version}.zip"
    manifest = json.dumps({
        "version": version,
        "releaseDateUtc": datetime.now(timezone.utc).isoformat(),
        "packageUrl": f"/packages/{name}",
        "packageSize": len(package),
        "packageSha256": hashlib.sha256(package).hexdigest(),
    }).encode()
    envelope = json.dumps({
        "payload": base64.b64encode(manifest).decode(),
        "signature": base64.b64encode(key.sign(manifest, ec.ECDSA(hashes.SHA256()))).decode(),
    })
    return base64.b64encode(public).decode(), envelope, name, package


def handler(envelope, name, package):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == "/api/updates/manifest":
                self.answer(200, "application/json", envelope.encode())
            elif self.path == f"/packages/{name}":
                self.answer(200, "application/zip", package)
            else:
                self.answer(404, "application/json", b'{"error": "Not found."}')

        def answer(self, status, content_type, data):
            self.send_response(status)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def log_message(self, format, *args):
            pass

    return Handler


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--version", default="2.1.0")
    parser.add_argument("--public-key-out", required=True)
    arguments = parser.parse_args()
    public_key, envelope, name, package = build(arguments.version)
    with open(arguments.public_key_out, "w") as file:
        file.write(public_key)
    server = ThreadingHTTPServer(("127.0.0.1", arguments.port), handler(envelope, name, package))
    print(f"listening on {server.server_port}", flush=True)
    server.serve_forever()
