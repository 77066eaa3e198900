"""Stand-in for the product's sign-in and licence server (OIDC account centre, UnifiedAuthHandler,
legacy AuthAPI) and for the usage-log and error-report endpoints that sit beside it.

Not the real service. The add-ins are pointed here through MIRAVIK_BROWSER_AUTH_BASE_URL (with
MIRAVIK_ALLOW_INSECURE_ACCOUNT_TEST=1 for plain http on 127.0.0.1). Sign-in and licence ALWAYS
refuse: discovery is published so that the desktop client can start its browser flow, but the
authorize page refuses and never redirects with a code, the key set is empty (no identity token
could ever be validated), the token endpoint answers invalid_grant, userinfo and every
api/account call answer 401 (but the public api/account/config, which cost_misc_api.py
answers), getpermissions grants no feature, checkpermission answers false and
each legacy AuthAPI.ashx account action answers the status its client reads as a refusal.
Nothing here issues a code, a token, a role or a licence.

Usage footprints (AuthAPI.ashx?action=Footprint_log_offline), usage events
(Api/UserEngagement/Collect) and error reports (LogApi.ashx?action=addexception) are received
and appended, one JSON line per request, to <data>/received/<name>.jsonl, so that a run can see
what was sent.
"""
import base64
import datetime
import email.parser
import email.policy
import hashlib
import html
import io
import json
import os
import re
import threading
import zipfile

_LOCK = threading.Lock()

# Paths are matched after any application prefix (e.g. "/app"), case-insensitively as IIS does.
_ROUTE = re.compile(
    r"^(?P<base>(?:/[^/]+)*?)/(?P<rest>"
    r"\.well-known/openid-configuration(?:/jwks)?"
    r"|connect/(?:authorize|token|userinfo|endsession|revocation)"
    r"|api/account/.+"
    r"|serve/unifiedauthhandler\.ashx"
    r"|serve/authapi\.ashx"
    r"|serve/logapi\.ashx"
    r"|api/userinfo/getuserrole"
    r"|api/userengagement/collect"
    r")$",
    re.IGNORECASE,
)


def _json(status, value, headers=None):
    return (status, "application/json; charset=utf-8", json.dumps(value, ensure_ascii=False), headers or {})


def _unauthorized():
    return _json(401, {"success": False, "message": "未登录或登录已失效。"},
                 {"WWW-Authenticate": 'Bearer error="invalid_token"'})


def _issuer(req, base):
    host = req.headers.get("Host") or "127.0.0.1:%d" % req.config.port
    scheme = "https" if getattr(req.config, "tls", False) else "http"
    return "%s://%s%s" % (scheme, host, base)


def _keep(req, name, record):
    folder = os.path.join(req.config.data, "received")
    record = dict(record)
    record["receivedAt"] = datetime.datetime.now().isoformat(timespec="seconds")
    record["path"] = req.path
    record["query"] = req.query
    record["bearer"] = (req.headers.get("Authorization") or "").startswith("Bearer ")
    with _LOCK:
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, name + ".jsonl"), "a", encoding="utf-8") as f:
            f.write(json.dumps(record, ensure_ascii=False) + "\n")


def _read_kept(req, name):
    path = os.path.join(req.config.data, "received", name + ".jsonl")
    if not os.path.exists(path):
        return []
    with open(path, encoding="utf-8") as f:
        return [json.loads(line) for line in f if line.strip()]


def _multipart_files(req):
    """The uploaded files of a multipart/form-data body: [(field, filename, bytes)]."""
    ctype = req.headers.get("Content-Type", "")
    if "multipart/form-data" not in ctype:
        return []
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + ctype.encode("latin-1") + b"\r\n\r\n" + req.body)
    files = []
    for part in message.iter_parts():
        filename = part.get_filename()
        if filename is not None:
            files.append((part.get_param("name", header="content-disposition"), filename,
                          part.get_payload(decode=True) or b""))
    return files


def _describe_file(field, filename, data):
    entry = {"field": field, "filename": filename, "size": len(data), "sha256": hashlib.sha256(data).hexdigest()}
    try:
        with zipfile.ZipFile(io.BytesIO(data)) as z:
            entry["entries"] = [{"name": n, "lines": z.read(n).decode("utf-8", "replace").splitlines()} for n in z.namelist()]
    except zipfile.BadZipFile:
        entry["base64"] = base64.b64encode(data).decode("ascii")
    return entry


def _body_json(req):
    try:
        return json.loads(req.body.decode("utf-8-sig")) if req.body else None
    except (ValueError, UnicodeDecodeError):
        return None


def _discovery(req, base):
    issuer = _issuer(req, base)
    return _json(200, {
        "issuer": issuer,
        "authorization_endpoint": issuer + "/connect/authorize",
        "token_endpoint": issuer + "/connect/token",
        "userinfo_endpoint": issuer + "/connect/userinfo",
        "end_session_endpoint": issuer + "/connect/endsession",
        "revocation_endpoint": issuer + "/connect/revocation",
        "jwks_uri": issuer + "/.well-known/openid-configuration/jwks",
        "scopes_supported": ["openid", "profile", "offline_access"],
        "response_types_supported": ["code"],
        "response_modes_supported": ["query"],
        "grant_types_supported": ["authorization_code", "refresh_token"],
        "subject_types_supported": ["public"],
        "id_token_signing_alg_values_supported": ["RS256"],
        "code_challenge_methods_supported": ["S256"],
        "token_endpoint_auth_methods_supported": ["none"],
    })


def _authorize_page(req):
    client = html.escape(req.query.get("client_id", ""))
    screen = req.query.get("screen", "")
    what = {"register": "注册", "reset": "重置密码"}.get(screen, "登录")
    page = ("<!doctype html><html lang=\"zh-CN\"><head><meta charset=\"utf-8\"><title>%s已拒绝</title></head>"
            "<body><h1>%s已拒绝</h1><p>这是登录中心的本地替身：它从不让任何账户登录，也不会返回授权码。</p>"
            "<p>客户端：%s</p><p>可以关闭此页。插件将保持未登录状态。</p></body></html>") % (what, what, client)
    return (400, "text/html; charset=utf-8", page, {"Cache-Control": "no-store"})


def _unified_auth(req):
    action = (req.query.get("action") or "").lower()
    if action == "getpermissions":
        # Every product gets the ordinary registered-user group with no feature and a past expiry.
        return _json(200, {
            "ProductCode": req.query.get("product", ""),
            "GroupCode": "ZCYH",
            "GroupName": "注册用户",
            "Authoritys": [],
            "ExpireTime": "2000-01-01T00:00:00",
        })
    if action == "checkpermission":
        return _json(200, {"hasPermission": False})
    if action == "refresh":
        return _unauthorized()
    return _json(400, {"success": False, "message": "未知操作。"})


def _legacy_auth(req):
    action = req.query.get("action") or ""
    if action.lower() == "footprint_log_offline":
        files = _multipart_files(req)
        _keep(req, "footprint_log_offline", {"files": [_describe_file(*f) for f in files]})
        if not files:
            return (400, "text/plain; charset=utf-8", "未收到文件。")
        return (200, "text/plain; charset=utf-8", "数据上传成功!")
    # Sign-in, registration, verification codes, password changes, invitation codes, events and
    # free uses all belong to the account service, which this stand-in refuses, each in the status
    # its client reads as a refusal: user_login takes 0 as signed in, the others take 1 as done.
    return _json(200, {"status": 1 if action.lower() == "user_login" else 0, "msg": "服务不可用"})


def _log_api(req):
    if (req.query.get("action") or "").lower() != "addexception":
        return _json(400, {"success": False, "message": "未知操作。"})
    body = _body_json(req)
    _keep(req, "addexception", {"report": body if body is not None else req.body.decode("utf-8", "replace")})
    return _json(200, {"success": True})


def _collect(req):
    body = _body_json(req)
    events = body.get("events") if isinstance(body, dict) else None
    if not isinstance(events, list):
        return _json(400, {"success": False, "message": "events 缺失。"})
    with _LOCK:
        seen = {e.get("EventId") for r in _read_kept(req, "usage_events") for e in r.get("events", [])}
    fresh = [e for e in events if isinstance(e, dict) and e.get("EventId") not in seen]
    _keep(req, "usage_events", {"events": fresh})
    return _json(200, {"success": True, "accepted": len(fresh), "duplicates": len(events) - len(fresh)})


def handle(req):
    m = _ROUTE.match(req.path)
    if not m:
        return None
    base, rest = m.group("base"), m.group("rest").lower()
    if rest == ".well-known/openid-configuration":
        return _discovery(req, base)
    if rest == ".well-known/openid-configuration/jwks":
        # No signing key is published, so no identity token can ever pass the client's check.
        return _json(200, {"keys": []})
    if rest == "connect/authorize":
        return _authorize_page(req)
    if rest == "connect/token":
        return (400, "application/json", '{"error":"invalid_grant"}', {"Cache-Control": "no-store"})
    if rest in ("connect/userinfo", "connect/endsession", "connect/revocation", "api/userinfo/getuserrole") \
            or (rest.startswith("api/account/") and rest != "api/account/config"):
        return _unauthorized()
    if rest == "serve/unifiedauthhandler.ashx":
        return _unified_auth(req)
    if rest == "serve/authapi.ashx":
        return _legacy_auth(req)
    if rest == "serve/logapi.ashx":
        return _log_api(req)
    if rest == "api/userengagement/collect":
        return _collect(req)
    return None
