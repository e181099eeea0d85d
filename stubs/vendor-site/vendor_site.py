# Stand-in for the vendor's site https://www.vendor.example, from which K2_ServerAPI downloads the EULA it attaches
# to the thanks mail: an HTTPS proxy on 127.0.0.1 (https_proxy) that answers CONNECT, speaks TLS with the given
# certificate for www.vendor.example and serves the files of this folder (blank placeholder PDFs).
# Start from the repository root: python3 stubs/vendor-site/vendor_site.py PORT CERTFILE KEYFILE
import http.server, os, ssl, sys

ROOT = os.path.dirname(os.path.abspath(__file__))
CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
CONTEXT.load_cert_chain(sys.argv[2], sys.argv[3])

class Files(http.server.SimpleHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def __init__(self, *args, **kwargs):
        super().__init__(*args, directory=ROOT, **kwargs)

    def do_GET(self):
        if not self.path.endswith(".pdf"):
            return self.send_error(404)
        return super().do_GET()

class Proxy(http.server.BaseHTTPRequestHandler):
    def do_CONNECT(self):
        if self.path != "www.vendor.example:443":
            return self.send_error(502)
        self.send_response(200)
        self.end_headers()
        Files(CONTEXT.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        self.close_connection = True

http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Proxy).serve_forever()
