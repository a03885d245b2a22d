# Stand-in for the update server (and the HTTP proxy in front of it): builds the module tree
# (version.txt, MODULE.xml, zip package) and serves it over HTTP, also to proxy-form requests.
import hashlib, http.server, os, sys, urllib.parse, zipfile

USAGE = """usage:
  updateserver.py build ROOT MODULE VERSION STORAGE_URL [--channel NAME] FILE[=NAME_IN_APP]...
  updateserver.py serve ROOT PORT"""


def build(root, module, version, storage_url, args):
    channel = "_current"
    if args[:1] == ["--channel"]:
        channel, args = args[1], args[2:]
    files = []
    for a in args:
        path, _, name = a.partition("=")
        files.append((path, name or os.path.basename(path)))
    verdir = os.path.join(root, module, version)
    chdir = os.path.join(root, module, channel)
    os.makedirs(verdir, exist_ok=True)
    os.makedirs(chdir, exist_ok=True)
    pkg = "%s_%s.zip" % (module, version)
    with zipfile.ZipFile(os.path.join(verdir, pkg), "w", zipfile.ZIP_DEFLATED) as z:
        for path, name in files:
            z.write(path, name)  # entry names use '/'
    size = os.path.getsize(os.path.join(verdir, pkg))
    lines = ['<?xml version="1.0" encoding="utf-8"?>',
             '<module name="%s" version="%s" URL="%s">' % (module, version, storage_url)]
    for path, name in files:
        with open(path, "rb") as f:
            md5 = hashlib.md5(f.read()).hexdigest()
        lines.append('  <file name="%s" md5="%s" storage="%s" storagesize="%d"/>' % (name, md5, pkg, size))
    lines.append("</module>\n")
    with open(os.path.join(verdir, module + ".xml"), "w") as f:
        f.write("\n".join(lines))
    with open(os.path.join(chdir, module + ".version.txt"), "w") as f:
        f.write(version)


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        # Pretend the tunnel is open; later requests on this connection are served as usual.
        self.send_response(200, "Connection established")
        self.end_headers()

    def do_GET(self, body=True):
        path = urllib.parse.urlsplit(self.path).path  # absolute or plain form
        parts = [p for p in urllib.parse.unquote(path).split("/") if p not in ("", ".", "..")]
        f = os.path.join(self.server.root, *parts)
        if not os.path.isfile(f):
            data = b"not found\n"
            self.send_response(404)
            self.send_header("Content-Type", "text/plain")
        else:
            with open(f, "rb") as fh:
                data = fh.read()
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if body:
            self.wfile.write(data)

    def do_HEAD(self):
        self.do_GET(body=False)


def serve(root, port):
    srv = http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), Handler)
    srv.root = os.path.abspath(root)
    sys.stderr.write("serving %s on 127.0.0.1:%s\n" % (srv.root, port))
    srv.serve_forever()


if __name__ == "__main__":
    a = sys.argv[1:]
    if len(a) >= 6 and a[0] == "build":
        build(a[1], a[2], a[3], a[4], a[5:])
    elif len(a) == 3 and a[0] == "serve":
        serve(a[1], a[2])
    else:
        sys.exit(USAGE)
