#!/usr/bin/env python3
"""Stand-in for the vendor download sites (not the vendors' servers): a local HTTPS CONNECT proxy.

FenvaVio reaches it through http_proxy. For any host it answers TLS with a certificate from the
stand-in TLS CA (stubs/pki/tls-ca.*, trusted by the start command for the profile's Mono only) and serves
stubs/sites/HOST/PATH; a file PATH.redirect holds a redirect target. Anything else is 404.
Usage: vendor-sites.py PORT-FILE CERT-FOLDER
"""
import os, socket, ssl, subprocess, sys, tempfile, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.realpath(__file__))
SITES, PKI = os.path.join(HERE, 'sites'), os.path.join(HERE, 'pki')
CERTS = sys.argv[2]
lock = threading.Lock()


def certificate(host):
    """A leaf certificate for host, signed by the stand-in CA; made once per profile."""
    pem = os.path.join(CERTS, host + '.pem')
    with lock:
        if not os.path.exists(pem):
            os.makedirs(CERTS, exist_ok=True)
            key, csr = pem[:-4] + '.key', pem[:-4] + '.csr'
            with tempfile.NamedTemporaryFile('w', suffix='.cnf', delete=False) as ext:
                ext.write('basicConstraints=CA:false\nkeyUsage=critical,digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\nsubjectAltName=DNS:%s\n' % host)
            quiet = dict(stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, check=True)
            subprocess.run(['openssl', 'req', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', csr, '-subj', '/CN=' + host], **quiet)
            subprocess.run(['openssl', 'x509', '-req', '-in', csr, '-CA', os.path.join(PKI, 'tls-ca.pem'), '-CAkey', os.path.join(PKI, 'tls-ca.key'), '-set_serial', str(abs(hash(host)) % 10**12 + 2), '-days', '825', '-out', pem + '.tmp', '-extfile', ext.name], **quiet)
            os.unlink(ext.name); os.unlink(csr); os.replace(pem + '.tmp', pem)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(pem, pem[:-4] + '.key')
    return context


class Site(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def do_CONNECT(self):
        host = self.path.rsplit(':', 1)[0].lower()
        self.send_response(200, 'Connection established'); self.end_headers(); self.wfile.flush()
        try:
            tls = certificate(host).wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError):
            self.close_connection = True
            return
        Files(tls, self.client_address, self.server, host)
        self.close_connection = True

    def do_GET(self):
        self.send_error(404, 'Only HTTPS vendor sites are served here')


class Files(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def __init__(self, sock, address, server, host):
        self.host = host
        super().__init__(sock, address, server)

    def do_GET(self, body=True):
        path = os.path.normpath(os.path.join(SITES, self.host, self.path.split('?')[0].lstrip('/')))
        if not path.startswith(os.path.join(SITES, self.host) + os.sep):
            path = ''
        if os.path.isfile(path + '.redirect'):
            self.send_response(302); self.send_header('Location', open(path + '.redirect').read().strip()); self.send_header('Content-Length', '0'); self.end_headers()
        elif os.path.isfile(path):
            data = open(path, 'rb').read()
            self.send_response(200); self.send_header('Content-Type', 'application/octet-stream'); self.send_header('Content-Length', str(len(data))); self.end_headers()
            if body:
                self.wfile.write(data)
        else:
            self.send_error(404)

    def do_HEAD(self):
        self.do_GET(False)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(('127.0.0.1', 0), Site)
server.daemon_threads = True
with open(sys.argv[1] + '.tmp', 'w') as f:
    f.write(str(server.server_address[1]))
os.replace(sys.argv[1] + '.tmp', sys.argv[1])
server.serve_forever()
