#!/usr/bin/env python3
"""Stand-in for SQL Server (the GPLX database), for trying and testing the program here.

A small TDS 7.4 server of its own that hands the SQL on to SQLite: PRELOGIN (no encryption),
LOGIN7 (SQL logins given with --login; Windows authentication is refused), SQL batches, RPC calls
of sp_executesql, transaction manager requests (begin, commit, rollback) and results as
COLMETADATA, ROW and DONE tokens. SQLite errors come back as ERROR tokens. Text columns compare
ignoring case, as SQL Server's default collation does. Listens on 127.0.0.1 only.

    python3 stubs/sqlserver/tds_server.py --port 1433 --data gplx.sqlite --login appuser:secret

A new data file is created from sql/GPLX.sql.
"""
import argparse, os, re, socketserver, sqlite3, struct, threading

HERE = os.path.dirname(os.path.abspath(__file__))
SCHEMA = os.path.join(HERE, "..", "..", "sql", "GPLX.sql")
COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General_CI_AS
PACKET = 4096


def bvar(s):
    b = s.encode("utf-16-le")
    return bytes([len(s)]) + b


def usvar(s):
    return struct.pack("<H", len(s)) + s.encode("utf-16-le")


def envchange(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(status=0, count=None, cmd=0, token=0xFD):
    if count is not None:
        status |= 0x10
    return bytes([token]) + struct.pack("<HHQ", status, cmd, count or 0)


def error(number, msg, cls=16, state=1, server="GPLX-STUB"):
    body = struct.pack("<iBB", number, state, cls) + usvar(msg) + bvar(server) + bvar("") + struct.pack("<i", 1)
    return b"\xAA" + struct.pack("<H", len(body)) + body


def sql_to_sqlite(sql):
    """The few T-SQL spellings that SQLite writes otherwise."""
    sql = re.sub(r"(?i)\bN'", "'", sql)
    sql = re.sub(r"(?i)\bISNULL\s*\(", "IFNULL(", sql)
    sql = re.sub(r"(?i)\bGETDATE\s*\(\s*\)", "CURRENT_TIMESTAMP", sql)
    sql = re.sub(r"(?i)\b(N?VARCHAR|N?CHAR)\s*\(\s*(\d+|MAX)\s*\)", "TEXT COLLATE NOCASE", sql)
    return sql


class Reader:
    def __init__(self, data, pos=0):
        self.d, self.p = data, pos

    def take(self, n):
        v = self.d[self.p:self.p + n]
        if len(v) < n:
            raise ValueError("message too short")
        self.p += n
        return v

    def u8(self): return self.take(1)[0]
    def u16(self): return struct.unpack("<H", self.take(2))[0]
    def u32(self): return struct.unpack("<I", self.take(4))[0]
    def u64(self): return struct.unpack("<Q", self.take(8))[0]
    def bvarchar(self): return self.take(self.u8() * 2).decode("utf-16-le")
    def left(self): return self.p < len(self.d)

    def skip_all_headers(self):
        self.take(self.u32() - 4)

    def plp(self):
        total = self.u64()
        if total == 0xFFFFFFFFFFFFFFFF:
            return None
        out = b""
        while True:
            n = self.u32()
            if n == 0:
                return out
            out += self.take(n)

    def value(self):
        """One parameter value: TYPE_INFO, then the data."""
        t = self.u8()
        if t in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
            self.u8()
            n = self.u8()
            if n == 0:
                return None
            raw = self.take(n)
            if t == 0x6D:
                return struct.unpack("<d" if n == 8 else "<f", raw)[0]
            return int.from_bytes(raw, "little", signed=t != 0x68)
        if t in (0x38, 0x7F, 0x34, 0x30, 0x32):  # INT, BIGINT, SMALLINT, TINYINT, BIT
            n = {0x38: 4, 0x7F: 8, 0x34: 2, 0x30: 1, 0x32: 1}[t]
            return int.from_bytes(self.take(n), "little", signed=t not in (0x30, 0x32))
        if t in (0xE7, 0xEF, 0xA7, 0xAF, 0xA5, 0xAD):  # (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
            maxlen = self.u16()
            if t in (0xE7, 0xEF, 0xA7, 0xAF):
                self.take(5)
            raw = self.plp() if maxlen == 0xFFFF else self.take_len16()
            if raw is None or t in (0xA5, 0xAD):
                return raw
            return raw.decode("utf-16-le" if t in (0xE7, 0xEF) else "latin-1")
        if t in (0x63, 0x23, 0x22):  # NTEXT, TEXT, IMAGE
            self.u32()
            if t != 0x22:
                self.take(5)
            n = self.u32()
            if n == 0xFFFFFFFF:
                return None
            raw = self.take(n)
            return raw if t == 0x22 else raw.decode("utf-16-le" if t == 0x63 else "latin-1")
        raise ValueError("parameter type 0x%02X is not supported" % t)

    def take_len16(self):
        n = self.u16()
        return None if n == 0xFFFF else self.take(n)


def colmetadata_and_rows(names, rows):
    kinds = []
    for i in range(len(names)):
        vals = [r[i] for r in rows if r[i] is not None]
        if vals and all(isinstance(v, int) for v in vals):
            kinds.append("int")
        elif vals and all(isinstance(v, (int, float)) for v in vals):
            kinds.append("float")
        elif vals and all(isinstance(v, bytes) for v in vals):
            kinds.append("bytes")
        else:
            kinds.append("text")
    out = b"\x81" + struct.pack("<H", len(names))
    for name, k in zip(names, kinds):
        out += struct.pack("<IH", 0, 0x0001)
        out += {"int": b"\x26\x08", "float": b"\x6D\x08", "bytes": b"\xA5" + struct.pack("<H", 8000),
                "text": b"\xE7\xFF\xFF" + COLLATION}[k]
        out += bvar(name)
    for r in rows:
        out += b"\xD1"
        for v, k in zip(r, kinds):
            if k in ("int", "float"):
                out += b"\x00" if v is None else (b"\x08" + struct.pack("<q" if k == "int" else "<d", v))
            elif k == "bytes":
                out += b"\xFF\xFF" if v is None else struct.pack("<H", len(v)) + v
            elif v is None:
                out += b"\xFF" * 8
            else:
                b = str(v).encode("utf-16-le")
                out += struct.pack("<QI", len(b), len(b)) + b + (struct.pack("<I", 0) if b else b"")
    return out


class Handler(socketserver.BaseRequestHandler):
    def setup(self):
        self.db = None
        self.tran = 0

    def recv_exact(self, n):
        buf = b""
        while len(buf) < n:
            chunk = self.request.recv(n - len(buf))
            if not chunk:
                raise ConnectionError
            buf += chunk
        return buf

    def read_message(self):
        data, kind = b"", None
        while True:
            head = self.recv_exact(8)
            kind, status, length = head[0], head[1], struct.unpack(">H", head[2:4])[0]
            data += self.recv_exact(length - 8)
            if status & 0x01:
                return kind, data

    def send(self, payload, kind=0x04):
        pid = 1
        chunks = [payload[i:i + PACKET - 8] for i in range(0, len(payload), PACKET - 8)] or [b""]
        for i, c in enumerate(chunks):
            last = i == len(chunks) - 1
            self.request.sendall(struct.pack(">BBHHBB", kind, 1 if last else 0, len(c) + 8, 0, pid & 0xFF, 0) + c)
            pid += 1

    def handle(self):
        try:
            while True:
                kind, data = self.read_message()
                if kind == 0x12:
                    self.send(self.prelogin())
                elif kind == 0x10:
                    if not self.login(data):
                        return
                elif self.db is None:
                    return
                elif kind == 0x01:
                    r = Reader(data); r.skip_all_headers()
                    self.send(self.run(r.d[r.p:].decode("utf-16-le"), {}, False))
                elif kind == 0x03:
                    self.send(self.rpc(data))
                elif kind == 0x0E:
                    self.send(self.tm(data))
                elif kind == 0x06:
                    self.send(done(0x20))
        except (ConnectionError, OSError):
            pass
        finally:
            if self.db is not None:
                self.db.close()

    def prelogin(self):
        opts = [(0x00, bytes([16, 0, 0x07, 0xD0, 0, 0])), (0x01, b"\x02"), (0x02, b"\x00"), (0x03, b""), (0x04, b"\x00")]
        head, body, off = b"", b"", len(opts) * 5 + 1
        for tok, val in opts:
            head += struct.pack(">BHH", tok, off + len(body), len(val))
            body += val
        return head + b"\xFF" + body

    def login(self, data):
        def field(at):
            ib, cch = struct.unpack("<HH", data[at:at + 4])
            return data[ib:ib + cch * 2]
        user = field(40).decode("utf-16-le")
        pw = bytes((((b ^ 0xA5) << 4) & 0xF0) | ((b ^ 0xA5) >> 4) for b in field(44)).decode("utf-16-le")
        database = field(68).decode("utf-16-le") or self.server.database
        sspi = data[25] & 0x80 or struct.unpack("<H", data[80:82])[0]
        if sspi:
            self.send(error(18452, "Login failed. The login is from an untrusted domain and cannot be used with Integrated authentication.", 14) + done(0x02))
            return False
        if self.server.logins.get(user) != pw:
            self.send(error(18456, "Login failed for user '%s'." % user, 14) + done(0x02))
            return False
        if database.lower() != self.server.database.lower():
            self.send(error(4060, 'Cannot open database "%s" requested by the login. The login failed.' % database, 11)
                      + error(18456, "Login failed for user '%s'." % user, 14) + done(0x02))
            return False
        self.db = sqlite3.connect(self.server.data, isolation_level=None, timeout=10, check_same_thread=False)
        ack = b"\x01\x74\x00\x00\x04" + bvar("Microsoft SQL Server") + bytes([16, 0, 0x07, 0xD0])
        self.send(envchange(1, bvar(self.server.database), bvar("master"))
                  + envchange(7, b"\x05" + COLLATION, b"\x00")
                  + b"\xAD" + struct.pack("<H", len(ack)) + ack
                  + envchange(4, bvar(str(PACKET)), bvar(str(PACKET)))
                  + done())
        return True

    def run(self, sql, params, in_proc):
        """Runs one statement; its result tokens, with DONEINPROC inside an RPC."""
        token = 0xFF if in_proc else 0xFD
        more = 0x01 if in_proc else 0
        try:
            cur = self.db.execute(sql_to_sqlite(sql), {k.lstrip("@"): v for k, v in params.items()})
            if cur.description:
                rows = cur.fetchall()
                return colmetadata_and_rows([d[0] for d in cur.description], rows) + done(more, len(rows), 0xC1, token)
            return done(more, max(cur.rowcount, 0), 0xC5, token)
        except sqlite3.ProgrammingError as e:
            if "one statement" not in str(e):
                return error(50000, str(e)) + done(more | 0x02, token=token)
            self.db.executescript(sql_to_sqlite(sql))
            return done(more, token=token)
        except (sqlite3.Error, ValueError) as e:
            return error(50000, str(e)) + done(more | 0x02, token=token)

    def rpc(self, data):
        r = Reader(data); r.skip_all_headers()
        n = r.u16()
        proc = r.u16() if n == 0xFFFF else r.take(n * 2).decode("utf-16-le")
        r.u16()
        args = []
        try:
            while r.left():
                name = r.bvarchar(); r.u8()
                args.append((name, r.value()))
        except ValueError as e:
            return error(8016, str(e)) + done(0x02, token=0xFE)
        if proc not in (10, "sp_executesql") or not args:
            return error(2812, "Could not find stored procedure '%s'." % proc) + done(0x02, token=0xFE)
        out = self.run(args[0][1], dict(args[2:]), True)
        return out + b"\x79" + struct.pack("<i", 0) + done(0, token=0xFE)

    def tm(self, data):
        r = Reader(data); r.skip_all_headers()
        req = r.u16()
        try:
            if req == 5:
                self.db.execute("BEGIN")
                self.tran += 1
                return envchange(8, b"\x08" + struct.pack("<Q", self.tran), b"\x00") + done()
            if req in (7, 8):
                self.db.execute("COMMIT" if req == 7 else "ROLLBACK")
                return envchange(9 if req == 7 else 10, b"\x00", b"\x08" + struct.pack("<Q", self.tran)) + done()
        except sqlite3.Error as e:
            return error(3902, str(e)) + done(0x02)
        return error(50000, "transaction request %d is not supported" % req) + done(0x02)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    ap = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    ap.add_argument("--port", type=int, default=1433)
    ap.add_argument("--data", required=True, help="SQLite file; created from sql/GPLX.sql when new")
    ap.add_argument("--login", action="append", default=[], help="user:password (repeatable)")
    ap.add_argument("--database", default="GPLX_MOINHAT")
    a = ap.parse_args()
    if not os.path.exists(a.data):
        with open(SCHEMA, encoding="utf-8") as f:
            schema = re.sub(r"(?im)^\s*GO\s*$", "", f.read())
        con = sqlite3.connect(a.data)
        con.executescript(sql_to_sqlite(schema))
        con.close()
    srv = Server(("127.0.0.1", a.port), Handler)
    srv.data, srv.database = a.data, a.database
    srv.logins = dict(l.split(":", 1) for l in a.login)
    print("SQL Server stand-in on 127.0.0.1:%d, database %s, data %s" % (a.port, a.database, a.data), flush=True)
    srv.serve_forever()


if __name__ == "__main__":
    main()
