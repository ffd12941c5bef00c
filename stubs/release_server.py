#!/usr/bin/env python3
"""Stand-in for the CMReportNET release server (not the real one): zips the given folder at start
and serves on 127.0.0.1 the release JSON that CMReportNETSetup reads (/latest.json) and the
package itself. Version comes from the command line; size and address from the built package.

    python3 stubs/release_server.py --version v2.4.1 --port 8765 <folder with CMReportNET.exe>
"""
import argparse, io, json, os, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

parser = argparse.ArgumentParser()
parser.add_argument("folder")
parser.add_argument("--version", default="v1.0.0")
parser.add_argument("--port", type=int, default=8765)
args = parser.parse_args()

buffer = io.BytesIO()
with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
    for root, _, files in os.walk(args.folder):
        for name in files:
            path = os.path.join(root, name)
            archive.write(path, os.path.relpath(path, args.folder))
package = buffer.getvalue()
package_name = "CMReportNET-%s.zip" % args.version.lstrip("v")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/latest.json":
            body = json.dumps({"Version": args.version, "PackageSizeBytes": len(package),
                               "PackageUrl": "http://127.0.0.1:%d/%s" % (args.port, package_name)}).encode()
            kind = "application/json"
        elif self.path == "/" + package_name:
            body, kind = package, "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


print("release %s, package %s (%d bytes) on http://127.0.0.1:%d/latest.json"
      % (args.version, package_name, len(package), args.port), flush=True)
ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
