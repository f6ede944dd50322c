#!/usr/bin/env python3
"""Stand-in for Blazer's update server, which can't be had here: a small HTTPS server on localhost.

  GET  /details      the JSON of InstallerVersionModel for the offered version: the sha256 of the
                     installer file it serves and that file's https address on this server; prints
                     the query it got (hashedFingerprint)
  GET  /installer    the installer file's bytes
  POST /impressions  prints what it is sent

On its first start it makes a self-signed certificate for localhost with openssl; each start has
Mono trust it (cert-sync --user), so the updater's HttpClient accepts it.

usage: python3 stubs/update_server.py VERSION [--port 8443] [--installer FILE]
"""
import argparse
import hashlib
import http.server
import json
import os
import ssl
import subprocess
import tempfile
import urllib.parse

HERE = os.path.dirname(os.path.abspath(__file__))


def certificate():
    folder = os.path.join(tempfile.gettempdir(), "blazer-update-server")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    if not os.path.exists(cert):
        os.makedirs(folder, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    subprocess.run(["cert-sync", "--user", cert], check=True, capture_output=True)
    return cert, key


def main():
    parser = argparse.ArgumentParser(description="Stand-in for Blazer's update server")
    parser.add_argument("version", help="the version to offer")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--installer", default=os.path.join(HERE, "Installer", "bin", "Release", "net481", "blazer_installer.exe"))
    args = parser.parse_args()
    with open(args.installer, "rb") as f:
        installer = f.read()
    sha256 = hashlib.sha256(installer).hexdigest()
    base = f"https://localhost:{args.port}"

    class Handler(http.server.BaseHTTPRequestHandler):
        def reply(self, body, content_type):
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

        def do_GET(self):
            url = urllib.parse.urlsplit(self.path)
            if url.path == "/details":
                print(f"details query: {url.query}", flush=True)
                details = {"id": f"blazer-{args.version}", "versionNumber": args.version,
                           "sha256": sha256, "uri": f"{base}/installer",
                           "deployPercent": 100, "releaseNotes": f"Blazer {args.version}"}
                self.reply(json.dumps(details).encode(), "application/json")
            elif url.path == "/installer":
                self.reply(installer, "application/octet-stream")
            else:
                self.send_error(404)

        def do_POST(self):
            if self.path != "/impressions":
                self.send_error(404)
                return
            body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
            print(f"impression: {body.decode()}", flush=True)
            self.reply(b"", "text/plain")

        def log_message(self, format, *values):
            print(format % values, flush=True)

    server = http.server.ThreadingHTTPServer(("localhost", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate())
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"listening on {base}, offering {args.version}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
