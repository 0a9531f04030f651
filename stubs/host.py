#!/usr/bin/env python3
"""Stand-in for the TELLETRA documentation host (the maker's own server, not to be had here).

Serves the one endpoint that "Verbindung testen" calls, GET /api/v1/status:
401 unless the Authorization header is "Bearer TOKEN", else JSON with its name,
version and the client id it saw (header X-Client-Id).

    python3 stubs/host.py PORT TOKEN [CERT.pem KEY.pem]   # HTTPS when given a certificate and key
"""
import json, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

port, token = int(sys.argv[1]), sys.argv[2]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path.rstrip("/") != "/api/v1/status":
            return self.answer(404, {"error": "not found"})
        if self.headers.get("Authorization") != "Bearer " + token:
            return self.answer(401, {"error": "invalid token"})
        self.answer(200, {"name": "TELLETRA-Host (stub)", "version": "1.0", "client": self.headers.get("X-Client-Id", "")})

    def answer(self, code, body):
        data = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
if len(sys.argv) > 4:
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[3], sys.argv[4])
    server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
