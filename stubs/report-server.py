#!/usr/bin/env python3
"""Stand-in for the error-report server that ErrorReporter posts to (the ReportUrl setting).

Usage: report-server.py PORT FILE. Listens on 127.0.0.1:PORT, appends each JSON body POSTed to
/api_log_error.php as one line to FILE and answers 200; any other path gets 404."""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/api_log_error.php":
            self.send_error(404)
            return
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        with open(sys.argv[2], "a", encoding="utf-8") as f:
            f.write(json.dumps(body, ensure_ascii=False) + "\n")
        self.send_response(200)
        self.end_headers()


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
