#!/usr/bin/env python3
"""Stand-in for the licence server (not the real one): answers every POST /verify with a refusal,
HTTP 403 and {"ok": false, "reason": "unknown"}, which LicenseManager reads as a definite "no"
("Ta ključ ne obstaja."). Nothing here ever answers ok: true.

Usage: python3 license_server.py [PORT]   (PORT from the argument, else $LICENSE_STANDIN_PORT, else 5123; 0 picks a
free one). It listens on 127.0.0.1, prints its address, and the program reaches it through
GTA_ASSISTANT_API=http://127.0.0.1:PORT.
"""
import json, os, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        self.read_body()
        if self.path.split("?")[0] == "/verify":
            self.answer(403, {"ok": False, "reason": "unknown"})
        else:
            self.answer(404, {"ok": False, "reason": "bad-request"})

    def read_body(self):
        # The program posts JSON without a length (chunked), so both forms are read to the end.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                self.rfile.read(size + 2)  # chunk and its CRLF (the last one is the final CRLF)
                if size == 0:
                    break
        else:
            self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("licence stand-in: " + fmt % args + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("LICENSE_STANDIN_PORT", "5123"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
    server.serve_forever()
