"""Stand-in for the product's business endpoints (electronic specifications, table-beauty and
measurement-rule recents, measurement-rule list and catalogue, smart-quantity models, OCR, translation, book
titles, highway quotas) that 010_MiravikControls, 004_MiravikCommon, 007_MiravikLicense and
011_ClipWiseUDF call on MiravikInfo.Domain.

Not the real service. It answers from the files under <data>/business/ and keeps what users send
(pins, recent lists, uploaded models) under <data>/received/, computed from what is asked; it
checks no token, because the sign-in stand-in never issues one (every call site here but the
two highway-quota actions, which 011_ClipWiseUDF's 公路定额 asks without one, goes through
BusinessApiRequest, which refuses to send without a signed-in token, so the add-ins reach no
other endpoint here; they can be called directly, e.g. with curl).

    GET  serve/SpecificationsAPI.ashx?action=Get_Electronic_Specifications
             -> business/specifications.json, every ESURL made absolute on this server
    GET  serve/SpecificationsAPI.ashx?action=Get_Specifications_Top&UserId=N   -> {"data":[ESTop]}
    POST serve/SpecificationsAPI.ashx?action=Add_Specifications_Top|Update_Specifications_Top
             form UserId, ESId, TopState, Visits, FOTime -> kept per user
    GET  serve/BeautyModelAPI.ashx?action=Get_UserCollectionBeautyModel|Get_UserRecentBeautyModel&UserID=N
    POST serve/BeautyModelAPI.ashx?action=Update_UserCollectionBeautyModel|Update_UserRecentBeautyModel&UserID=N
    GET  serve/MetrologicalRulesAPI.ashx?action=Get_UserRecentlyVisitedRules&UserID=N
    POST serve/MetrologicalRulesAPI.ashx?action=Update_UserRecentlyVisitedRules&UserID=N
             the body is the comma-joined id list ("a,b,"), answered back as it was kept
    GET  api/Metrological/GetRulesList                -> {"data": business/metrological_rules.json}
    GET  serve/FunctionAPI.ashx?action=DownloadRuleJson&lastWriteTime=..&fileName=X.zip
             -> zip of business/X.json when that file is newer than lastWriteTime, else empty
    GET  serve/FunctionAPI.ashx?action=DownloadModel&fileName=X.zip[&userId=0]
             -> zip holding one .EMD: the model uploaded as X.zip, else business/models/MiravikModel.EMD
    POST serve/FunctionAPI.ashx?action=UploadUserModel  multipart "file" (zip of one .EMD) -> kept
    POST serve/OCRApi.ashx?action=GetUserOCRTotal|Image2Sheet -> the OCR service is unavailable here
    POST serve/TranslateApi.ashx?action=Translate       -> the translation service is unavailable here
    GET  SqliteDB/<name>.json                           -> business/SqliteDB/<name>.json
    POST serve/FunctionAPI.ashx?action=SeleDEZM         -> {"data":[{DEZMCode, DEZMName, UnitName, UnitRate}]}
    POST serve/FunctionAPI.ashx?action=WastageBasePrice -> {"StatusCode":200,"data":[{DEZMCode, GLJID, Wastage}]}
             both from business/highway_quota.json (a few sample highway quotas under their 8-digit
             codes with the consumption of each 工料机 ID; the amounts are examples, not a quota book)

Other FunctionAPI actions (SoftwareUpdate: update_api.py; the other quota queries) are not answered here.
"""
import datetime
import email.parser
import email.policy
import io
import json
import os
import re
import threading
import zipfile

_LOCK = threading.Lock()

_ROUTE = re.compile(
    r"^(?P<base>(?:/[^/]+)*?)/(?P<rest>"
    r"serve/specificationsapi\.ashx"
    r"|serve/beautymodelapi\.ashx"
    r"|serve/metrologicalrulesapi\.ashx"
    r"|serve/functionapi\.ashx"
    r"|serve/ocrapi\.ashx"
    r"|serve/translateapi\.ashx"
    r"|api/metrological/getruleslist"
    r"|sqlitedb/[^/]+\.json"
    r")$",
    re.IGNORECASE,
)

_OCR_UNAVAILABLE = "图片识别（OCR）服务暂不可用：本地替身服务器不提供文字识别。"
_TRANSLATE_UNAVAILABLE = "翻译服务暂不可用：本地替身服务器不提供机器翻译。"


def _json(status, value):
    return status, "application/json; charset=utf-8", json.dumps(value, ensure_ascii=False)


def _text(status, text):
    return status, "text/plain; charset=utf-8", text


def _business(req, *parts):
    return os.path.join(req.config.data, "business", *parts)


def _received(req, *parts):
    return os.path.join(req.config.data, "received", *parts)


def _read_json(path, default=None):
    if not os.path.isfile(path):
        return default
    with open(path, encoding="utf-8-sig") as f:
        return json.load(f)


def _write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as f:
        json.dump(value, f, ensure_ascii=False, indent=1)


def _user_id(req, *names):
    for name in names:
        for source in (req.query, req.form):
            value = source.get(name)
            if value is not None and value.strip().isdigit() and int(value) > 0:
                return int(value)
    return None


def _plain_name(name):
    """A bare file name (no folder part), or None."""
    if not name or name in (".", "..") or "/" in name or "\\" in name or "\0" in name:
        return None
    return name


def _base_url(req, base):
    host = req.headers.get("Host") or "127.0.0.1:%d" % req.config.port
    scheme = "https" if getattr(req.config, "tls", False) else "http"
    return "%s://%s%s/" % (scheme, host, base)


# ---------- electronic specifications ----------

def _catalogue(req, base):
    catalogue = _read_json(_business(req, "specifications.json"), {"data": []})
    root = _base_url(req, base)
    for group in catalogue.get("data") or []:
        for child in group.get("children") or []:
            url = child.get("ESURL") or ""
            if url and "://" not in url:
                child["ESURL"] = root + url.lstrip("/")
    return catalogue


def _catalogue_entry(catalogue, es_id):
    for group in catalogue.get("data") or []:
        for child in group.get("children") or []:
            if child.get("id") == es_id:
                return group.get("WorkCategory"), child
    return None, None


def _tops_path(req, user_id):
    return _received(req, "users", str(user_id), "specifications_top.json")


def _specifications(req, base):
    action = (req.query.get("action") or "").lower()
    if action == "get_electronic_specifications":
        return _json(200, _catalogue(req, base))

    user_id = _user_id(req, "UserId", "UserID")
    if user_id is None:
        return _json(400, {"success": False, "message": "UserId 缺失或无效。"})

    if action == "get_specifications_top":
        catalogue = _catalogue(req, base)
        with _LOCK:
            kept = _read_json(_tops_path(req, user_id), {})
        data = []
        for es_id, state in sorted(kept.items(), key=lambda kv: int(kv[0])):
            category, child = _catalogue_entry(catalogue, int(es_id))
            if child is None:
                continue  # an entry the catalogue no longer lists
            data.append({
                "ESId": int(es_id),
                "ESName": child.get("ESName"),
                "ESUrl": child.get("ESURL"),
                "WorksCategory": category,
                "TopState": state["TopState"],
                "Visits": state["Visits"],
                "FOTime": state["FOTime"],
            })
        return _json(200, {"data": data})

    if action in ("add_specifications_top", "update_specifications_top"):
        if req.method != "POST":
            return _text(405, "POST only")
        es_id = (req.form.get("ESId") or "").strip()
        if not es_id.isdigit() or _catalogue_entry(_catalogue(req, base), int(es_id))[1] is None:
            return _json(404, {"success": False, "message": "规范不存在。"})
        try:
            fo_time = datetime.datetime.strptime(req.form.get("FOTime") or "", "%Y-%m-%d %H:%M:%S")
        except ValueError:
            return _json(400, {"success": False, "message": "FOTime 格式应为 yyyy-MM-dd HH:mm:ss。"})
        top_state = req.form.get("TopState") or "0"
        visits = req.form.get("Visits") or "0"
        if top_state not in ("0", "1") or not visits.isdigit():
            return _json(400, {"success": False, "message": "TopState 或 Visits 无效。"})
        with _LOCK:
            path = _tops_path(req, user_id)
            kept = _read_json(path, {})
            exists = str(int(es_id)) in kept
            if action == "add_specifications_top" and exists:
                return _json(409, {"success": False, "message": "该规范已有置顶记录，请使用 Update_Specifications_Top。"})
            if action == "update_specifications_top" and not exists:
                return _json(404, {"success": False, "message": "该规范没有置顶记录，请使用 Add_Specifications_Top。"})
            kept[str(int(es_id))] = {"TopState": top_state, "Visits": visits,
                                     "FOTime": fo_time.strftime("%Y-%m-%dT%H:%M:%S")}
            _write_json(path, kept)
        return _json(200, {"success": True})

    return _json(400, {"success": False, "message": "未知操作。"})


# ---------- per-user id lists (table-beauty favourites/recents, recent measurement rules) ----------

_LISTS = {
    "serve/beautymodelapi.ashx": {
        "get_usercollectionbeautymodel": "beauty_collection",
        "update_usercollectionbeautymodel": "beauty_collection",
        "get_userrecentbeautymodel": "beauty_recent",
        "update_userrecentbeautymodel": "beauty_recent",
    },
    "serve/metrologicalrulesapi.ashx": {
        "get_userrecentlyvisitedrules": "metrological_recent",
        "update_userrecentlyvisitedrules": "metrological_recent",
    },
}


def _id_list(req, rest):
    action = (req.query.get("action") or "").lower()
    name = _LISTS[rest].get(action)
    if name is None:
        return _json(400, {"success": False, "message": "未知操作。"})
    user_id = _user_id(req, "UserID", "UserId")
    if user_id is None:
        return _text(400, "UserID 缺失或无效。")
    path = _received(req, "users", str(user_id), name + ".txt")
    if action.startswith("get_"):
        with _LOCK:
            if not os.path.isfile(path):
                return _text(200, "")
            with open(path, encoding="utf-8") as f:
                return _text(200, f.read())
    if req.method != "POST":
        return _text(405, "POST only")
    # The body is the raw list "a,b," (sent as form content but not as name=value pairs).
    items = [i.strip() for i in req.body.decode("utf-8", "replace").split(",") if i.strip()]
    text = "".join(i + "," for i in items)
    with _LOCK:
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, "w", encoding="utf-8") as f:
            f.write(text)
    return _text(200, text)


# ---------- measurement rules ----------

def _rules_list(req):
    rules = _read_json(_business(req, "metrological_rules.json"), [])
    return _json(200, {"data": rules})


def _zip_one(entry_name, data, when):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as z:
        info = zipfile.ZipInfo(entry_name, date_time=when.timetuple()[:6])
        info.compress_type = zipfile.ZIP_DEFLATED
        z.writestr(info, data)
    return buffer.getvalue()


def _download_rule_json(req):
    zip_name = _plain_name(req.query.get("fileName") or "")
    if zip_name is None or not zip_name.lower().endswith(".zip"):
        return _text(400, "fileName 无效。")
    json_name = zip_name[:-4] + ".json"
    path = _business(req, json_name)
    if not os.path.isfile(path):
        return _text(404, "没有该计量规则文件。")
    try:
        client_time = datetime.datetime.strptime(req.query.get("lastWriteTime") or "", "%Y-%m-%d %H:%M:%S")
    except ValueError:
        return _text(400, "lastWriteTime 格式应为 yyyy-MM-dd HH:mm:ss。")
    server_time = datetime.datetime.fromtimestamp(int(os.path.getmtime(path)))
    if server_time <= client_time:
        # Nothing newer: an empty body leaves the client's file as it is.
        return 200, "application/zip", b""
    with open(path, "rb") as f:
        return 200, "application/zip", _zip_one(json_name, f.read(), server_time)


# ---------- smart-quantity models ----------

_DEFAULT_MODEL = "MiravikModel.EMD"


def _download_model(req):
    zip_name = _plain_name(req.query.get("fileName") or "")
    if zip_name is None or not zip_name.lower().endswith(".zip"):
        return _text(400, "fileName 无效。")
    # userId=0 asks for the bundled default (recovery); otherwise a model the user uploaded under
    # the same archive name is returned, and the default when there is none.
    if req.query.get("userId") != "0":
        uploaded = _received(req, "models", zip_name)
        if os.path.isfile(uploaded):
            with open(uploaded, "rb") as f:
                return 200, "application/zip", f.read()
    path = _business(req, "models", _DEFAULT_MODEL)
    if not os.path.isfile(path):
        return _text(404, "没有默认模型。")
    with open(path, "rb") as f:
        data = f.read()
    when = datetime.datetime.fromtimestamp(int(os.path.getmtime(path)))
    return 200, "application/zip", _zip_one(_DEFAULT_MODEL, data, when)


def _multipart_file(req, field):
    ctype = req.headers.get("Content-Type", "")
    if "multipart/form-data" not in ctype:
        return None, None
    message = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(
        b"Content-Type: " + ctype.encode("latin-1") + b"\r\n\r\n" + req.body)
    for part in message.iter_parts():
        if part.get_param("name", header="content-disposition") == field and part.get_filename() is not None:
            return part.get_filename(), part.get_payload(decode=True) or b""
    return None, None


def _upload_user_model(req):
    if req.method != "POST":
        return _text(405, "POST only")
    filename, data = _multipart_file(req, "file")
    filename = _plain_name(filename or "")
    if filename is None or not filename.lower().endswith(".zip"):
        return _text(400, "未收到模型压缩包。")
    try:
        with zipfile.ZipFile(io.BytesIO(data)) as z:
            entries = [i for i in z.infolist() if not i.is_dir()]
            if len(entries) != 1 or not entries[0].filename.lower().endswith(".emd"):
                return _text(400, "模型压缩包应只含一个 .EMD 文件。")
            lines = z.read(entries[0]).decode("utf-8-sig", "replace").splitlines()
    except zipfile.BadZipFile:
        return _text(400, "模型压缩包无效。")
    first = next((l for l in lines if l.strip() and not l.startswith("#") and not l.startswith("//")), None)
    if first != "[MiravikModel]":
        return _text(400, "模型文件缺少 [MiravikModel] 文件头。")
    with _LOCK:
        folder = _received(req, "models")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, filename), "wb") as f:
            f.write(data)
    models = sum(1 for l in lines if l.lower().startswith("model"))
    return _text(200, "模型上传成功（%s，%d 个模型）。" % (filename, models))


# ---------- highway quotas (公路定额) ----------

def _highway_quota(req, action):
    quotas = _read_json(_business(req, "highway_quota.json"), [])
    if action == "seledezm":
        return _json(200, {"data": [{k: q.get(k, "") for k in ("DEZMCode", "DEZMName", "UnitName", "UnitRate")} for q in quotas]})
    # One row per quota and 工料机 ID: the client keys the consumption on DEZMCode + GLJID.
    rows = [{"DEZMCode": q["DEZMCode"], "GLJID": g["GLJID"], "Wastage": g["Wastage"]} for q in quotas for g in q.get("GLJ") or []]
    return _json(200, {"StatusCode": 200, "data": rows})


def _function_api(req):
    action = (req.query.get("action") or "").lower()
    if action == "downloadrulejson":
        return _download_rule_json(req)
    if action == "downloadmodel":
        return _download_model(req)
    if action == "uploadusermodel":
        return _upload_user_model(req)
    if action in ("seledezm", "wastagebaseprice"):
        return _highway_quota(req, action)
    return None  # SoftwareUpdate is update_api's; the other quota queries are not stood in for


# ---------- OCR (no recognition engine here) ----------

def _ocr(req):
    action = (req.query.get("action") or "").lower()
    if action == "getuserocrtotal":
        return _json(200, {"code": 0, "msg": _OCR_UNAVAILABLE})
    if action == "image2sheet":
        return _json(200, {"Success": False, "Message": _OCR_UNAVAILABLE, "Data": ""})
    return _json(400, {"code": 0, "msg": "未知操作。"})


def _sqlite_db_file(req, rest):
    name = _plain_name(rest.split("/", 1)[1])
    path = _business(req, "SqliteDB", name) if name else None
    if path is None or not os.path.isfile(path):
        return _text(404, "not found")
    with open(path, "rb") as f:
        return 200, "application/json; charset=utf-8", f.read()


def handle(req):
    m = _ROUTE.match(req.path)
    if not m:
        return None
    base, rest = m.group("base"), m.group("rest")
    key = rest.lower()
    if key == "serve/specificationsapi.ashx":
        return _specifications(req, base)
    if key in _LISTS:
        return _id_list(req, key)
    if key == "api/metrological/getruleslist":
        return _rules_list(req)
    if key == "serve/functionapi.ashx":
        return _function_api(req)
    if key == "serve/ocrapi.ashx":
        return _ocr(req)
    if key == "serve/translateapi.ashx":
        # No translation engine here: the reply the translator reads as a refusal, with the reason.
        return _json(200, {"Success": False, "Message": _TRANSLATE_UNAVAILABLE})
    if key.startswith("sqlitedb/"):
        return _sqlite_db_file(req, rest)
    return None
