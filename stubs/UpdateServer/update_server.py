# Stand-in for the product's update and registration server. The programs reach it as their
# HTTP proxy (http_proxy=http://127.0.0.1:PORT), so the code's own URLs stay as they are.
# /updates? is answered with the newest build string given on the command line; any other path
# with 200 and an empty body. Every query is printed.
# Usage: python3 update_server.py NEWEST_BUILD [PORT]
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

newest = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8080


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        print(url.path + "?" + url.query, flush=True)
        body = (newest + "\n").encode() if url.path == "/updates" else b""
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


print("update server on port %d, newest build %s" % (port, newest), flush=True)
HTTPServer(("127.0.0.1", port), Handler).serve_forever()
