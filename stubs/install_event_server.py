#!/usr/bin/env python3
"""Stand-in for the install-event server: answers each POST with 200 and prints its form fields
on one line. Usage: python3 stubs/install_event_server.py PORT"""
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qsl


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        print(" ".join(f"{name}={value}" for name, value in parse_qsl(body)), flush=True)
        self.send_response(200)
        self.end_headers()


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
