#!/usr/bin/env python3
"""Stand-in for the maker's account centre (不周山工坊账号, Cloud.cs) -- not the real service.

Answers only the calls Cloud makes, from state kept in memory: password login, SMS code send and login,
and each account's data slot per app (X-App-Id) at /v1/data with revisions (409 on a stale base_revision).
The "SMS" is a line `sms <phone> <code>` on stdout. The first line printed is `listening <port>`.
Point the app at it with ELTEREN_CLOUD_URL=http://127.0.0.1:<port>.

  python3 stubs/account-center.py [--port 0] [--user PHONE:USERNAME:PASSWORD[:NICKNAME]]... [--token-ttl SECONDS]
"""
import argparse, json, secrets, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

users, tokens, codes, data = [], {}, {}, {}   # user dicts; token -> (uid, expiry); phone -> (code, expiry); (uid, app) -> (rev, payload)
lock = threading.Lock()


def add_user(phone, username, password, nickname):
    u = {"id": len(users) + 1, "phone": phone, "username": username, "password": password, "nickname": nickname}
    users.append(u)
    return u


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *a):
        pass

    def reply(self, status, obj):
        body = json.dumps(obj, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        try:
            b = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
            return b if isinstance(b, dict) else None
        except ValueError:
            return None

    def signed_in(self, u):
        token = secrets.token_urlsafe(24)
        tokens[token] = (u["id"], time.time() + args.token_ttl)
        self.reply(200, {"token": token, "user": {k: u[k] for k in ("id", "phone", "username", "nickname")}})

    def slot(self):
        auth = self.headers.get("Authorization", "")
        t = tokens.get(auth[7:]) if auth.startswith("Bearer ") else None
        return (t[0], self.headers.get("X-App-Id", "")) if t and t[1] > time.time() else None

    def do_POST(self):
        b = self.body()
        if b is None:
            return self.reply(400, {"detail": "请求体不是 JSON 对象"})
        with lock:
            if self.path == "/v1/auth/password/login":
                key = "phone" if "phone" in b else "username"
                u = next((u for u in users if b.get(key) and u[key] == b.get(key)), None)
                if u is None or not u["password"] or u["password"] != b.get("password"):
                    return self.reply(401, {"detail": "账号或密码不对"})
                return self.signed_in(u)
            if self.path == "/v1/auth/sms/send":
                phone = str(b.get("phone", ""))
                if len(phone) != 11 or not phone.isdigit():
                    return self.reply(400, {"detail": "手机号不对"})
                codes[phone] = ("%06d" % secrets.randbelow(10 ** 6), time.time() + 300)
                print("sms", phone, codes[phone][0], flush=True)
                return self.reply(200, {"sent": True})
            if self.path == "/v1/auth/sms/login":
                phone, issued = str(b.get("phone", "")), codes.get(str(b.get("phone", "")))
                if not issued or issued[0] != str(b.get("code")) or issued[1] < time.time():
                    return self.reply(400, {"detail": "验证码不对或已过期"})
                del codes[phone]   # a code works once; a new phone becomes a new account
                return self.signed_in(next((u for u in users if u["phone"] == phone), None) or add_user(phone, None, None, None))
        self.reply(404, {"detail": "没有这个接口"})

    def do_GET(self):
        if self.path != "/v1/data":
            return self.reply(404, {"detail": "没有这个接口"})
        with lock:
            slot = self.slot()
            if slot is None:
                return self.reply(401, {"detail": "登录已失效"})
            rev, payload = data.get(slot, (0, None))
            self.reply(200, {"revision": rev, "payload": payload})

    def do_PUT(self):
        if self.path != "/v1/data":
            return self.reply(404, {"detail": "没有这个接口"})
        b = self.body()
        with lock:
            slot = self.slot()
            if slot is None:
                return self.reply(401, {"detail": "登录已失效"})
            if b is None or "payload" not in b:
                return self.reply(400, {"detail": "缺 payload"})
            rev = data.get(slot, (0, None))[0]
            if b.get("base_revision") != rev:
                return self.reply(409, {"detail": "云端有更新的数据", "conflict": {"revision": rev}})
            data[slot] = (rev + 1, b["payload"])
            self.reply(200, {"revision": rev + 1})


ap = argparse.ArgumentParser()
ap.add_argument("--port", type=int, default=0)
ap.add_argument("--user", action="append", default=[])
ap.add_argument("--token-ttl", type=float, default=30 * 86400)
args = ap.parse_args()
for spec in args.user:
    phone, username, password, *nick = spec.split(":")
    add_user(phone or None, username or None, password, nick[0] if nick else None)
server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
print("listening", server.server_address[1], flush=True)
server.serve_forever()
