"""Stand-in for the product's update service (006 Miravik.Update, and the add-ins' own check).

Not the real service: it answers the update check and serves packages from the folder given as
--packages, laid out as

    <packages>/<productKey>/<version>/<name>.zip       the package (one per version folder)
    <packages>/<productKey>/<version>/notes.txt        optional: the release notes (UpdateDescription)
    <packages>/<productKey>/<version>/release.json     optional: {"Publisher": .., "FileType": "0"|"1",
                                                       "Available": "2"} (defaults "", "0", "2")

    POST <base>/serve/FunctionAPI.ashx?action=SoftwareUpdate&productKey=K
        -> {"StatusCode":"200","data":[{newest version of K}]} or "data":[] when K has none
    GET  <base>/<productKey>/<version>/<name>.zip         the package bytes
    GET  <base>/<productKey>/<version>/<name>.zip.sha256  "<sha256>  <name>.zip", computed from the file

<base> may carry any path prefix (e.g. /app). Versions are the folder names (1 to 4 numbers).
"""
import hashlib
import json
import os
import re

VERSION = re.compile(r"^\d+(\.\d+){0,3}$")


def _packages_root(req):
    return os.path.realpath(getattr(req.config, "packages", None) or os.path.join(os.path.dirname(os.path.abspath(__file__)), "packages"))


def _versions(root, product_key):
    """(version tuple, version text, folder, zip name) of every version folder holding a zip, oldest first."""
    product_dir = os.path.join(root, product_key)
    if not product_key or "/" in product_key or "\\" in product_key or product_key in (".", "..") or not os.path.isdir(product_dir):
        return []
    found = []
    for name in os.listdir(product_dir):
        folder = os.path.join(product_dir, name)
        if not VERSION.match(name) or not os.path.isdir(folder):
            continue
        zips = sorted(f for f in os.listdir(folder) if f.lower().endswith(".zip") and os.path.isfile(os.path.join(folder, f)))
        if zips:
            found.append((tuple(int(p) for p in name.split(".")), name, folder, zips[0]))
    found.sort()
    return found


def _read_text(path):
    if not os.path.isfile(path):
        return None
    with open(path, "r", encoding="utf-8-sig") as f:
        return f.read()


def _software_update(req):
    root = _packages_root(req)
    product_key = req.query.get("productKey", "")
    versions = _versions(root, product_key)
    data = []
    if versions:
        _, version, folder, zip_name = versions[-1]
        release = json.loads(_read_text(os.path.join(folder, "release.json")) or "{}")
        notes = _read_text(os.path.join(folder, "notes.txt"))
        data.append({
            "Id": len(versions),
            "Version": version,
            "UpdateDescription": (notes if notes is not None else release.get("UpdateDescription", "")).strip(),
            "UpdateFiles": "%s/%s/%s" % (product_key, version, zip_name[:-len(".zip")]),
            "Available": str(release.get("Available", "2")),
            "Publisher": release.get("Publisher", ""),
            "FileType": str(release.get("FileType", "0")),
        })
    body = json.dumps({"StatusCode": "200", "data": data}, ensure_ascii=False)
    return 200, "application/json; charset=utf-8", body


def _package_file(req, relative):
    """The package file a request path names below any base prefix, kept inside the packages folder."""
    root = _packages_root(req)
    segments = [s for s in relative.split("/") if s]
    if any(s in (".", "..") for s in segments):
        return None
    for start in range(len(segments)):
        candidate = os.path.realpath(os.path.join(root, *segments[start:]))
        if candidate.startswith(root + os.sep) and os.path.isfile(candidate):
            return candidate
    return None


def handle(req):
    if req.path.endswith("/serve/FunctionAPI.ashx") and req.query.get("action") == "SoftwareUpdate":
        if req.method != "POST":
            return 405, "text/plain; charset=utf-8", "POST only"
        return _software_update(req)

    if req.method in ("GET", "HEAD") and req.path.lower().endswith(".zip.sha256"):
        path = _package_file(req, req.path[:-len(".sha256")])
        if path is None:
            return None
        digest = hashlib.sha256()
        with open(path, "rb") as f:
            for chunk in iter(lambda: f.read(1 << 16), b""):
                digest.update(chunk)
        return 200, "text/plain; charset=utf-8", "%s  %s\n" % (digest.hexdigest(), os.path.basename(path))

    if req.method in ("GET", "HEAD") and req.path.lower().endswith(".zip"):
        path = _package_file(req, req.path)
        if path is None:
            return None
        with open(path, "rb") as f:
            return 200, "application/zip", f.read()

    return None
