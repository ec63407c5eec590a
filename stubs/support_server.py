#!/usr/bin/env python3
"""Stand-in for Panda Downloader's support server, for this machine only.

Serves HTTPS on 127.0.0.1 with the localhost certificate that stubs/setup.sh makes and
trusts. It takes the JSON that SupportClient.SendAsync posts (name, email, subject,
message, version, requestId, each a non-empty string), appends each accepted message as
one JSON line to the file it is given, and answers {"ok":true}; anything else it refuses.
Usage: support_server.py PORT MESSAGES_FILE
"""
import http.server, json, os, ssl, sys

FIELDS = ("name", "email", "subject", "message", "version", "requestId")

class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        try:
            body = json.loads(self.read_body())
            ok = all(isinstance(body.get(f), str) and body[f].strip() for f in FIELDS)
        except (ValueError, AttributeError):
            ok = False
        if not ok:
            return self.answer(400, {"ok": False, "error": "expected " + ", ".join(FIELDS)})
        with open(sys.argv[2], "a", encoding="utf-8") as kept:
            kept.write(json.dumps({f: body[f] for f in FIELDS}) + "\n")
        self.answer(200, {"ok": True})

    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        data = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            data += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return data

    def answer(self, status, payload):
        data = json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

cert = "/etc/panda-support"
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(cert, "localhost.crt"), os.path.join(cert, "localhost.key"))
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("support stand-in on https://localhost:%s" % sys.argv[1], flush=True)
server.serve_forever()
