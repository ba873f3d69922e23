# Stand-in for the HTTPS services the program reports to and updates from, which cannot be had here:
# Beacon History uploads (reporting.example), Meet Summary reports (pelneno.example), the Check for
# Updates version file (pelneno.com) and the download it points to (updates.example). The download
# is a small generated stand-in file, not an installer. Python 3 standard library only.
import argparse, hashlib, json, re, ssl, threading, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

KEY = re.compile(r"\ABearer (cr1_[0-9a-f]{64})\Z")
SAMPLES = "/companion/reporting/api/v1/beacon-history"
REPORTS = "/companion/reporting/api/v1/reports"


class Store:
    """What the stand-in accepted, one JSON line per item, reloaded at start so a resend is known."""

    def __init__(self, folder):
        folder.mkdir(parents=True, exist_ok=True)
        self.files = {"samples": folder / "beacon-history.jsonl", "reports": folder / "reports.jsonl"}
        self.seen = {kind: {(line["keyId"], line["id"]) for line in map(json.loads, path.open(encoding="utf-8"))}
                     if path.exists() else set() for kind, path in self.files.items()}
        self.lock = threading.Lock()

    def keep(self, kind, key, item_id, body):
        """Appends the item unless this key sent it before; True when it is new."""
        key_id = hashlib.sha256(key.encode()).hexdigest()[:16]
        with self.lock:
            if (key_id, item_id) in self.seen[kind]: return False
            line = {"receivedAtUtc": datetime.now(timezone.utc).isoformat(), "keyId": key_id, "id": item_id, "body": body}
            with self.files[kind].open("a", encoding="utf-8") as out: out.write(json.dumps(line) + "\n")
            self.seen[kind].add((key_id, item_id))
            return True


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def reply(self, status, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        if status == 401: self.send_header("WWW-Authenticate", "Bearer")
        self.end_headers()
        self.wfile.write(data)

    def route(self):
        host = (self.headers.get("Host") or "").split(":")[0].lower()
        return host, self.path.split("?")[0]

    def do_GET(self):
        site = self.server.site
        target = self.route()
        if target == ("pelneno.com", "/downloads/companion/version.json"): self.reply(200, site["version"])
        elif target == ("updates.example", site["downloadPath"]):
            self.reply(200, site["download"], "application/octet-stream")
        elif target in POSTS: self.reply(405, {"error": "method_not_allowed"})
        else: self.reply(404, {"error": "not_found"})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        kind = POSTS.get(self.route())
        if kind is None: return self.reply(404, {"error": "not_found"})
        key = KEY.match(self.headers.get("Authorization") or "")
        if not key: return self.reply(401, {"error": "invalid_key"})
        try:
            item = json.loads(body)
            if item.get("schema_version") != 1: raise ValueError
            if kind == "samples":
                if not re.fullmatch(r"beacon-[A-Za-z0-9_-]{1,64}", item["beacon_id"]): raise ValueError
                item_id = hashlib.sha256(body).hexdigest()
            else: item_id = str(uuid.UUID(item["report_id"]))
        except (ValueError, KeyError, TypeError, AttributeError):
            return self.reply(400, {"error": "invalid_body"})
        new = self.server.store.keep(kind, key.group(1), item_id, item)
        if kind == "samples": self.reply(201 if new else 200, {"status": "accepted" if new else "already_accepted"})
        else: self.reply(201 if new else 200, {"report_id": item_id})


POSTS = {("reporting.example", SAMPLES): "samples", ("pelneno.example", REPORTS): "reports"}


def site(settings):
    """The version file and the stand-in download it describes, built from the settings."""
    version = settings["version"]
    download = (f"PelneNo Companion {version}: a lab stand-in for the installer download, not a program.\n").encode()
    path = f"/downloads/companion/PelneNo-Companion-{version}.exe"
    return {"downloadPath": path, "download": download, "version": {
        "schemaVersion": 1, "product": "PelneNo Companion", "version": version,
        "releaseNotes": settings["releaseNotes"], "downloadUrl": "https://updates.example" + path,
        "sha256": hashlib.sha256(download).hexdigest(), "bytes": len(download)}}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--address", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", required=True, help="PEM server certificate for the host names")
    parser.add_argument("--key", required=True, help="PEM private key of the certificate")
    parser.add_argument("--data", required=True, help="folder for what is accepted")
    parser.add_argument("--settings", default=str(Path(__file__).with_name("settings.json")))
    args = parser.parse_args()
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(args.cert, args.key)
    server = ThreadingHTTPServer((args.address, args.port), Handler)
    # The handshake runs on the request's thread, so a slow client cannot hold up accepting others.
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    server.site = site(json.loads(Path(args.settings).read_text(encoding="utf-8")))
    server.store = Store(Path(args.data))
    print(f"reporting stand-in on https://{args.address}:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
