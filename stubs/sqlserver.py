"""Stand-in for SQL Server, for the example and the tests: not a real database server.

python3 stubs/sqlserver.py PORT FILE listens on 127.0.0.1:PORT and speaks as much TDS as
System.Data.SqlClient needs (PRELOGIN without encryption, LOGIN7, SQL batches, attention).
Each batch's text runs on SQLite with the SQLite file FILE attached as schema Config; rows
come back as NVARCHAR columns and an SQLite error as a SQL Server error of class 16.
"""
import socketserver
import sqlite3
import struct
import sys

PRELOGIN, LOGIN7, SQL_BATCH, ATTENTION, REPLY = 0x12, 0x10, 0x01, 0x06, 0x04
DONE_ERROR, DONE_COUNT, DONE_ATTENTION = 0x02, 0x10, 0x20


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def done(status, count=0):
    return struct.pack("<BHHQ", 0xFD, status, 0xC1, count)


def login_ack():
    body = b"\x01" + bytes([0x74, 0x00, 0x00, 0x04]) + b_varchar("sqlite stand-in") + bytes(4)
    return struct.pack("<BH", 0xAD, len(body)) + body + done(0)


def error(message):
    text = message.encode("utf-16-le")
    body = (struct.pack("<iBBH", 50000, 1, 16, len(text) // 2) + text
            + b_varchar("stand-in") + b_varchar("") + struct.pack("<i", 1))
    return struct.pack("<BH", 0xAA, len(body)) + body + done(DONE_ERROR)


def result(cursor):
    if cursor.description is None:
        return done(DONE_COUNT, max(cursor.rowcount, 0))
    reply = bytearray(struct.pack("<BH", 0x81, len(cursor.description)))
    for column in cursor.description:
        reply += struct.pack("<IHBH", 0, 0x0001, 0xE7, 8000) + bytes([9, 4, 0xD0, 0, 0x34])
        reply += b_varchar(column[0])
    count = 0
    for row in cursor:
        reply.append(0xD1)
        for value in row:
            if value is None:
                reply += b"\xff\xff"
            else:
                text = str(value).encode("utf-16-le")
                reply += struct.pack("<H", len(text)) + text
        count += 1
    return reply + done(DONE_COUNT, count)


class Connection(socketserver.BaseRequestHandler):
    def handle(self):
        self.database = sqlite3.connect(":memory:", isolation_level=None)
        self.database.execute("ATTACH DATABASE ? AS Config", (self.server.file,))
        while True:
            message = self.read_message()
            if message is None:
                break
            kind, payload = message
            if kind == PRELOGIN:
                self.send(bytes([0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02]))
            elif kind == LOGIN7:
                self.send(login_ack())
            elif kind == SQL_BATCH:
                headers_length = struct.unpack_from("<I", payload)[0]
                self.send(self.run(payload[headers_length:].decode("utf-16-le")))
            elif kind == ATTENTION:
                self.send(done(DONE_ATTENTION))
        self.database.close()

    def run(self, sql):
        try:
            return result(self.database.execute(sql))
        except sqlite3.Error as e:
            return error(str(e))

    def read_exactly(self, size):
        data = bytearray()
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        payload = bytearray()
        while True:
            header = self.read_exactly(8)
            if header is None:
                return None
            kind, status, length = struct.unpack_from(">BBH", header)
            body = self.read_exactly(length - 8)
            if body is None:
                return None
            payload += body
            if status & 0x01:
                return kind, bytes(payload)

    def send(self, reply):
        for start in range(0, len(reply), 4088):
            part = reply[start:start + 4088]
            last = start + 4088 >= len(reply)
            header = struct.pack(">BBHHBB", REPLY, 0x01 if last else 0x00, len(part) + 8, 0, 1, 0)
            self.request.sendall(header + part)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True


if __name__ == "__main__":
    server = Server(("127.0.0.1", int(sys.argv[1])), Connection)
    server.file = sys.argv[2]
    print("SQL Server stand-in on 127.0.0.1,%s over %s" % (sys.argv[1], sys.argv[2]), flush=True)
    server.serve_forever()
