#!/usr/bin/env python3
"""Web stand-in for the hosts the program fetches from (one server, every name of stubs/web/hosts.txt).

It stands in for:
  * plain files, by Host and path from DATA_DIR/<host>/<path> (GET, HEAD, HTTP Range):
    the greeting list (dalvavel.example), the weather answer (api.open-meteo.com), the EOL map
    mirrors and their list (r2.object-store.example, pub-bucket.r2-dev.example, *.files-mirror.example),
    the safe-driving release, T map Auto pages (www.tmapmobility.com) and their files
    (r2.mapfiles.example), iNavi product photos, the guide pages, the app's installer
    (downloads.example), the Volkswagen map page (www.volkswagen.co.kr) and its archives and
    guides (navi.vwkr.co.kr);
  * Google Drive folders and downloads (drive.google.com/embeddedfolderview,
    drive.usercontent.google.com/download) from DATA_DIR/drive.google.com/folders/<folder id>/;
  * the chunked upload protocol of webhard-upload.ashx and bbreport-upload.ashx (probe, chunks,
    offsets, tab-separated answers) and webhard-stat.ashx;
  * r2-fetch.ashx (do=list|fetch|log): a bucket folder, fetching for real into it;
  * the admin phone-ring long poll (GET /ring/wait, rings posted to POST /ring/push).

Usage: server.py DATA_DIR [--bind 127.0.0.1] [--http 80] [--https 443 --cert CRT --key KEY]
                 [--ring-read-key K] [--ring-push-key K]
"""
import argparse
import hashlib
import html
import json
import mimetypes
import os
import re
import shutil
import ssl
import sys
import threading
import time
import urllib.parse
import urllib.request
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

UPLOAD_TOKEN = "YOUR_UPLOAD_TOKEN"      # the token the program's code sends
FETCH_TOKEN = "<fetch-token>"
BLOCKED = {".exe", ".bat", ".cmd", ".com", ".scr", ".pif", ".msi", ".vbs", ".js", ".jse",
           ".ps1", ".psm1", ".reg", ".dll", ".cpl", ".hta", ".jar", ".lnk"}
# endpoint -> (largest file, folder under the host where finished files go)
UPLOADS = {
    "/upload/webhard-upload.ashx": (10 * 1024 ** 3, "upload/files"),
    "/upload/bbreport-upload.ashx": (4 * 1024 ** 3, "upload/reports"),
}
R2_BUCKET = ("r2.mapfiles.example", "tmap")

ARGS = None
LOCK = threading.Lock()
RING = {"cond": threading.Condition(), "rings": [], "last": 0}


def data_path(*parts):
    p = os.path.realpath(os.path.join(ARGS.data, *parts))
    root = os.path.realpath(ARGS.data)
    if p != root and not p.startswith(root + os.sep):
        raise PermissionError(p)
    return p


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "dalvavel-web-stub"

    def setup(self):
        super().setup()
        if isinstance(self.request, ssl.SSLSocket):
            self.request.settimeout(30)
            self.request.do_handshake()   # here, in the request's own thread, not in accept()

    def log_message(self, fmt, *a):
        sys.stderr.write("%s %s %s\n" % (time.strftime("%H:%M:%S"), self.host(), fmt % a))

    # ---- small helpers -------------------------------------------------------------------
    def host(self):
        return (self.headers.get("Host") or "").split(":")[0].strip().lower()

    def split(self):
        u = urllib.parse.urlsplit(self.path)
        return urllib.parse.unquote(u.path), urllib.parse.parse_qs(u.query)

    def send(self, code, body=b"", ctype="text/plain; charset=utf-8", headers=None):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            out = bytearray()
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    self.rfile.readline()
                    return bytes(out)
                out += self.rfile.read(size)
                self.rfile.readline()
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def form(self):
        """multipart/form-data -> {name: bytes}; the file part also gives '__filename'."""
        raw = self.body()
        ctype = self.headers.get("Content-Type") or ""
        m = re.search(r'boundary="?([^";]+)"?', ctype)
        fields = {}
        if not m:
            for k, v in urllib.parse.parse_qs(raw.decode("utf-8", "replace")).items():
                fields[k] = v[0].encode("utf-8")
            return fields
        sep = b"--" + m.group(1).encode()
        for part in raw.split(sep)[1:]:
            if part.startswith(b"--"):
                break
            head, _, content = part.partition(b"\r\n\r\n")
            if content.endswith(b"\r\n"):
                content = content[:-2]
            head = head.decode("utf-8", "replace")
            name = re.search(r'[;\s]name="?([^";\r\n]+)"?', head)
            if not name:
                continue
            fields[name.group(1)] = content
            fn = re.search(r'filename="?([^";\r\n]+)"?', head)
            if fn:
                fields["__filename"] = fn.group(1).encode()
        return fields

    # ---- dispatch ------------------------------------------------------------------------
    def do_HEAD(self):
        self.do_GET()

    def do_GET(self):
        try:
            path, q = self.split()
            if path == "/_stub/ping":
                return self.send(200, "ok dalvavel-web-stub\n")
            if path == "/upload/webhard-stat.ashx":
                return self.stat()
            if path == "/upload/r2-fetch.ashx":
                return self.r2_fetch(q)
            if path == "/ring/wait":
                return self.ring_wait(q)
            if self.host() == "drive.google.com" and path == "/embeddedfolderview":
                return self.drive_folder(q.get("id", [""])[0])
            if self.host() == "drive.usercontent.google.com" and path == "/download":
                f = self.drive_ids().get(q.get("id", [""])[0])
                return self.file(f) if f else self.send(404, "no such file\n")
            return self.static(path)
        except PermissionError:
            self.send(403, "forbidden\n")
        except (BrokenPipeError, ConnectionResetError):
            pass

    def do_POST(self):
        try:
            path, _ = self.split()
            if path in UPLOADS:
                return self.upload(path)
            if path == "/ring/push":
                return self.ring_push()
            self.body()
            self.send(404, "not found\n")
        except (BrokenPipeError, ConnectionResetError):
            pass

    # ---- files ---------------------------------------------------------------------------
    def static(self, path):
        base = data_path(self.host(), path.lstrip("/"))
        for p in (base, os.path.join(base, "index.html"), base + ".json", base + ".html"):
            if os.path.isfile(p):
                return self.file(p)
        self.send(404, "not found\n")

    def file(self, p):
        size = os.path.getsize(p)
        ctype = mimetypes.guess_type(p)[0] or "application/octet-stream"
        if ctype.startswith("text/") or ctype == "application/json":
            ctype += "; charset=utf-8"
        start, end, code = 0, size - 1, 200
        rng = self.headers.get("Range")
        if rng:
            m = re.fullmatch(r"\s*bytes=(\d*)-(\d*)\s*", rng)
            if not m or (m.group(1) == "" and m.group(2) == ""):
                return self.send(416, "", headers={"Content-Range": "bytes */%d" % size})
            if m.group(1) == "":
                start = max(0, size - int(m.group(2)))
            else:
                start = int(m.group(1))
                if m.group(2):
                    end = min(end, int(m.group(2)))
            if start >= size or start > end:
                return self.send(416, "", headers={"Content-Range": "bytes */%d" % size})
            code = 206
        length = end - start + 1
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(length))
        self.send_header("Accept-Ranges", "bytes")
        if code == 206:
            self.send_header("Content-Range", "bytes %d-%d/%d" % (start, end, size))
        self.end_headers()
        if self.command == "HEAD":
            return
        with open(p, "rb") as f:
            f.seek(start)
            left = length
            while left > 0:
                buf = f.read(min(left, 1 << 20))
                if not buf:
                    break
                self.wfile.write(buf)
                left -= len(buf)

    # ---- Google Drive --------------------------------------------------------------------
    @staticmethod
    def item_id(rel):
        return hashlib.sha1(rel.encode("utf-8")).hexdigest()[:28]

    def drive_ids(self):
        """id -> file path (folders -> their directory), for every item under the folders tree."""
        root = data_path("drive.google.com", "folders")
        ids = {}
        for top in os.listdir(root) if os.path.isdir(root) else []:
            ids[top] = os.path.join(root, top)
            for d, dirs, files in os.walk(os.path.join(root, top)):
                for n in dirs + files:
                    full = os.path.join(d, n)
                    ids[self.item_id(os.path.relpath(full, root))] = full
        return ids

    def drive_folder(self, folder_id):
        folder = self.drive_ids().get(folder_id)
        if not folder or not os.path.isdir(folder):
            return self.send(404, "<html><body>no folder</body></html>", "text/html; charset=utf-8")
        root = data_path("drive.google.com", "folders")
        rows = []
        for n in sorted(os.listdir(folder)):
            full = os.path.join(folder, n)
            i = self.item_id(os.path.relpath(full, root))
            href = ("https://drive.google.com/drive/folders/%s" if os.path.isdir(full)
                    else "https://drive.google.com/file/d/%s/view?usp=drive_web") % i
            rows.append('<div class="flip-entry" id="entry-%s" tabindex="0"><a href="%s" target="_blank">'
                        '<div class="flip-entry-info"><div class="flip-entry-title">%s</div></div></a></div>'
                        % (i, href, html.escape(n)))
        page = '<html><body><div class="flip-entries">%s</div></body></html>' % "".join(rows)
        self.send(200, page, "text/html; charset=utf-8")

    # ---- chunked uploads -----------------------------------------------------------------
    def upload(self, endpoint):
        limit, store = UPLOADS[endpoint]
        f = self.form()
        val = lambda k: f.get(k, b"").decode("utf-8", "replace").strip()
        if val("token") != UPLOAD_TOKEN:
            return self.send(200, "err\tbad token")
        if not val("branch"):
            return self.send(200, "err\tno branch")
        uid = val("uid")
        if not uid or not re.fullmatch(r"[\w\-]{1,80}", uid):
            return self.send(200, "err\tno uid")
        part = data_path("_parts", endpoint.rsplit("/", 1)[1], uid + ".part")
        with LOCK:
            have = os.path.getsize(part) if os.path.isfile(part) else 0
            if val("op") == "probe":
                return self.send(200, "ok\t%d" % have)
            if val("op") != "chunk":
                return self.send(200, "err\tbad op")
            name = os.path.basename(val("name").replace("\\", "/"))
            if os.path.splitext(name)[1].lower() in BLOCKED:
                return self.send(200, "err\tblocked type")
            try:
                offset = int(val("offset"))
            except ValueError:
                return self.send(200, "err\tbad offset")
            if offset < 0:
                return self.send(200, "err\tbad offset")
            if "file" not in f:
                return self.send(200, "err\tno file")
            chunk, last = f["file"], val("last") == "1"
            if not chunk and not last:
                return self.send(200, "err\tno chunk")
            if offset != have:
                return self.send(200, "err\toffset\t%d" % have)
            if offset + len(chunk) > limit:
                return self.send(200, "err\ttoo big")
            if last and offset + len(chunk) == 0:
                return self.send(200, "err\tno file")
            os.makedirs(os.path.dirname(part), exist_ok=True)
            with open(part, "ab") as out:
                out.write(chunk)
            size = offset + len(chunk)
            if not last:
                return self.send(200, "ok\t%d" % size)
            stored = time.strftime("%Y%m%d-%H%M%S_") + (name or "file")
            dest = data_path(self.host(), store, stored)
            if os.path.exists(dest):
                return self.send(200, "err\tname taken")
            os.makedirs(os.path.dirname(dest), exist_ok=True)
            shutil.move(part, dest)
        url = "http://%s/%s/%s" % (self.host(), store, urllib.parse.quote(stored))
        self.send(200, "ok\t%s\t%d\t%s" % (url, size, stored))

    def stat(self):
        files_dir = data_path(self.host(), UPLOADS["/upload/webhard-upload.ashx"][1])
        parts_dir = data_path("_parts", "webhard-upload.ashx")
        sizes = lambda d: [os.path.getsize(os.path.join(d, n)) for n in os.listdir(d)] if os.path.isdir(d) else []
        du = shutil.disk_usage(ARGS.data)
        stored = sizes(files_dir)
        self.send(200, "ok\t%d\t%d\t%d\t%d\t%d" % (du.free, du.total, sum(stored), len(stored), sum(sizes(parts_dir))))

    # ---- r2-fetch ------------------------------------------------------------------------
    def r2_fetch(self, q):
        do, token = q.get("do", [""])[0], q.get("token", [""])[0]
        if token != FETCH_TOKEN:
            return self.send(200, "err\tbad token")
        bucket = data_path(*R2_BUCKET)
        log = data_path("_r2-fetch.log")
        if do == "list":
            os.makedirs(bucket, exist_ok=True)
            lines = ["%s\t%d" % (n, os.path.getsize(os.path.join(bucket, n)))
                     for n in sorted(os.listdir(bucket)) if os.path.isfile(os.path.join(bucket, n))]
            return self.send(200, "\n".join(lines) + ("\n" if lines else ""))
        if do == "log":
            text = open(log, encoding="utf-8").read() if os.path.isfile(log) else ""
            return self.send(200, "\n".join(text.splitlines()[-200:]) + "\n")
        if do != "fetch":
            return self.send(200, "err\tbad do")
        url = q.get("url", [""])[0]
        name = os.path.basename(urllib.parse.unquote(urllib.parse.urlsplit(url).path))
        if not url.lower().startswith(("http://", "https://")) or not name:
            result = "err\tbad url"
        else:
            try:
                os.makedirs(bucket, exist_ok=True)
                tmp = os.path.join(bucket, "." + name + ".part")
                req = urllib.request.Request(url, headers={"User-Agent": "Mozilla/5.0"})
                with urllib.request.urlopen(req, timeout=60) as r, open(tmp, "wb") as out:
                    shutil.copyfileobj(r, out)
                os.replace(tmp, os.path.join(bucket, name))
                result = "ok\t%s\t%d" % (name, os.path.getsize(os.path.join(bucket, name)))
            except Exception as e:  # the answer line carries the reason
                result = "err\t%s" % str(e).replace("\t", " ").replace("\n", " ")
        with LOCK, open(log, "a", encoding="utf-8") as lf:
            lf.write("%s\t%s\t%s\n" % (time.strftime("%Y-%m-%d %H:%M:%S"), url, result.replace("\t", " ")))
        self.send(200, result + "\n")

    # ---- phone ring ----------------------------------------------------------------------
    def ring_wait(self, q):
        if self.headers.get("X-Ring-Key") != ARGS.ring_read_key:
            return self.send(404, "not found\n")
        cond = RING["cond"]
        after = q.get("after", [None])[0]
        with cond:
            if after is None or not after.lstrip("-").isdigit():
                ans = {"id": RING["last"], "fresh": False}
            else:
                after = int(after)
                cond.wait_for(lambda: RING["last"] > after, timeout=ARGS.ring_hold)
                nxt = [r for r in RING["rings"] if r["id"] > after]
                if nxt:
                    r = nxt[0]
                    age = int(time.time() - r["at"])
                    ans = {"id": r["id"], "fresh": age <= 90, "name": r["name"], "num": r["num"], "ageSec": age}
                else:
                    ans = {"id": RING["last"], "fresh": False}
        self.send(200, json.dumps(ans, ensure_ascii=False), "application/json; charset=utf-8")

    def ring_push(self):
        raw = self.body()
        if self.headers.get("X-Ring-Key") != ARGS.ring_push_key:
            return self.send(404, "not found\n")
        try:
            j = json.loads(raw.decode("utf-8") or "{}")
        except ValueError:
            j = {k: v[0] for k, v in urllib.parse.parse_qs(raw.decode("utf-8", "replace")).items()}
        cond = RING["cond"]
        with cond:
            RING["last"] += 1
            RING["rings"].append({"id": RING["last"], "at": time.time(),
                                  "name": str(j.get("name", "")), "num": str(j.get("num", ""))})
            del RING["rings"][:-100]
            cond.notify_all()
            rid = RING["last"]
        self.send(200, json.dumps({"id": rid}), "application/json; charset=utf-8")


def main():
    global ARGS
    ap = argparse.ArgumentParser(description="web stand-in")
    ap.add_argument("data")
    ap.add_argument("--bind", default="127.0.0.1")
    ap.add_argument("--http", type=int, default=80)
    ap.add_argument("--https", type=int, default=443)
    ap.add_argument("--cert")
    ap.add_argument("--key")
    ap.add_argument("--ring-read-key", default="ring-read-key")
    ap.add_argument("--ring-push-key", default="ring-push-key")
    ap.add_argument("--ring-hold", type=float, default=30.0)
    ARGS = ap.parse_args()
    ARGS.data = os.path.abspath(ARGS.data)
    mimetypes.add_type("text/plain", ".ver")
    servers = [ThreadingHTTPServer((ARGS.bind, ARGS.http), Handler)]
    if ARGS.cert and ARGS.key and os.path.isfile(ARGS.cert):
        s = ThreadingHTTPServer((ARGS.bind, ARGS.https), Handler)
        ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        ctx.minimum_version = ssl.TLSVersion.TLSv1_2
        ctx.load_cert_chain(ARGS.cert, ARGS.key)
        s.socket = ctx.wrap_socket(s.socket, server_side=True, do_handshake_on_connect=False)
        servers.append(s)
    else:
        sys.stderr.write("no certificate given: HTTPS is off\n")
    for s in servers:
        s.daemon_threads = True
        threading.Thread(target=s.serve_forever, daemon=True).start()
    sys.stderr.write("web stand-in on %s (http %d%s), data %s\n"
                     % (ARGS.bind, ARGS.http, ", https %d" % ARGS.https if len(servers) > 1 else "", ARGS.data))
    try:
        while True:
            time.sleep(3600)
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
