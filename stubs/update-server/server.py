#!/usr/bin/env python3
"""Stand-in for the vendor's update server: an HTTPS server on 127.0.0.1:443 for the feed host the
programs name, serving /updates/stable/manifest.json and /updates/artifacts/*.zip from the folder it
is given (setup.sh makes that folder, the certificate and the hosts entry). Not part of the programs."""
import http.server, os, ssl, sys

root, cert, key = sys.argv[1], sys.argv[2], sys.argv[3]


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = os.path.normpath(self.path.split("?")[0]).lstrip("/")
        full = os.path.join(root, path)
        if not (path.startswith("updates/stable/") or path.startswith("updates/artifacts/")) or not os.path.isfile(full):
            self.send_error(404)
            return
        with open(full, "rb") as f:
            body = f.read()
        self.send_response(200)
        self.send_header("Content-Type", "application/json" if full.endswith(".json") else "application/zip")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, format, *args):
        sys.stderr.write("update-server: " + format % args + "\n")


server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
