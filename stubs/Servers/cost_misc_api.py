"""Stand-in for the two endpoints of the product's servers that 易造价 (012_EvvoTec/016_MelraTec)
reaches without a signed-in token, beside the ones business_api.py answers.

Not the real service. It answers from files under <data>/business/, computed from what is asked:

    GET  api/account/config      -> {"success": true, "data": {"costVisionBaseUrl": URL}}
             the account centre's public configuration that CostVisionWindow reads before it opens
             造价视界; URL is business/account_config.json's "costVisionPath" made absolute on this
             server (the page itself is the product's own site: the WebView2 stand-in only keeps
             its address)
    GET  SqliteDB/<key>.db       -> business/SqliteDB/<key>.db
             a book database of the 书库 (Books.DownloadDatabaseFile asks {httpUrl}SqliteDB/{key}.db)

Everything else under api/account/ stays with auth_api.py, which refuses it.
"""
import json
import os
import re

_ROUTE = re.compile(
    r"^(?P<base>(?:/[^/]+)*?)/(?P<rest>api/account/config|sqlitedb/[^/]+\.db)$",
    re.IGNORECASE,
)


def _json(status, value):
    return status, "application/json; charset=utf-8", json.dumps(value, ensure_ascii=False)


def _business(req, *parts):
    return os.path.join(req.config.data, "business", *parts)


def _account_config(req, base):
    path = _business(req, "account_config.json")
    config = {}
    if os.path.isfile(path):
        with open(path, encoding="utf-8-sig") as f:
            config = json.load(f)
    relative = (config.get("costVisionPath") or "").strip("/")
    if not relative:
        return _json(200, {"success": False, "message": "账号中心尚未配置造价视界地址。"})
    host = req.headers.get("Host") or "127.0.0.1:%d" % req.config.port
    scheme = "https" if getattr(req.config, "tls", False) else "http"
    url = "%s://%s%s/%s/" % (scheme, host, base, relative)
    return _json(200, {"success": True, "data": {"costVisionBaseUrl": url}})


def _book_database(req, rest):
    name = rest.split("/", 1)[1]
    if "\\" in name or "\0" in name or name.startswith("."):
        return 404, "text/plain; charset=utf-8", "not found"
    path = _business(req, "SqliteDB", name)
    if not os.path.isfile(path):
        return 404, "text/plain; charset=utf-8", "not found"
    with open(path, "rb") as f:
        return 200, "application/octet-stream", f.read()


def handle(req):
    m = _ROUTE.match(req.path)
    if not m:
        return None
    base, rest = m.group("base"), m.group("rest")
    if rest.lower() == "api/account/config":
        return _account_config(req, base)
    return _book_database(req, rest)
