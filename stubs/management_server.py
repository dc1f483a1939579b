#!/usr/bin/env python3
"""A stand-in for the management server, which commands other machines and is not rebuilt here.

It listens on 127.0.0.1 at the given port (0 picks a free one) and prints the port first. Each
POST body (the device's JSON-RPC request) is printed, and answered with the JSON-RPC reply held in
REPLY_FILE, its id set to the request's. A GET serves the files of FOLDER, so that an upgrade can
be downloaded from it.

usage: management_server.py PORT REPLY_FILE [FOLDER]
"""
import functools
import http.server
import json
import sys


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        print(body.decode(), flush=True)
        with open(sys.argv[2]) as f:
            reply = json.load(f)
        reply["id"] = json.loads(body).get("id")
        data = json.dumps(reply).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


handler = functools.partial(Handler, directory=sys.argv[3] if len(sys.argv) > 3 else ".")
server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), handler)
print(server.server_address[1], flush=True)
server.serve_forever()
