#!/usr/bin/env python3
# Stand-in for SQL Server, which these machines lack: not the product's code and not a database engine.
# It speaks as much of TDS 7.4 as Mono's System.Data.SqlClient needs, takes any login, keeps its tables in
# SQLite (schema.sql beside it, rows from a JSON data file) and answers the one stored procedure that the
# site calls, [USP_SM_GetExamMarksUploadTemplate_N], sent as sp_executesql. Anything else answers a TDS error.
# Usage: python3 sqlserver.py PORT DATA_FILE      (DATA_FILE: {"Table": [{"Column": value, ...}, ...], ...})
import json, os, re, socketserver, sqlite3, struct, sys, threading

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
PACKET_SIZE = 4096


class SqlError(Exception):
    def __init__(self, number, message):
        Exception.__init__(self, message)
        self.number = number


def load(data_file):
    db = sqlite3.connect(":memory:", check_same_thread=False)
    with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "schema.sql")) as f:
        db.executescript(f.read())
    with open(data_file) as f:
        for table, rows in json.load(f).items():
            for row in rows:
                db.execute('INSERT INTO "%s" (%s) VALUES (%s)' % (table, ", ".join('"%s"' % c for c in row),
                                                                   ", ".join("?" * len(row))), list(row.values()))
    db.commit()
    return db


def marks_upload_template(db, exam_schedule_id, template_type, acd_year_id, user_id):
    # Result 1: StudentRegNo and a column per subject of the schedule, a row per student, marks empty.
    # Result 2: the schedule's ExamScheduleName. TemplateType and UserID do not change what it reads.
    schedule = "SELECT ExamScheduleID FROM ExamSchedule WHERE ExamScheduleID = ? AND ACDYearID = ?"
    keys = (exam_schedule_id, acd_year_id)
    subjects = [r[0] for r in db.execute("SELECT SubjectName FROM ExamScheduleSubject WHERE ExamScheduleID IN ("
                                         + schedule + ") ORDER BY rowid", keys)]
    students = db.execute("SELECT StudentRegNo FROM ExamScheduleStudent WHERE ExamScheduleID IN ("
                          + schedule + ") ORDER BY rowid", keys).fetchall()
    names = db.execute("SELECT ExamScheduleName FROM ExamSchedule WHERE ExamScheduleID = ? AND ACDYearID = ?",
                       keys).fetchall()
    return [(["StudentRegNo"] + subjects, [[r[0]] + [None] * len(subjects) for r in students]),
            (["ExamScheduleName"], names)]


PROCEDURES = {"USP_SM_GetExamMarksUploadTemplate_N": (marks_upload_template, 4)}


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def nvarchar(text):
    data = text.encode("utf-16-le")
    return struct.pack("<H", len(data)) + data


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(token, status, count=0):
    return struct.pack("<BHHQ", token, status, 0xC1 if status & 0x10 else 0, count)


def error(number, message):
    body = struct.pack("<iBB", number, 1, 16) + us_varchar(message) + b_varchar("stand-in") + b_varchar("") \
        + struct.pack("<i", 1)
    return struct.pack("<BH", 0xAA, len(body)) + body + done(0xFE, 0x0002)


def result_sets(sets):
    out = b""
    for i, (columns, rows) in enumerate(sets):
        out += struct.pack("<BH", 0x81, len(columns))
        for name in columns:
            out += struct.pack("<IHBH", 0, 0x0001, 0xE7, 8000) + COLLATION + b_varchar(name)
        for row in rows:
            out += b"\xD1" + b"".join(b"\xFF\xFF" if v is None else nvarchar(str(v)) for v in row)
        out += done(0xFF if i < len(sets) - 1 else 0xFE, 0x0011 if i < len(sets) - 1 else 0x0010, len(rows))
    return out


def read_nvarchar(buf, pos):
    # A parameter's TYPE_INFO and value; the site sends strings only (NVARCHAR, PLP when over 4000 characters).
    if buf[pos] != 0xE7:
        raise SqlError(8016, "The stand-in takes NVARCHAR parameters only (type 0x%02X)" % buf[pos])
    maxlen, = struct.unpack_from("<H", buf, pos + 1)
    pos += 8
    if maxlen != 0xFFFF:
        n, = struct.unpack_from("<H", buf, pos)
        if n == 0xFFFF:
            return None, pos + 2
        return buf[pos + 2:pos + 2 + n].decode("utf-16-le"), pos + 2 + n
    total, = struct.unpack_from("<Q", buf, pos)
    pos += 8
    if total == 0xFFFFFFFFFFFFFFFF:
        return None, pos
    data = b""
    while True:
        n, = struct.unpack_from("<I", buf, pos)
        data, pos = data + buf[pos + 4:pos + 4 + n], pos + 4 + n
        if n == 0:
            return data.decode("utf-16-le"), pos


def rpc(db, lock, buf):
    pos, = struct.unpack_from("<I", buf, 0)
    name_len, proc_id = struct.unpack_from("<HH", buf, pos)
    if name_len != 0xFFFF or proc_id != 10:     # only sp_executesql (proc id 10)
        name = buf[pos + 2:pos + 2 + 2 * name_len].decode("utf-16-le") if name_len != 0xFFFF else "#%d" % proc_id
        raise SqlError(2812, "Could not find stored procedure '%s'." % name)
    pos += 6
    values = []
    while pos < len(buf):
        name_len = buf[pos]
        name = buf[pos + 1:pos + 1 + 2 * name_len].decode("utf-16-le")
        value, pos = read_nvarchar(buf, pos + 2 + 2 * name_len)
        values.append((name, value))
    statement = values[0][1] if values else ""
    params = dict(values[2:])
    match = re.match(r"\s*EXEC(?:UTE)?\s+(\S+)((?:\s*@\w+\s*,?)*)\s*;?\s*$", statement, re.I)
    if not match:
        raise SqlError(102, "The stand-in runs EXEC of a procedure only.")
    proc_name = re.sub(r"^dbo\.", "", match.group(1).replace("[", "").replace("]", ""), flags=re.I)
    if proc_name not in PROCEDURES:
        raise SqlError(2812, "Could not find stored procedure '%s'." % match.group(1))
    proc, arity = PROCEDURES[proc_name]
    args = [params[a] for a in re.findall(r"@\w+", match.group(2)) if a in params]
    if len(args) != arity:
        raise SqlError(201, "Procedure '%s' expects %d parameters, %d given." % (proc_name, arity, len(args)))
    with lock:
        return result_sets(proc(db, *args))


class Handler(socketserver.BaseRequestHandler):
    def receive(self):
        kind, message = None, b""
        while True:
            header = self.read(8)
            if not header:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            message += self.read(length - 8)
            if status & 0x01:
                return kind, message

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                return b""
            data += chunk
        return data

    def send(self, payload):
        step = PACKET_SIZE - 8
        for i in range(0, max(len(payload), 1), step):
            part = payload[i:i + step]
            last = 0x01 if i + step >= len(payload) else 0x00
            self.request.sendall(struct.pack(">BBHHBB", 0x04, last, len(part) + 8, 0, 1, 0) + part)

    def handle(self):
        db, lock = self.server.db, self.server.lock
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:    # PRELOGIN: VERSION, ENCRYPTION = not supported
                self.send(struct.pack(">BHHBHHB", 0x00, 11, 6, 0x01, 17, 1, 0xFF) + bytes([15, 0, 0, 0, 0, 0, 0x02]))
            elif kind == 0x10:  # LOGIN7: any login; collation ENVCHANGE, LOGINACK, DONE
                ack = bytes([0x01, 0x74, 0x00, 0x00, 0x04]) + b_varchar("stand-in") + bytes([15, 0, 0, 0])
                self.send(struct.pack("<BHBB", 0xE3, 8, 7, 5) + COLLATION + b"\x00"
                          + struct.pack("<BH", 0xAD, len(ack)) + ack + done(0xFD, 0))
            elif kind == 0x06:  # ATTENTION
                self.send(done(0xFD, 0x0020))
            elif kind == 0x03:  # RPC
                try:
                    self.send(rpc(db, lock, message))
                except SqlError as e:
                    self.send(error(e.number, str(e)))
                except Exception as e:
                    self.send(error(50000, "%s: %s" % (type(e).__name__, e)))
            else:
                self.send(error(40000, "The stand-in answers stored procedure calls only."))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Handler)
    server.db, server.lock = load(sys.argv[2]), threading.Lock()
    server.serve_forever()
