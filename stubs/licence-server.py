#!/usr/bin/env python3
# Stand-in for the licence server on 127.0.0.1: it refuses every POST, and prints what was asked.
import http.server, sys

class Refuse(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        print(self.path, self.rfile.read(int(self.headers["Content-Length"])).decode(), flush=True)
        body = b"This licence code is not valid."
        self.send_response(403); self.send_header("Content-Length", str(len(body))); self.end_headers(); self.wfile.write(body)

http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
