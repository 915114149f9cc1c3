#!/usr/bin/env python3
"""Stand-in for the outside servers this service calls, for running and testing on one machine.

It replaces, on 127.0.0.1:8099 (Web.config appSettings point each base URL here):
WeChat's official-account API (access tokens, jsapi tickets, media, news, mass send, cards),
WeChat pay (unifiedorder), the IM cloud's user-token API, the SMS gateway, the image space
behind FileToZol and the ERP's order endpoint. State is kept in memory; it checks what it is
given and never pays: a pay order becomes paid only through the service's own notify endpoint.
Python 3 standard library only. Apps, merchants and IM keys are given on the command line.
"""
import argparse
import hashlib
import json
import secrets
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROUTES = {}
LOCK = threading.Lock()
STATE = {"apps": {}, "tokens": {}, "mchs": {}, "im": {}}


def route(path):
    def register(fn):
        ROUTES[path] = fn
        return fn
    return register


class Request:
    def __init__(self, handler, path, query, body):
        self.handler, self.path, self.query, self.body = handler, path, query, body
        self.headers = handler.headers

    def json(self):
        return json.loads(self.body.decode("utf-8") or "{}")


def new_id(prefix=""):
    return prefix + secrets.token_hex(12)


# ---- WeChat official-account API ----
WX_BAD_TOKEN = {"errcode": 40001, "errmsg": "invalid credential, access_token is invalid or not latest"}


def wx_app(req):
    """The appid that the request's access_token was issued to, or None."""
    token = STATE["tokens"].get(req.query.get("access_token", ""))
    return token["appid"] if token and token["expires"] > time.time() else None


@route("/cgi-bin/token")
def wx_token(req):
    appid, secret = req.query.get("appid", ""), req.query.get("secret", "")
    if req.query.get("grant_type") != "client_credential":
        return {"errcode": 40002, "errmsg": "invalid grant_type"}
    if appid not in STATE["apps"]:
        return {"errcode": 40013, "errmsg": "invalid appid"}
    if STATE["apps"][appid] != secret:
        return {"errcode": 40125, "errmsg": "invalid appsecret"}
    token = new_id()
    with LOCK:
        STATE["tokens"][token] = {"appid": appid, "expires": time.time() + 7200}
    return {"access_token": token, "expires_in": 7200}


# ---- WeChat official-account API: tickets, media, news, mass send, cards ----


# ---- WeChat pay ----


# ---- IM cloud: user tokens (signature = sha1(secret + Nonce + Timestamp)) ----
@route("/im/user/getToken.json")
def im_token(req):
    key = req.headers.get("App-Key", "")
    secret = STATE["im"].get(key)
    expected = hashlib.sha1(f"{secret}{req.headers.get('Nonce', '')}{req.headers.get('Timestamp', '')}".encode()).hexdigest()
    if secret is None or req.headers.get("Signature") != expected:
        return {"code": 401, "errorMessage": "signature error"}
    form = {k: v[0] for k, v in urllib.parse.parse_qs(req.body.decode("utf-8")).items()}
    if not form.get("userId"):
        return {"code": 1002, "errorMessage": "userId is required"}
    with LOCK:
        token = STATE.setdefault("im_tokens", {}).setdefault((key, form["userId"]), new_id("im"))
    return {"code": 200, "userId": form["userId"], "token": token}


# ---- SMS gateway ----


# ---- image space (FileToZol) ----


# ---- ERP: present orders pushed by the service ----
@route("/erp/order")
def erp_order(req):
    order = req.json()
    if not order.get("CompanyCode") or not order.get("OrderCode") or not order.get("Goods"):
        return {"code": 1, "msg": "CompanyCode, OrderCode and Goods are required"}
    orders = STATE.setdefault("erp_orders", {})
    with LOCK:
        if order["OrderCode"] in orders:
            return {"code": 2, "msg": "order already received"}
        orders[order["OrderCode"]] = dict(order, ErpOrderCode="ERP" + str(len(orders) + 1).zfill(8))
    return {"code": 0, "OrderCode": orders[order["OrderCode"]]["ErpOrderCode"]}


class Handler(BaseHTTPRequestHandler):
    def handle_any(self):
        url = urllib.parse.urlsplit(self.path)
        query = {k: v[0] for k, v in urllib.parse.parse_qs(url.query).items()}
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        fn = ROUTES.get(url.path)
        if fn is None:
            return self.reply(404, "text/plain", b"not found")
        result = fn(Request(self, url.path, query, body))
        if isinstance(result, tuple):
            return self.reply(*result)
        self.reply(200, "application/json", json.dumps(result, ensure_ascii=False).encode("utf-8"))

    def reply(self, status, content_type, data):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = handle_any

    def log_message(self, fmt, *args):
        pass


def pairs(values):
    return dict(v.split(":", 1) for v in values or [])


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description=__doc__.split("\n")[0])
    parser.add_argument("--port", type=int, default=8099)
    parser.add_argument("--wechat-app", action="append", help="APPID:SECRET of an official account")
    parser.add_argument("--mch", action="append", help="MCHID:PAYKEY of a WeChat pay merchant")
    parser.add_argument("--im-app", action="append", help="APPKEY:SECRET of the IM cloud")
    args = parser.parse_args()
    STATE["apps"], STATE["mchs"], STATE["im"] = pairs(args.wechat_app), pairs(args.mch), pairs(args.im_app)
    ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
