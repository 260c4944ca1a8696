#!/usr/bin/env python3
"""Stand-in for the game's web portal (not the real server): the pages, the launch-token and
donation APIs and the launcher update files that the launcher talks to, on 127.0.0.1.
POST /stub/pay?orderId=... stands for the payment provider's notice: nothing else marks an order
paid. Each request is logged with its cache headers."""
import argparse, hashlib, html, json, math, os, secrets
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

SESSIONS = {"demo-session": {"username": "demo", "user_id": "1001", "gold": 0}}
GAME_SERVER, GAME_PORT = "127.0.0.1", 5555
ORDERS = {}


def last_values(text):
    return {k: v[-1] for k, v in parse_qs(text).items()}

START = """<html><head><title>Fairy Tail Awakened</title></head><body>
<a href="/game.html?token=demo-session">Играть (demo)</a>
<a href="fta://donate" target="_blank">Пополнить Gold</a>
</body></html>"""

GAME = """<html><head><title>Игра: {user}, {server}:{port}</title>
<script src="/js/game.js"></script><link rel="stylesheet" href="/css/game.css"></head><body>
<embed type="application/x-shockwave-flash" src="/Game.swf" width="1000" height="600">
<a href="fta://donate" target="donate">Пополнить Gold</a>
</body></html>"""


class Portal(BaseHTTPRequestHandler):
    def log_request(self, code="-", size="-"):
        h = self.headers
        print(self.command, self.path, code, "Cache-Control=%s Pragma=%s If-None-Match=%s If-Modified-Since=%s" % (
            h.get("Cache-Control"), h.get("Pragma"), h.get("If-None-Match"), h.get("If-Modified-Since")), flush=True)

    def send(self, status, body, kind="application/json"):
        if not isinstance(body, bytes):
            body = (json.dumps(body) if kind == "application/json" else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind + "; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def form(self):
        length = int(self.headers.get("Content-Length") or 0)
        return last_values(self.rfile.read(length).decode("utf-8"))

    def do_GET(self):
        url = urlsplit(self.path)
        query = last_values(url.query)
        if url.path == "/":
            return self.send(200, START, "text/html")
        if url.path == "/game.html":
            values = {k: html.escape(query.get(k, "?")) for k in ("user_id", "server", "port")}
            return self.send(200, GAME.format(user=values["user_id"], server=values["server"], port=values["port"]), "text/html")
        if url.path == "/api/donate/status":
            order = ORDERS.get(query.get("orderId"))
            if order is None:
                return self.send(404, {"message": "unknown order"})
            return self.send(200, {k: order[k] for k in ("orderId", "paid", "granted", "status")})
        if url.path == "/downloads/launcher-version.json" and args.update_version and args.installer:
            with open(args.installer, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            return self.send(200, {"Version": args.update_version, "Sha256": sha, "Mandatory": False,
                                   "InstallerUrl": "http://127.0.0.1:%d/downloads/%s" % (args.port, os.path.basename(args.installer)),
                                   "Notes": "Обновление со стенда портала."})
        if args.installer and url.path == "/downloads/" + os.path.basename(args.installer):
            with open(args.installer, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        if url.path.startswith("/downloads/"):
            return self.send(404, {"message": "not found"})
        return self.send(200, b"placeholder for " + url.path.encode("utf-8"), "application/octet-stream")

    def do_POST(self):
        url = urlsplit(self.path)
        fields = self.form()
        session = SESSIONS.get(fields.get("token", ""))
        if url.path == "/api/launch-token":
            if session is None:
                return self.send(401, {"ok": False, "message": "Сессия не найдена. Войдите на сайте заново."})
            return self.send(200, {"ok": True, "launch_token": secrets.token_hex(16), "token": fields["token"],
                                   "username": session["username"], "user_id": session["user_id"],
                                   "server": GAME_SERVER, "port": GAME_PORT})
        if url.path == "/api/donate/create":
            if session is None:
                return self.send(401, {"message": "unknown session"})
            amount = int(fields.get("amount", "0"))
            order_id = secrets.token_hex(8)
            ORDERS[order_id] = {"orderId": order_id, "token": fields["token"], "package": fields.get("package"),
                                "gold": math.ceil(amount * 23 / 10), "paid": False, "granted": False, "status": "NEW"}
            return self.send(200, {"orderId": order_id, "paid": False,
                                   "paymentUrl": "https://pay-test.tbank.ru/pay?orderId=" + order_id})
        if url.path == "/stub/pay":
            order = ORDERS.get(last_values(url.query).get("orderId"))
            if order is None:
                return self.send(404, {"message": "unknown order"})
            if not order["paid"]:
                SESSIONS[order["token"]]["gold"] += order["gold"]
                order.update(paid=True, granted=True, status="CONFIRMED")
            return self.send(200, {"orderId": order["orderId"], "status": order["status"],
                                   "gold": SESSIONS[order["token"]]["gold"]})
        return self.send(404, {"message": "not found"})


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--update-version")
    parser.add_argument("--installer")
    args = parser.parse_args()
    print("portal stand-in on http://127.0.0.1:%d" % args.port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", args.port), Portal).serve_forever()
