#!/usr/bin/env python3
"""Stand-in for the solveno.vn server (licence activation, sign-in, updates), on 127.0.0.1:443.

- POST /api/pm/kich-hoat: stands in for the licence server, so it always refuses and never makes
  a key.
- POST /api/pm/dang-nhap: a plain sign-in against the accounts given with --account
  user:password:Full Name; no keys.
- GET /api/pm/phien-ban/CapNhatBC2: the release given with --release FILE --version X.Y.Z, or
  none. Its signature (chuKy) is empty: the maker's signing key can't be had, so the program
  refuses the package at its signature check.
- GET /api/pm/tai/CapNhatBC2/<name>: the release file. GET /healthz: 200.

Start it through start.sh, which makes the certificate for solveno.vn and trusts it.
"""
import argparse, datetime, hashlib, json, os, secrets, ssl, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PREFIX = "/api/pm/tai/CapNhatBC2/"


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json; charset=utf-8"):
        data = body if isinstance(body, bytes) else json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def release(self):
        a = self.server.args
        if not a.release:
            return None
        with open(a.release, "rb") as f:
            data = f.read()
        return {"phienBan": a.version, "ngay": datetime.date.today().strftime("%d/%m/%Y"), "ghiChu": a.notes,
                "batBuoc": a.mandatory, "url": PREFIX + os.path.basename(a.release),
                "sha256": hashlib.sha256(data).hexdigest(), "kichThuoc": len(data), "chuKy": ""}

    def do_GET(self):
        a = self.server.args
        if self.path == "/healthz":
            self.reply(200, b"ok", "text/plain")
        elif self.path == "/api/pm/phien-ban/CapNhatBC2":
            self.reply(200, {"ok": True, "capNhat": self.release()})
        elif a.release and self.path == PREFIX + os.path.basename(a.release):
            with open(a.release, "rb") as f:
                self.reply(200, f.read(), "application/octet-stream")
        else:
            self.reply(404, {"ok": False, "loi": "Không tìm thấy."})

    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        except ValueError:
            return self.reply(400, {"ok": False, "loi": "Yêu cầu không hợp lệ."})
        if self.path == "/api/pm/kich-hoat":
            self.reply(200, {"ok": False, "loi": "Máy này chưa được solveno.vn duyệt (máy chủ thử nghiệm không cấp mã)."})
        elif self.path == "/api/pm/dang-nhap":
            acc = self.server.accounts.get(str(req.get("tenDangNhap", "")).lower())
            if acc is None or acc[1] != req.get("matKhau"):
                return self.reply(200, {"ok": False, "loi": "Sai tên đăng nhập hoặc mật khẩu."})
            now = int(time.time())
            self.reply(200, {"ok": True, "tenDangNhap": acc[0], "hoTen": acc[2], "ve": secrets.token_hex(16),
                             "hetHanNgoaiTuyen": now + 7 * 86400, "gioMayChu": now, "bot": self.server.args.bot,
                             "capNhat": self.release()})
        else:
            self.reply(404, {"ok": False, "loi": "Không tìm thấy."})


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=443)
    ap.add_argument("--cert", required=True)
    ap.add_argument("--key", required=True)
    ap.add_argument("--account", action="append", default=[], help="user:password:Full Name (repeatable)")
    ap.add_argument("--bot", default="solveno_bot")
    ap.add_argument("--release")
    ap.add_argument("--version", default="")
    ap.add_argument("--mandatory", action="store_true")
    ap.add_argument("--notes", default="")
    a = ap.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    srv.args = a
    srv.accounts = {}
    for acc in a.account:
        user, pw, name = (acc.split(":", 2) + [""])[:3]
        srv.accounts[user.lower()] = (user, pw, name)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(a.cert, a.key)
    srv.socket = ctx.wrap_socket(srv.socket, server_side=True)
    print("solveno.vn stand-in on https://127.0.0.1:%d" % a.port, flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
