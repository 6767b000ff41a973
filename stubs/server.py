#!/usr/bin/env python3
# Stand-in for DAT-o-MATIC (datomatic.no-intro.org) and nointro.megadrive.org: an HTTP proxy on
# 127.0.0.1 that answers for both hosts from the data folder named on its command line.
# GET http://HOST/PATH serves DATA/HOST/PATH; DAT-o-MATIC's download POST answers with
# DATA/datomatic.no-intro.org/<datset_id>.dat, zipped now; anything else it lacks is a 404.
# It prints the port it listens on.
import io, os, sys, zipfile
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, unquote, parse_qs

data = sys.argv[1]

class Handler(BaseHTTPRequestHandler):
    def answer(self, path, zipped=False):
        if not os.path.isfile(path):
            return self.send_error(404)
        with open(path, 'rb') as f:
            body = f.read()
        if zipped:
            buf = io.BytesIO()
            with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
                z.writestr(os.path.basename(path), body)
            body = buf.getvalue()
        self.send_response(200)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        self.answer(os.path.join(data, url.hostname, unquote(url.path).lstrip('/')))

    def do_POST(self):
        url = urlsplit(self.path)
        form = parse_qs(self.rfile.read(int(self.headers['Content-Length'])).decode())
        if url.hostname != 'datomatic.no-intro.org' or 'datset_id' not in form:
            return self.send_error(404)
        self.answer(os.path.join(data, url.hostname, form['datset_id'][0] + '.dat'), zipped=True)

server = HTTPServer(('127.0.0.1', 0), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
