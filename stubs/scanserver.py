# Stand-in for the scan server (not the real one): just the API that Kodolvaso calls, for trying
# and testing the program on this machine.
# Use: python3 stubs/scanserver.py PORT USER:PASSWORD...   (PORT 0 takes a free port)
# Each line on standard input, NODEID;USER;CODE, is one scan from a device; its id is printed.
import json, secrets, sys, threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

users = dict(a.split(":", 1) for a in sys.argv[2:])
tokens = {}
scans = []
lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    def answer(self, code, data):
        body = json.dumps(data).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        if self.path != "/api/login":
            return self.answer(404, {"error": "Nincs ilyen cím."})
        data = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        name, password = data.get("username") or "", data.get("password") or ""
        if not name or not password:
            return self.answer(400, {"error": "Add meg a felhasználónevet és a jelszót."})
        if users.get(name) != password:
            return self.answer(401, {"error": "Hibás felhasználónév vagy jelszó."})
        token = secrets.token_hex(16)
        tokens[token] = name
        self.answer(200, {"token": token, "username": name})

    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        if not auth.startswith("Bearer ") or auth[7:] not in tokens:
            return self.answer(401, {"error": "Lejárt vagy hiányzó bejelentkezés."})
        url = urlparse(self.path)
        with lock:
            last = scans[-1]["id"] if scans else 0
            if url.path == "/api/status":
                return self.answer(200, {"lastId": last})
            if url.path == "/api/codes":
                since = int(parse_qs(url.query).get("since", ["0"])[0])
                return self.answer(200, {"lastId": last, "items": [s for s in scans if s["id"] > since]})
        self.answer(404, {"error": "Nincs ilyen cím."})


def read_scans():
    for line in sys.stdin:
        parts = line.rstrip("\r\n").split(";", 2)
        if len(parts) == 3:
            with lock:
                scans.append({"id": len(scans) + 1, "nodeId": parts[0], "user": parts[1], "code": parts[2],
                              "ts": datetime.now().isoformat(timespec="milliseconds")})
            print("scan", len(scans), flush=True)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
threading.Thread(target=read_scans, daemon=True).start()
print("http://127.0.0.1:%d" % server.server_address[1], flush=True)
server.serve_forever()
