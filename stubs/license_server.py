"""Stand-in for the licence activation service. It is not the real service: it listens on this
machine at the address in src/Resources/Build.config and answers every POST /licenses/activate with
403 and {"ok": false, "message": ...}. It never issues a licence. Run: python3 stubs/license_server.py
"""
import json
import pathlib
import urllib.parse
from http.server import BaseHTTPRequestHandler, HTTPServer

config = (pathlib.Path(__file__).resolve().parent.parent / "src" / "Resources" / "Build.config").read_text()
url = urllib.parse.urlparse(next(line.split("=", 1)[1].strip() for line in config.splitlines() if line.startswith("LicenseUrl=")))


class Refusal(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get("Content-Length", 0)))
        found = self.path == url.path.rstrip("/") + "/licenses/activate"
        body = json.dumps({"ok": False, "message": "Ключ не найден." if found else "Not found."}).encode()
        self.send_response(403 if found else 404)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer((url.hostname, url.port), Refusal).serve_forever()
