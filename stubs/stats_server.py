#!/usr/bin/env python3
"""Stand-in for the statistics server (not the real one): a small local server for trying the
install report and the start-up version check.

It binds 127.0.0.1 only.
  POST .../install  records the report: prints it and appends it as one JSON line to the log file,
                    then answers {"ok": true}.
  POST .../check    answers ok with action "upgrade" when the version sent is below MIN_VERSION,
                    else action "none", with min_version and download_url.

Usage: python3 stubs/stats_server.py PORT MIN_VERSION DOWNLOAD_URL [LOG_FILE]
"""
import json
import re
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def version_parts(text):
    """Numeric parts of "v1.2.3-beta"; None when they cannot be read."""
    core = re.split(r"[-+]", (text or "").strip().lstrip("vV"), maxsplit=1)[0]
    try:
        return [int(p) for p in core.split(".")]
    except ValueError:
        return None


def below(version, minimum):
    a, b = version_parts(version), version_parts(minimum)
    if a is None or b is None:
        return False
    width = max(len(a), len(b))
    return a + [0] * (width - len(a)) < b + [0] * (width - len(b))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            body = {}
        path = self.path.rstrip("/")
        if path.endswith("/install"):
            line = json.dumps(body, ensure_ascii=False)
            print("install report:", line, flush=True)
            with open(LOG_FILE, "a", encoding="utf-8") as log:
                log.write(line + "\n")
            self.answer(200, {"ok": True})
        elif path.endswith("/check"):
            action = "upgrade" if below(body.get("version"), MIN_VERSION) else "none"
            print("version check:", body.get("version"), "->", action, flush=True)
            self.answer(200, {"ok": True, "action": action, "min_version": MIN_VERSION, "download_url": DOWNLOAD_URL})
        else:
            self.answer(404, {"ok": False})

    def answer(self, status, payload):
        data = json.dumps(payload).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    if len(sys.argv) < 4:
        sys.exit(__doc__)
    PORT, MIN_VERSION, DOWNLOAD_URL = int(sys.argv[1]), sys.argv[2], sys.argv[3]
    LOG_FILE = sys.argv[4] if len(sys.argv) > 4 else "install-reports.jsonl"
    print(f"stats stand-in on http://127.0.0.1:{PORT}/ (min version {MIN_VERSION})", flush=True)
    HTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
