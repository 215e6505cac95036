# Stand-in for the portal's licence and version server, which no machine here has. The portal reaches
# it through its own proxy setting (PortalConfiguration.UseSystemProxy / ProxyAddress), so this is an
# HTTP proxy: it answers CONNECT for the server's host with a certificate made when it starts, then
# serves the requests in the tunnel. getversion answers the versions in licence-server.json; every
# other call (getlicense, SetUsage2, GetLicenseValid) is refused with 403, always.
# Usage: licence-server.py ADDRESS PORT DIRECTORY. DIRECTORY gets cert.pem, key.pem and ca-bundle.pem
# (the system bundle plus cert.pem), which the portal's process trusts through SSL_CERT_FILE.
import http.server
import json
import os
import ssl
import subprocess
import sys

address, port, directory = sys.argv[1], int(sys.argv[2]), sys.argv[3]
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "licence-server.json")) as data:
    published = json.load(data)
host = published.pop("Host")

os.makedirs(directory, exist_ok=True)
cert, key = os.path.join(directory, "cert.pem"), os.path.join(directory, "key.pem")
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key, "-out", cert,
                "-subj", "/CN=" + host, "-addext", "subjectAltName=DNS:" + host], check=True, capture_output=True)
with open(os.path.join(directory, "ca-bundle.pem"), "w") as bundle:
    system = "/etc/ssl/certs/ca-certificates.crt"
    if os.path.exists(system):
        bundle.write(open(system).read())
    bundle.write(open(cert).read())
tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
tls.load_cert_chain(cert, key)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, status, body):
        content = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    def do_CONNECT(self):
        if self.path.split(":")[0] != host:
            self.answer(502, '"unknown host"')
            return
        self.send_response(200)
        self.end_headers()
        self.wfile.flush()
        # The rest of this connection is the tunnel: the same handler reads its requests.
        self.connection = tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def do_GET(self):
        if self.path.split("?")[0].rstrip("/").lower().endswith("/api/license/getversion"):
            self.answer(200, json.dumps(published))
        else:
            self.answer(403, '"refused"')


http.server.ThreadingHTTPServer((address, port), Handler).serve_forever()
