#!/usr/bin/env python3
"""Stand-in for the product's web servers (update, sign-in/licence, business data).

Not the real service: a small HTTP(S) program on 127.0.0.1 that the programs are pointed at
through the settings they already read (MIRAVIK_UPDATE_BASE_URL, MIRAVIK_BROWSER_AUTH_BASE_URL,
MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST). Each *_api.py module beside this file answers one group of
endpoints through handle(req) -> (status, content_type, body) or None when the path is not its own.

    python3 server.py --port 8443 [--tls] [--data DIR] [--packages DIR]
"""
import argparse
import glob
import importlib.util
import os
import ssl
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))


class Request:
    def __init__(self, method, raw_path, headers, body, config):
        parsed = urllib.parse.urlsplit(raw_path)
        self.method = method
        self.path = urllib.parse.unquote(parsed.path)
        self.query = {k: v[-1] for k, v in urllib.parse.parse_qs(parsed.query, keep_blank_values=True).items()}
        self.headers = headers
        self.body = body
        self.config = config
        ctype = headers.get("Content-Type", "")
        self.form = {}
        if "application/x-www-form-urlencoded" in ctype:
            self.form = {k: v[-1] for k, v in urllib.parse.parse_qs(body.decode("utf-8", "replace"), keep_blank_values=True).items()}


def load_modules():
    modules = []
    for path in sorted(glob.glob(os.path.join(HERE, "*_api.py"))):
        name = os.path.splitext(os.path.basename(path))[0]
        spec = importlib.util.spec_from_file_location(name, path)
        module = importlib.util.module_from_spec(spec)
        spec.loader.exec_module(module)
        modules.append(module)
    return modules


def make_handler(modules, config):
    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def _serve(self):
            length = int(self.headers.get("Content-Length") or 0)
            body = self.rfile.read(length) if length else b""
            req = Request(self.command, self.path, self.headers, body, config)
            answer = None
            for module in modules:
                answer = module.handle(req)
                if answer is not None:
                    break
            if answer is None:
                answer = (404, "text/plain; charset=utf-8", "not found")
            status, ctype, payload = answer[:3]
            if isinstance(payload, str):
                payload = payload.encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(payload)))
            for key, value in (answer[3] if len(answer) > 3 else {}).items():
                self.send_header(key, value)
            self.end_headers()
            if self.command != "HEAD":
                self.wfile.write(payload)

        do_GET = do_POST = do_PUT = do_DELETE = do_HEAD = _serve

        def log_message(self, fmt, *args):
            sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    return Handler


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--tls", action="store_true", help="serve HTTPS with cert/server.crt and cert/server.key")
    parser.add_argument("--data", default=os.path.join(HERE, "data"), help="folder of data files and kept logs")
    parser.add_argument("--packages", default=os.path.join(HERE, "packages"), help="folder of update packages")
    config = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", config.port), make_handler(load_modules(), config))
    if config.tls:
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(os.path.join(HERE, "cert", "server.crt"), os.path.join(HERE, "cert", "server.key"))
        server.socket = context.wrap_socket(server.socket, server_side=True)
    print("listening on %s://127.0.0.1:%d" % ("https" if config.tls else "http", config.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
