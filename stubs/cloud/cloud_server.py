# A stand-in for the note service's cloud server (sticky-notes sync), for local runs and tests.
"""In-memory state, persisted as JSON (state.json) plus image files under --data DIR.

Usage: python3 stubs/cloud/cloud_server.py --port 8765 --data DIR --account EMAIL:PASSWORD:NICKNAME
"""
import argparse, hashlib, hmac, json, os, re, secrets, sys, threading, time, traceback, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

MESSAGES = {
    "invalid_request": "请求格式不正确。",
    "invalid_credentials": "邮箱或密码错误。",
    "refresh_reused": "登录凭据被重复使用，会话已注销，请重新登录。",
    "refresh_revoked": "登录凭据无效，请重新登录。",
    "refresh_expired": "登录已过期，请重新登录。",
    "session_revoked": "会话已注销，请重新登录。",
    "session_expired": "登录已失效，请重新登录。",
    "legacy_expired": "旧版登录已过期，请重新登录。",
    "already_upgraded": "该登录已升级过，请使用新的会话。",
    "invalid_cursor": "同步游标无效，请重新同步。",
    "invalid_id": "编号格式不正确。",
    "missing_image": "笔记引用的图片尚未上传。",
    "document_too_large": "笔记内容过大。",
    "image_too_large": "图片过大。",
    "hash_mismatch": "图片校验失败。",
    "length_required": "请求缺少长度信息。",
    "not_found": "未找到请求的内容。",
    "internal_error": "服务器内部错误。",
}
HEX64 = re.compile(r"[0-9a-f]{64}")
ROUTES = []
CFG = STORE = S = None

class ApiError(Exception):
    def __init__(self, status, code):
        super().__init__(code)
        self.status, self.code = status, code

def route(method, pattern):
    def deco(fn):
        ROUTES.append((method, re.compile(pattern), fn))
        return fn
    return deco

def now_iso():
    return datetime.now(timezone.utc).isoformat(timespec="milliseconds").replace("+00:00", "Z")

def hash_pw(password, salt=None):
    salt = salt or secrets.token_hex(16)
    return salt + "$" + hashlib.pbkdf2_hmac("sha256", password.encode(), bytes.fromhex(salt), 20000).hex()

def check_pw(password, stored):
    return hmac.compare_digest(hash_pw(password, stored.split("$")[0]), stored)

class Store:
    def __init__(self, data_dir):
        self.path = os.path.join(data_dir, "state.json")
        self.images = os.path.join(data_dir, "images")
        os.makedirs(self.images, exist_ok=True)
        self.lock = threading.RLock()
        self.s = {k: {} for k in ("users", "sessions", "access", "refresh", "notes", "seq",
                                  "uploads", "todos", "images")}
        if os.path.exists(self.path):
            with open(self.path, encoding="utf-8") as f:
                self.s.update(json.load(f))

    def save(self):
        old = time.time() - 86400  # forget tokens a day after they expired
        for table in ("access", "refresh"):
            for k in [k for k, v in self.s[table].items() if v["expiresAt"] < old]:
                del self.s[table][k]
        tmp = self.path + ".tmp"
        with open(tmp, "w", encoding="utf-8") as f:
            json.dump(self.s, f, ensure_ascii=False)
        os.replace(tmp, self.path)

    def add_account(self, email, password, nickname):
        user = next((u for u in self.s["users"].values() if u["email"] == email.lower()), None)
        if user is None:
            user = {"id": str(uuid.uuid4()), "email": email.lower()}
            self.s["users"][user["id"]] = user
        user.update(password=hash_pw(password), nickname=nickname)

# ---------- helpers ----------
def body_json(h):
    try:
        b = json.loads(h.body.decode("utf-8")) if h.body else {}
    except (UnicodeDecodeError, json.JSONDecodeError):
        raise ApiError(400, "invalid_request")
    if not isinstance(b, dict):
        raise ApiError(400, "invalid_request")
    return b

def req_str(b, *keys):
    vals = [b.get(k) for k in keys]
    if any(not isinstance(v, str) or not v for v in vals):
        raise ApiError(400, "invalid_request")
    return vals if len(vals) > 1 else vals[0]

def is_int(v):
    return isinstance(v, int) and not isinstance(v, bool)

def bearer(h):
    a = h.headers.get("Authorization", "")
    return a[7:].strip() if a[:7].lower() == "bearer " else None

def auth(h):
    rec = S["access"].get(bearer(h) or "")
    if not rec or rec["expiresAt"] <= time.time():
        raise ApiError(401, "session_expired")
    if rec.get("sessionId") and S["sessions"][rec["sessionId"]]["revoked"]:
        raise ApiError(401, "session_expired")
    return rec["userId"]

def find_user(email, password):
    user = next((u for u in S["users"].values() if u["email"] == email.strip().lower()), None)
    if user is None or not check_pw(password, user["password"]):
        raise ApiError(401, "invalid_credentials")
    return user

def new_session(user_id, device_name, device_id):
    sid = str(uuid.uuid4())
    S["sessions"][sid] = {"userId": user_id, "deviceName": device_name, "deviceId": device_id,
                          "createdAt": now_iso(), "revoked": False}
    return sid

def issue(sid):
    sess, t = S["sessions"][sid], time.time()
    user = S["users"][sess["userId"]]
    access, refresh = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
    S["access"][access] = {"userId": user["id"], "sessionId": sid, "kind": "access",
                           "expiresAt": t + CFG.access_lifetime}
    S["refresh"][refresh] = {"sessionId": sid, "expiresAt": t + CFG.refresh_lifetime,
                             "spent": False, "requestId": None, "answer": None}
    return {"user": {"id": user["id"], "email": user["email"], "nickname": user["nickname"],
                     "avatarId": "sheep"},
            "sessionId": sid, "accessToken": access, "expiresIn": CFG.access_lifetime,
            "refreshToken": refresh, "refreshExpiresIn": CFG.refresh_lifetime}

def parse_id(raw):
    try:
        return str(uuid.UUID(raw))
    except ValueError:
        raise ApiError(400, "invalid_id")

def parse_cursor(raw, uid):
    if raw is None or not re.fullmatch(r"\d{1,18}", raw) or int(raw) > S["seq"].get(uid, 0):
        raise ApiError(400, "invalid_cursor")
    return int(raw)

def qparam(query, name):
    v = query.get(name)
    return v[0] if v else None

def note_out(n):
    return {k: n[k] for k in ("id", "revision", "deletedAt", "conflictOf", "document")}

def bump(uid, note):
    S["seq"][uid] = S["seq"].get(uid, 0) + 1
    note["seq"] = S["seq"][uid]

# ---------- auth endpoints ----------
@route("POST", r"/auth/desktop/login")
def desktop_login(h, q):
    b = body_json(h)
    email, password, dname, did = req_str(b, "email", "password", "deviceName", "deviceId")
    return issue(new_session(find_user(email, password)["id"], dname, did))

@route("POST", r"/auth/desktop/refresh")
def desktop_refresh(h, q):
    b = body_json(h)
    token, rid = req_str(b, "refreshToken"), b.get("requestId")
    rec = S["refresh"].get(token)
    if rec is None:
        raise ApiError(401, "refresh_revoked")
    sess = S["sessions"][rec["sessionId"]]
    if sess["revoked"]:
        raise ApiError(401, "session_revoked")
    if rec["spent"]:
        if rid is not None and rid == rec["requestId"]:
            return rec["answer"]
        sess["revoked"] = True
        raise ApiError(401, "refresh_reused")
    if rec["expiresAt"] <= time.time():
        raise ApiError(401, "refresh_expired")
    answer = issue(rec["sessionId"])
    rec.update(spent=True, requestId=rid, answer=answer)
    return answer

@route("POST", r"/auth/login")
def legacy_login(h, q):
    b = body_json(h)
    user = find_user(*req_str(b, "email", "password"))
    token = secrets.token_urlsafe(32)
    S["access"][token] = {"userId": user["id"], "sessionId": None, "kind": "legacy",
                          "expiresAt": time.time() + CFG.legacy_lifetime, "upgrade": None}
    return {"token": token, "expiresIn": CFG.legacy_lifetime}

@route("POST", r"/auth/desktop/upgrade")
def desktop_upgrade(h, q):
    rec = S["access"].get(bearer(h) or "")
    if rec is None:
        raise ApiError(401, "session_expired")
    if rec["kind"] != "legacy":
        raise ApiError(400, "invalid_request")
    rid, dname, did = req_str(body_json(h), "requestId", "deviceName", "deviceId")
    if rec["upgrade"]:
        if rec["upgrade"]["requestId"] == rid:
            return rec["upgrade"]["answer"]
        raise ApiError(409, "already_upgraded")
    if rec["expiresAt"] <= time.time():
        raise ApiError(401, "legacy_expired")
    answer = issue(new_session(rec["userId"], dname, did))
    rec["upgrade"] = {"requestId": rid, "answer": answer}
    return answer

@route("POST", r"/auth/desktop/logout")
def desktop_logout(h, q):
    rec = S["refresh"].get(req_str(body_json(h), "refreshToken"))
    if rec:
        S["sessions"][rec["sessionId"]]["revoked"] = True
    return {"ok": True}

@route("POST", r"/auth/logout")
def legacy_logout(h, q):
    token = bearer(h)
    if not token:
        raise ApiError(401, "session_expired")
    rec = S["access"].pop(token, None)
    if rec and rec.get("sessionId"):
        S["sessions"][rec["sessionId"]]["revoked"] = True
    return {"ok": True}

# ---------- data endpoints ----------
@route("GET", r"/capabilities")
def capabilities(h, q):
    auth(h)
    return {"bootstrap": True, "todos": True}

@route("GET", r"/sync/bootstrap")
def bootstrap(h, q):
    uid = auth(h)
    raw_limit = qparam(q, "limit") or "50"
    if not re.fullmatch(r"\d{1,6}", raw_limit):
        raise ApiError(400, "invalid_request")
    limit = min(max(int(raw_limit), 1), 200)
    raw_cursor = qparam(q, "cursor")
    cursor = str(parse_cursor(raw_cursor, uid)) if raw_cursor is not None else str(S["seq"].get(uid, 0))
    after = (qparam(q, "after") or "").lower()
    live = sorted((n for n in S["notes"].get(uid, {}).values()
                   if n["deletedAt"] is None and n["id"] > after), key=lambda n: n["id"])
    page, more = live[:limit], len(live) > limit
    return {"cursor": cursor, "notes": [note_out(n) for n in page], "hasMore": more,
            "nextAfter": page[-1]["id"] if more else None}

@route("GET", r"/sync/changes")
def changes(h, q):
    uid = auth(h)
    cursor = parse_cursor(qparam(q, "cursor") or "0", uid)
    changed = sorted((n for n in S["notes"].get(uid, {}).values() if n["seq"] > cursor),
                     key=lambda n: n["seq"])
    page = changed[:200]
    return {"cursor": str(page[-1]["seq"] if page else cursor),
            "notes": [note_out(n) for n in page], "hasMore": len(changed) > 200}

def check_document(doc):
    if not isinstance(doc, dict) or not is_int(doc.get("themeId")) or not isinstance(doc.get("rtf"), str):
        raise ApiError(400, "invalid_request")
    images = doc.get("images", [])
    if not isinstance(images, list) or not all(isinstance(i, str) and HEX64.fullmatch(i.lower()) for i in images):
        raise ApiError(400, "invalid_request")
    return dict(doc, images=[i.lower() for i in images])

@route("PUT", r"/notes/([^/]+)")
def put_note(h, q, raw_id):
    uid = auth(h)
    nid = parse_id(raw_id)
    if h.too_large:
        raise ApiError(413, "document_too_large")
    b = body_json(h)
    upload_id = b.get("uploadId")
    uploads = S["uploads"].setdefault(uid, {})
    if isinstance(upload_id, str) and upload_id in uploads:
        return uploads[upload_id]
    base = b.get("baseRevision")
    if not is_int(base) or base < 0:
        raise ApiError(400, "invalid_request")
    doc = check_document(b.get("document"))
    owned = S["images"].get(uid, {})
    if any(i not in owned for i in doc["images"]):
        raise ApiError(400, "missing_image")
    notes = S["notes"].setdefault(uid, {})
    cur = notes.get(nid)
    if cur is not None and base == cur["revision"]:
        cur.update(revision=cur["revision"] + 1, deletedAt=None, document=doc)
        note = cur
    else:
        conflict = cur is not None
        note = {"id": str(uuid.uuid4()) if conflict else nid, "revision": 1, "deletedAt": None,
                "conflictOf": nid if conflict else None, "document": doc}
        notes[note["id"]] = note
    bump(uid, note)
    answer = note_out(note)
    if isinstance(upload_id, str) and upload_id:
        uploads[upload_id] = answer
    return answer

@route("DELETE", r"/notes/([^/]+)")
def delete_note(h, q, raw_id):
    uid = auth(h)
    note = S["notes"].get(uid, {}).get(parse_id(raw_id))
    if note is None:
        raise ApiError(404, "not_found")
    if note["deletedAt"] is None:
        note.update(deletedAt=now_iso(), revision=note["revision"] + 1)
        bump(uid, note)
    return note_out(note)

def check_sha(raw):
    sha = raw.lower()
    if not HEX64.fullmatch(sha):
        raise ApiError(400, "invalid_request")
    return sha

@route("PUT", r"/images/([^/]+)")
def put_image(h, q, raw):
    uid = auth(h)
    sha = check_sha(raw)
    if h.too_large:
        raise ApiError(413, "image_too_large")
    if hashlib.sha256(h.body).hexdigest() != sha:
        raise ApiError(400, "hash_mismatch")
    path = os.path.join(STORE.images, sha)
    if not os.path.exists(path):
        with open(path + ".tmp", "wb") as f:
            f.write(h.body)
        os.replace(path + ".tmp", path)
    S["images"].setdefault(uid, {})[sha] = True
    return {"ok": True}

@route("GET", r"/images/([^/]+)")
def get_image(h, q, raw):
    uid = auth(h)
    sha = check_sha(raw)
    path = os.path.join(STORE.images, sha)
    if sha not in S["images"].get(uid, {}) or not os.path.exists(path):
        raise ApiError(404, "not_found")
    with open(path, "rb") as f:
        return f.read()

@route("POST", r"/todos")
def post_todos(h, q):
    uid = auth(h)
    items = body_json(h).get("todos")
    if not isinstance(items, list) or not all(
            isinstance(t, dict) and isinstance(t.get("id"), str) and t["id"] and is_int(t.get("revision"))
            for t in items):
        raise ApiError(400, "invalid_request")
    store = S["todos"].setdefault(uid, {})
    for t in items:
        old = store.get(t["id"])
        if old is None or t["revision"] >= old["revision"]:
            store[t["id"]] = t
    return {"ok": True}

@route("GET", r"/todos")
def get_todos(h, q):
    return {"todos": list(S["todos"].get(auth(h), {}).values())}

# ---------- HTTP plumbing ----------
class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "NotesCloudStub/1.0"

    def log_message(self, fmt, *args):
        if CFG.verbose:
            sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    def do_GET(self): self.dispatch("GET")  # noqa: E704
    def do_POST(self): self.dispatch("POST")  # noqa: E704
    def do_PUT(self): self.dispatch("PUT")  # noqa: E704
    def do_DELETE(self): self.dispatch("DELETE")  # noqa: E704

    def read_body(self, path):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            self.close_connection = True
            raise ApiError(411, "length_required")
        try:
            length = int(self.headers.get("Content-Length") or 0)
        except ValueError:
            self.close_connection = True
            raise ApiError(400, "invalid_request")
        limit = CFG.max_image if path.startswith("/images/") else CFG.max_document
        self.too_large, parts, remaining = length > limit, [], length
        while remaining > 0:  # read it all, keeping it only when within the limit
            chunk = self.rfile.read(min(remaining, 1 << 16))
            if not chunk:
                break
            remaining -= len(chunk)
            if not self.too_large:
                parts.append(chunk)
        self.body = b"".join(parts)

    def dispatch(self, method):
        url = urlsplit(self.path)
        path = url.path.rstrip("/") or "/"
        try:
            self.read_body(path)
            for m, pattern, fn in ROUTES:
                match = pattern.fullmatch(path)
                if match and m == method:
                    with STORE.lock:
                        try:
                            result = fn(self, parse_qs(url.query), *match.groups())
                        finally:
                            if method != "GET":
                                STORE.save()
                    break
            else:
                raise ApiError(404, "not_found")
            if isinstance(result, bytes):
                self.reply(200, result, "application/octet-stream")
            else:
                self.reply_json(200, result)
        except ApiError as e:
            self.reply_json(e.status, {"error": e.code, "message": MESSAGES[e.code]})
        except Exception:
            traceback.print_exc()
            self.reply_json(500, {"error": "internal_error", "message": MESSAGES["internal_error"]})

    def reply_json(self, status, obj):
        self.reply(status, json.dumps(obj, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8")

    def reply(self, status, data, ctype):
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Cache-Control", "no-store")
        self.end_headers()
        self.wfile.write(data)

def parse_account(text):
    email, sep, rest = text.strip().partition(":")
    password, sep2, nickname = rest.rpartition(":")
    if not (sep and sep2 and email and password and nickname):
        raise argparse.ArgumentTypeError("account must be EMAIL:PASSWORD:NICKNAME: %r" % text.strip())
    return email, password, nickname

def main():
    global CFG, STORE, S
    p = argparse.ArgumentParser(description="Stand-in cloud server for the sticky-notes sync service.")
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--data", required=True, help="folder for state.json and images/")
    p.add_argument("--account", action="append", default=[], type=parse_account)
    p.add_argument("--accounts-file")
    p.add_argument("--access-lifetime", type=int, default=900)
    p.add_argument("--refresh-lifetime", type=int, default=30 * 86400)
    p.add_argument("--legacy-lifetime", type=int, default=3600)
    p.add_argument("--max-document", type=int, default=5 * 1024 * 1024)
    p.add_argument("--max-image", type=int, default=10 * 1024 * 1024)
    p.add_argument("--verbose", action="store_true")
    CFG = p.parse_args()
    accounts = list(CFG.account)
    if CFG.accounts_file:
        with open(CFG.accounts_file, encoding="utf-8") as f:
            try:
                accounts += [parse_account(line) for line in f if line.strip() and not line.startswith("#")]
            except argparse.ArgumentTypeError as e:
                p.error(str(e))
    STORE = Store(CFG.data)
    S = STORE.s
    for account in accounts:
        STORE.add_account(*account)
    STORE.save()
    server = ThreadingHTTPServer(("127.0.0.1", CFG.port), Handler)
    server.daemon_threads = True
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()

if __name__ == "__main__":
    main()
