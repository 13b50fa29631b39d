#!/usr/bin/env python3
# Stand-in for the merchant's payment platform (test use only, not the real service): HTTPS on
# 127.0.0.1:PORT with DIR's server.crt/server.key. It asks for a client certificate without
# requiring it (Mono sends none). A POST with Basic credentials NAME:APIKEY gets 200 and a short
# XML reply that names the merchant and echoes the request's XML; other credentials get 401.
# Usage: plataforma.py PORT DIR NAME APIKEY   (runs until it is stopped)
import base64, http.server, os, ssl, sys

port, folder, name, apikey = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]

class Plataforma(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        auth = self.headers.get("Authorization", "")
        expected = "Basic " + base64.b64encode(f"{name}:{apikey}".encode()).decode()
        if auth == expected:
            status, reply = 200, f'<respuesta comercio="{name}">{body}</respuesta>'
        else:
            status, reply = 401, "<error>Credenciales no válidas</error>"
        data = reply.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(folder, "server.crt"), os.path.join(folder, "server.key"))
context.load_verify_locations(os.path.join(folder, "ca.crt"))
context.verify_mode = ssl.CERT_OPTIONAL
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Plataforma)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
