"""Stand-in for the Word add-in's business endpoints (not the real service).

    POST serve/TranslateApi.ashx?action=Translate  body {sourceLanguage, targetLanguage, text}
         -> {"Success": false, "Message": ...}: translation is not offered here. The add-in's own code
            (text extraction, language choice, insertion of a result) runs before and after this call.
"""
import json
import re

_ROUTE = re.compile(r"^(?:/[^/]+)*?/serve/translateapi\.ashx$", re.IGNORECASE)

_UNAVAILABLE = "文本翻译服务暂不可用：本地替身服务器不提供翻译。"


def handle(req):
    if not _ROUTE.match(req.path):
        return None
    body = {"Success": False, "Message": _UNAVAILABLE, "Data": None}
    return 200, "application/json; charset=utf-8", json.dumps(body, ensure_ascii=False).encode("utf-8")
