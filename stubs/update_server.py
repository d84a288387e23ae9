#!/usr/bin/env python3
"""Stand-in for the maker's site, for HidTester's update check: answers the version file's
path on 127.0.0.1 with the version given on the command line, and 404 to anything else.
Usage: python3 stubs/update_server.py 1.2.0 [PORT]   (PORT defaults to 8765)
Point the program at it with UpdateUrl = http://127.0.0.1:PORT/hidtester/version.txt
in src/bin/Debug/net48/HidTester.exe.config."""
import http.server
import sys

VERSION = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 8765


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path != "/hidtester/version.txt":
            self.send_error(404)
            return
        body = (VERSION + "\n").encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
