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
import xml.etree.ElementTree as ET
from email.parser import BytesParser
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


def wx_route(path):
    """A WeChat route: an unknown access_token gets WX_BAD_TOKEN, else fn(req, appid)."""
    def register(fn):
        ROUTES[path] = lambda req: fn(req, wx_app(req)) if wx_app(req) else WX_BAD_TOKEN
        return fn
    return register


def image_type(data):
    return "image/png" if data[:8] == b"\x89PNG\r\n\x1a\n" else "image/jpeg" if data[:3] == b"\xff\xd8\xff" else None


def wx_media(req, appid, kind):
    """Stores the first file part of a multipart post as media of the app."""
    msg = BytesParser().parsebytes(b"Content-Type: " + req.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + req.body)
    files = [p.get_payload(decode=True) for p in msg.get_payload() if p.get_filename()] if msg.is_multipart() else []
    if not files or not image_type(files[0]):
        return {"errcode": 40005, "errmsg": "invalid file type"}
    media_id = new_id()
    item = {"appid": appid, "kind": kind, "data": files[0], "url": f"http://{req.headers.get('Host')}/wx/media/{media_id}"}
    with LOCK:
        STATE.setdefault("media", {})[media_id] = item
        ROUTES["/wx/media/" + media_id] = lambda r: (200, image_type(item["data"]), item["data"])
    return {"media_id": media_id, "url": item["url"]}


def wx_known(appid, media_id, kind):
    item = STATE.setdefault("media", {}).get(media_id or "")
    return bool(item) and item["appid"] == appid and item["kind"] == kind


@wx_route("/cgi-bin/media/uploadimg")
def wx_uploadimg(req, appid):
    result = wx_media(req, appid, "img")
    return {"url": result["url"]} if "url" in result else result


@wx_route("/cgi-bin/material/add_material")
def wx_add_material(req, appid):
    if req.query.get("type") != "image":
        return {"errcode": 40004, "errmsg": "invalid media type"}
    return wx_media(req, appid, "image")


@wx_route("/cgi-bin/material/add_news")
def wx_add_news(req, appid):
    articles = req.json().get("articles") or []
    if not articles:
        return {"errcode": 44003, "errmsg": "empty news data"}
    if not all(wx_known(appid, a.get("thumb_media_id"), "image") for a in articles):
        return {"errcode": 40007, "errmsg": "invalid media_id"}
    media_id = new_id()
    with LOCK:
        STATE["media"][media_id] = {"appid": appid, "kind": "news", "articles": articles}
    return {"media_id": media_id}


@wx_route("/cgi-bin/message/mass/send")
def wx_mass_send(req, appid):
    body = req.json()
    if not isinstance(body.get("touser"), list) or not body["touser"]:
        return {"errcode": 40130, "errmsg": "invalid openid list size"}
    media_id = (body.get("mpnews") or {}).get("media_id")
    if body.get("msgtype") != "mpnews" or not wx_known(appid, media_id, "news"):
        return {"errcode": 40007, "errmsg": "invalid media_id"}
    with LOCK:
        mass = STATE.setdefault("mass", {})
        msg_id = 1000000001 + len(mass)
        mass[str(msg_id)] = {"appid": appid, "media_id": media_id, "touser": body["touser"], "status": "SENDING"}
    return {"errcode": 0, "errmsg": "send job submission success", "msg_id": msg_id, "msg_data_id": msg_id}


@wx_route("/cgi-bin/message/mass/get")
def wx_mass_get(req, appid):
    msg_id = str(req.json().get("msg_id"))
    msg = STATE.setdefault("mass", {}).get(msg_id)
    if not msg or msg["appid"] != appid:
        return {"errcode": 40008, "errmsg": "invalid msg_id"}
    msg["status"] = "SEND_SUCCESS"  # the send job has finished by the time it is asked about
    return {"msg_id": int(msg_id), "msg_status": msg["status"]}


@wx_route("/card/create")
def wx_card_create(req, appid):
    card = req.json().get("card") or {}
    base = (card.get(str(card.get("card_type", "")).lower()) or {}).get("base_info") or {}
    if not base.get("title"):
        return {"errcode": 47001, "errmsg": "data format error"}
    card_id = "p" + new_id()
    base["id"] = card_id
    with LOCK:
        STATE.setdefault("cards", {})[card_id] = {"appid": appid, "card": card}
    return {"errcode": 0, "errmsg": "ok", "card_id": card_id}


@wx_route("/card/batchget")
def wx_card_batchget(req, appid):
    body = req.json()
    offset, count = int(body.get("offset", 0)), int(body.get("count", 0))
    if not 0 < count <= 50:
        return {"errcode": 40097, "errmsg": "invalid args"}
    ids = [k for k, v in STATE.setdefault("cards", {}).items() if v["appid"] == appid]
    return {"errcode": 0, "errmsg": "ok", "card_id_list": ids[offset:offset + count], "total_num": len(ids)}


@wx_route("/card/get")
def wx_card_get(req, appid):
    card = STATE.setdefault("cards", {}).get(req.json().get("card_id") or "")
    if not card or card["appid"] != appid:
        return {"errcode": 40073, "errmsg": "invalid card id"}
    return {"errcode": 0, "errmsg": "ok", "card": card["card"]}



# ---- WeChat pay ----


def pay_sign(fields, key):
    text = "&".join(f"{k}={v}" for k, v in sorted(fields.items()) if k != "sign" and v) + "&key=" + key
    return hashlib.md5(text.encode("utf-8")).hexdigest().upper()


def pay_xml(**fields):
    root = ET.Element("xml")
    for k, v in fields.items():
        ET.SubElement(root, k).text = str(v)
    return 200, "text/xml", ET.tostring(root, encoding="utf-8")


@route("/pay/unifiedorder")
def pay_unifiedorder(req):
    try:
        fields = {e.tag: e.text or "" for e in ET.fromstring(req.body)}
    except ET.ParseError:
        return pay_xml(return_code="FAIL", return_msg="XML格式错误")
    key = STATE["mchs"].get(fields.get("mch_id"))
    if key is None:
        return pay_xml(return_code="FAIL", return_msg="mch_id不存在")
    if fields.get("sign") != pay_sign(fields, key):
        return pay_xml(return_code="FAIL", return_msg="签名错误")
    if fields.get("trade_type") == "JSAPI" and not fields.get("openid"):
        return pay_xml(return_code="FAIL", return_msg="JSAPI支付必须传openid")
    prepay_id = new_id("wx")
    with LOCK:
        STATE.setdefault("pay_orders", {})[fields.get("out_trade_no")] = dict(fields, prepay_id=prepay_id, paid=False)
    return pay_xml(return_code="SUCCESS", result_code="SUCCESS", trade_type=fields.get("trade_type"),
                   prepay_id=prepay_id, code_url="weixin://wxpay/bizpayurl?pr=" + prepay_id[-10:])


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
@route("/sms/send")
def sms_send(req):
    msg = req.json()
    phone = str(msg.get("Phone", ""))
    if len(phone) != 11 or not phone.isdigit() or not msg.get("Content"):
        return {"code": 1, "msg": "Phone (11 digits) and Content are required"}
    with LOCK:
        STATE.setdefault("sms", {}).setdefault(phone, []).append(msg["Content"])
    return {"code": 0, "msg": "ok"}


@route("/sms/sent")
def sms_sent(req):
    """What was sent to ?phone=, oldest first (read by the tests like a phone would)."""
    return {"code": 0, "sent": STATE.get("sms", {}).get(req.query.get("phone", ""), [])}


@route("/cgi-bin/ticket/getticket")
def wx_ticket(req):
    appid, kind = wx_app(req), req.query.get("type", "")
    if appid is None:
        return WX_BAD_TOKEN
    if kind != "jsapi":
        return {"errcode": 40097, "errmsg": "invalid args"}
    with LOCK:
        ticket = STATE.setdefault("tickets", {}).setdefault((appid, kind), new_id("tk"))
    return {"errcode": 0, "errmsg": "ok", "ticket": ticket, "expires_in": 7200}



# ---- image space (FileToZol) ----
@route("/zol/upload")
def zol_upload(req):
    if not req.body:
        return {"error": "empty file"}
    path = "/zol/file/" + new_id()
    with LOCK:
        STATE.setdefault("zol", {})[path] = {"name": req.query.get("name", ""), "data": req.body}
        ROUTES[path] = zol_file
    return {"url": f"http://{req.headers.get('Host', '127.0.0.1:8099')}{path}"}


def zol_file(req):
    data = STATE["zol"][req.path]["data"]
    return 200, image_type(data) or "application/octet-stream", data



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
