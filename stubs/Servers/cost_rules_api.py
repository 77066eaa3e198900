"""Stand-in for the product's electronic-specification list as 易造价 (012_EvvoTec) asks for it
without a sign-in token: the 规范下载 menu (RibbonUI.GetContent) posts to
serve/FunctionAPI.ashx?action=Get_Electronic_Specifications through CloundUrlMethod.SetClound.

Not the real service. It answers from <data>/business/specifications.json, the same catalogue
business_api.py serves to the signed-in specification menus, in the shape GetContent reads:

    POST serve/FunctionAPI.ashx?action=Get_Electronic_Specifications
         -> {"StatusCode":"200","data":[{"WorkCategory", "children":[{"ESName","ESURL"}]}]},
            every ESURL made absolute on this server; "0" when the catalogue holds no entry
"""
import json
import os
import re

_ROUTE = re.compile(r"^(?P<base>(?:/[^/]+)*?)/serve/functionapi\.ashx$", re.IGNORECASE)


def _specifications(req, base):
    path = os.path.join(req.config.data, "business", "specifications.json")
    groups = []
    if os.path.isfile(path):
        with open(path, encoding="utf-8-sig") as f:
            groups = json.load(f).get("data") or []
    host = req.headers.get("Host") or "127.0.0.1:%d" % req.config.port
    root = "%s://%s%s/" % ("https" if getattr(req.config, "tls", False) else "http", host, base)
    data = []
    for group in groups:
        children = [{"ESName": c.get("ESName"),
                     "ESURL": c.get("ESURL") if "://" in (c.get("ESURL") or "") else root + (c.get("ESURL") or "").lstrip("/")}
                    for c in group.get("children") or [] if c.get("ESName") and c.get("ESURL")]
        if children:
            data.append({"WorkCategory": group.get("WorkCategory"), "children": children})
    if not data:
        # GetContent reads "0" as "no list" and shows only its fixed entries.
        return 200, "text/plain; charset=utf-8", "0"
    return 200, "application/json; charset=utf-8", json.dumps({"StatusCode": "200", "data": data}, ensure_ascii=False)


def handle(req):
    m = _ROUTE.match(req.path)
    if not m or (req.query.get("action") or "").lower() != "get_electronic_specifications":
        return None
    return _specifications(req, m.group("base"))
