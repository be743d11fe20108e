#!/usr/bin/env python3
"""Stand-in for SQL Server, which these machines can't run: it is not SQL Server.

It serves on 127.0.0.1 the TDS 7.4 that Mono's System.Data.SqlClient sends, without encryption:
PRELOGIN, LOGIN7, SQL batches and RPC (sp_executesql and stored procedures by name), and carries
out on an SQLite database the T-SQL that StatsGenerator sends, and no more. One SQLite connection
serves every session, a request at a time; a transaction does not outlive the request that began it.

    python3 stubs/sqlserver/tds_server.py --port N [--db FILE] sql/StatsGenerator.sql [more .sql]
"""
import argparse
import datetime
import decimal
import re
import socketserver
import sqlite3
import struct
import sys
import threading

# T-SQL, read as tokens and written again as SQLite.

TOKEN = re.compile(r"""(?P<space>\s+|--[^\n]*|/\*.*?\*/)|(?P<string>[Nn]?'(?:[^']|'')*')
    |(?P<name>\[[^\]]*\]|[A-Za-z_#][\w$#]*)|(?P<param>@\w+)|(?P<number>\d+(?:\.\d*)?)
    |(?P<op><>|!=|>=|<=|.)""", re.S | re.X)
STARTERS = {'select', 'insert', 'update', 'delete', 'begin', 'commit', 'rollback', 'create', 'drop', 'alter'}
FUNCTIONS = {'stuff', 'convert', 'format', 'datediff', 'getdate', 'concat'}
CURCMD = {'select': 0xC1, 'insert': 0xC3, 'delete': 0xC4, 'update': 0xC5}


class SqlError(Exception):
    pass


def is_procedure(tokens):
    words = [text.lower() for kind, text in tokens[:2]]
    return words[:1] == ['create'] and words[1:] in (['proc'], ['procedure'])


def ends_statement(current, text, word):
    """Whether a token outside parentheses ends the statement so far: a semicolon, or a statement
    keyword other than the SELECT of INSERT ... SELECT or of a UNION."""
    if not current or is_procedure(current):
        return False
    if word == 'select':
        return (current[0][1].lower() not in ('insert', 'create')
                and current[-1][1].lower() not in ('union', 'all', 'except', 'intersect'))
    return text == ';' or word in STARTERS


def statements(sql):
    """Splits a batch into statements, each a list of (kind, text) tokens. CREATE PROCEDURE takes
    the rest of the batch, as in T-SQL."""
    result, current, depth = [], [], 0
    for match in TOKEN.finditer(sql):
        kind, text = match.lastgroup, match.group()
        if kind == 'space':
            continue
        if depth == 0 and ends_statement(current, text, text.lower() if kind == 'name' else ''):
            result.append(current)
            current = []
        depth += (text == '(') - (text == ')') if kind == 'op' else 0
        if text != ';' or is_procedure(current):
            current.append((kind, text))
    return result + [current] if current else result


def translate(tokens):
    out, returning, i = [], '', 0
    while i < len(tokens):
        kind, text = tokens[i]
        low = text.lower()
        following = [t.lower() for k, t in tokens[i + 1:i + 4]] + ['', '', '']
        if kind == 'string' and text[0] in 'Nn':
            text = text[1:]
        elif kind == 'param':
            text = low
        elif kind == 'name' and following[0] == '(' and low in FUNCTIONS:
            text = 'tsql_' + low
            if low in ('convert', 'datediff') and tokens[i + 2][0] == 'name' and following[2] == ',':
                out += [text, '(', "'%s'" % following[1]]
                i += 3
                continue
        elif kind == 'name' and low == 'output' and following[0] == 'inserted':
            i += 1
            columns = []
            while tokens[i][1].lower() not in ('values', 'select'):
                if tokens[i][0] == 'name' and tokens[i][1].lower() != 'inserted':
                    columns.append(tokens[i][1])
                i += 1
            returning = ' RETURNING ' + ', '.join(columns)
            continue
        elif kind == 'name' and low in ('decimal', 'numeric') and following[0] == '(' and following[2] == ',':
            text = 'DECIMAL_' + tokens[i + 4][1]  # keeps the scale for the converters below
        elif kind == 'name' and low == 'identity':
            out[-1] = 'INTEGER PRIMARY KEY AUTOINCREMENT'
            i += 6 if following[0] == '(' else 1
            continue
        elif kind == 'name' and low in ('nvarchar', 'varchar', 'nchar', 'char') and tokens[0][1].lower() == 'create':
            # Text compares ignoring case, as in SQL Server's default collation; (max) has no SQLite form.
            sized = following[0] == '('
            out += [text] + ([t for k, t in tokens[i + 1:i + 4]] if sized and following[1] != 'max' else []) + ['COLLATE', 'NOCASE']
            i += 4 if sized else 1
            continue
        elif low == '(' and following[0] == ')' and [text.lower() for text in out[-1:]] == ['in']:
            raise SqlError("Incorrect syntax near ')'.")
        out.append(text)
        i += 1
    return ' '.join(out) + returning


# The T-SQL functions that the project's queries call, on SQLite's values.

DATE = re.compile(r'(?:(\d{4})-?(\d\d)-?(\d\d)|(\d{1,2})/(\d{1,2})/(\d{4}))'
                  r'(?:[ T]+(\d{1,2}):(\d\d)(?::(\d\d)(?:[:.](\d{1,3}))?)?)?$')


def to_datetime(value):
    match = DATE.match(str(value).strip())
    if not match:
        raise ValueError('Conversion failed when converting date and/or time from character string.')
    year, month, day, month2, day2, year2, hour, minute, second, ms = match.groups()
    return datetime.datetime(int(year or year2), int(month or month2), int(day or day2), int(hour or 0),
                             int(minute or 0), int(second or 0), int((ms or '0').ljust(3, '0')) * 1000)


def datetime_text(value):
    return value.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (value.microsecond // 1000)


def tsql_stuff(text, start, length, insert):
    if text is None or start is None or length is None:
        return None
    text = str(text)
    if start <= 0 or start > len(text) or length < 0:
        return None
    return text[:start - 1] + (insert or '') + text[start - 1 + length:]


def tsql_convert(kind, value):
    if kind != 'datetime':
        raise ValueError('CONVERT to %s is not supported.' % kind)
    return None if value is None else datetime_text(to_datetime(value))


def tsql_format(value, pattern):
    if value is None:
        return None
    value = to_datetime(value)
    parts = {'yyyy': '%04d' % value.year, 'yy': '%02d' % (value.year % 100), 'MM': '%02d' % value.month,
             'dd': '%02d' % value.day, 'HH': '%02d' % value.hour, 'mm': '%02d' % value.minute,
             'ss': '%02d' % value.second, 'fff': '%03d' % (value.microsecond // 1000)}
    return re.sub('yyyy|yy|MM|dd|HH|mm|ss|fff', lambda m: parts[m.group()], pattern)


def tsql_datediff(part, start, end):
    if part not in ('day', 'dd', 'd'):
        raise ValueError('DATEDIFF by %s is not supported.' % part)
    if start is None or end is None:
        return None
    return (to_datetime(end).date() - to_datetime(start).date()).days


def tsql_concat(*values):
    return ''.join('' if value is None else str(value) for value in values)


class Int32(int):
    pass


class Int64(int):
    pass


for declared, convert in [('INT', Int32), ('INTEGER', Int32), ('BIGINT', Int64), ('BIT', lambda text: bool(int(float(text))))] + [
        ('DECIMAL_%d' % scale, lambda text, scale=scale: decimal.Decimal(text).quantize(decimal.Decimal(1).scaleb(-scale)))
        for scale in range(39)]:
    sqlite3.register_converter(declared, lambda raw, convert=convert: convert(raw.decode()))

lock = threading.Lock()
procedures = {}
database = None


def open_database(path):
    global database
    database = sqlite3.connect(path, detect_types=sqlite3.PARSE_DECLTYPES, isolation_level=None,
                               check_same_thread=False)
    for name, function in (('tsql_stuff', tsql_stuff), ('tsql_convert', tsql_convert), ('tsql_format', tsql_format),
                           ('tsql_datediff', tsql_datediff), ('tsql_getdate', lambda: datetime_text(datetime.datetime.now())),
                           ('tsql_concat', tsql_concat)):
        database.create_function(name, -1, function)


def execute(tokens, params):
    """Runs one statement; gives its columns (None when it returns no rows), rows, count and
    TDS command number."""
    if is_procedure(tokens):
        body = next(i for i, (kind, text) in enumerate(tokens) if kind == 'name' and text.lower() == 'as')
        head = [(kind, text) for kind, text in tokens[2:body] if kind in ('name', 'param')]
        declared = [text[1:].lower() for kind, text in head if kind == 'param']
        name = head[next((i for i, (kind, text) in enumerate(head) if kind == 'param'), len(head)) - 1][1]
        procedures[name.strip('[]').lower()] = (declared, ' '.join(text for kind, text in tokens[body + 1:]))
        return None, [], 0, 0
    try:
        cursor = database.execute(translate(tokens), params)
        rows = cursor.fetchall()
    except (sqlite3.Error, sqlite3.Warning, ValueError) as e:
        raise SqlError(str(e))
    columns = [d[0] for d in cursor.description] if cursor.description else None
    return columns, rows, len(rows) if columns else max(cursor.rowcount, 0), CURCMD.get(tokens[0][1].lower(), 0)


# TDS: tokens written and read.

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])
DONE_MORE, DONE_ERROR, DONE_COUNT = 0x01, 0x02, 0x10


def b_varchar(text):
    encoded = text.encode('utf-16-le')
    return bytes([len(encoded) // 2]) + encoded


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def envchange(kind, new, old):
    return token(0xE3, bytes([kind]) + new + old)


def done(kind, status, curcmd, count):
    return struct.pack('<BHHQ', kind, status, curcmd, count)


def error(message):
    encoded = message.encode('utf-16-le')
    return token(0xAA, struct.pack('<iBBH', 50000, 1, 16, len(encoded) // 2) + encoded + b_varchar('stand-in')
                 + b_varchar('') + struct.pack('<i', 1))


def rank(value):
    if isinstance(value, bool):
        return 0
    if isinstance(value, int):
        return 2 if isinstance(value, Int64) or not -2 ** 31 <= value < 2 ** 31 else 1
    return 3 if isinstance(value, decimal.Decimal) else 4 if isinstance(value, float) else 5


def column_type(values):
    """A result column's type from its values: bit, int, bigint, decimal, float or nvarchar
    (nvarchar(max) when a value passes 4,000 characters)."""
    kind = max((rank(value) for value in values), default=5)
    scale = min(max([-decimal.Decimal(v).as_tuple().exponent for v in values] + [0]), 38) if kind == 3 else 0
    plp = kind == 5 and any(len(str(value).encode('utf-16-le')) > 8000 for value in values)
    return kind, scale, plp


FIXED = {0: (0x68, '<B?'), 1: (0x26, '<Bi'), 2: (0x26, '<Bq'), 4: (0x6D, '<Bd')}


def type_info(kind, scale, plp):
    if kind == 3:
        return bytes([0x6A, 17, 38, scale])
    if kind == 5:
        return b'\xe7' + struct.pack('<H', 0xFFFF if plp else 8000) + COLLATION
    return bytes([FIXED[kind][0], struct.calcsize(FIXED[kind][1]) - 1])


def encode(kind, scale, plp, value):
    if kind == 5:
        if value is None:
            return b'\xff' * (8 if plp else 2)
        text = str(value).encode('utf-16-le')
        if not plp:
            return struct.pack('<H', len(text)) + text
        return struct.pack('<Q', len(text)) + (struct.pack('<I', len(text)) + text if text else b'') + b'\0' * 4
    if value is None:
        return b'\0'
    if kind == 3:
        number = int(decimal.Decimal(value).scaleb(scale))
        return struct.pack('<B?', 17, number >= 0) + abs(number).to_bytes(16, 'little')
    fmt = FIXED[kind][1]
    return struct.pack(fmt, struct.calcsize(fmt) - 1, float(value) if kind == 4 else value)


def result_set(columns, rows):
    types = [column_type([row[i] for row in rows if row[i] is not None]) for i in range(len(columns))]
    metadata = b''.join(struct.pack('<IH', 0, 1) + type_info(*kind) + b_varchar(name) for name, kind in zip(columns, types))
    return (b'\x81' + struct.pack('<H', len(columns)) + metadata
            + b''.join(b'\xd1' + b''.join(encode(*kind, value) for kind, value in zip(types, row)) for row in rows))


def run(sql, params, kind):
    """Runs a batch: each statement's rows and a DONE (kind 0xFD) or DONEINPROC (0xFF) token.
    A failing statement ends the batch with an ERROR token."""
    parts = []
    try:
        for tokens in statements(sql):
            columns, rows, count, curcmd = execute(tokens, params)
            parts.append((result_set(columns, rows) if columns else b'', DONE_COUNT if curcmd else 0, curcmd, count))
    except SqlError as e:
        parts.append((error(str(e)), DONE_ERROR, 0, 0))
    if database.in_transaction:
        database.execute('ROLLBACK')
    parts = parts or [(b'', 0, 0, 0)]
    return b''.join(prefix + done(kind, status | (DONE_MORE if kind != 0xFD or n < len(parts) - 1 else 0), curcmd, count)
                    for n, (prefix, status, curcmd, count) in enumerate(parts))


def read_value(data, pos):
    kind = data[pos]
    if kind in (0x26, 0x68, 0x6D):  # INTN, BITN, FLTN
        size = data[pos + 2]
        raw, pos = data[pos + 3:pos + 3 + size], pos + 3 + size
        if not size:
            return None, pos
        if kind == 0x6D:
            return struct.unpack('<d' if size == 8 else '<f', raw)[0], pos
        return int.from_bytes(raw, 'little', signed=True), pos
    if kind in (0x6A, 0x6C):  # DECIMALN, NUMERICN
        scale, size = data[pos + 3], data[pos + 4]
        raw, pos = data[pos + 5:pos + 5 + size], pos + 5 + size
        if not size:
            return None, pos
        value = decimal.Decimal(int.from_bytes(raw[1:], 'little')).scaleb(-scale)
        value = value if raw[0] else -value
        return int(value) if value == int(value) else float(value), pos
    if kind == 0xE7:  # NVARCHAR, and NVARCHAR(MAX) sent as PLP
        plp, pos = struct.unpack_from('<H', data, pos + 1)[0] == 0xFFFF, pos + 8
        if not plp:
            size = struct.unpack_from('<H', data, pos)[0]
            if size == 0xFFFF:
                return None, pos + 2
            return data[pos + 2:pos + 2 + size].decode('utf-16-le'), pos + 2 + size
        if struct.unpack_from('<Q', data, pos)[0] == 2 ** 64 - 1:
            return None, pos + 8
        raw, pos = b'', pos + 8
        while True:
            size, pos = struct.unpack_from('<I', data, pos)[0], pos + 4
            if not size:
                return raw.decode('utf-16-le'), pos
            raw, pos = raw + data[pos:pos + size], pos + size
    raise SqlError('Parameter type 0x%02X is not supported.' % kind)


def rpc(data):
    """sp_executesql (procedure id 10) runs its text with the named parameters; any other name runs
    the stored procedure of that name, its parameters matched as SQL Server matches them."""
    pos = struct.unpack_from('<I', data)[0]
    size, pos = struct.unpack_from('<H', data, pos)[0], pos + 2
    if size == 0xFFFF:
        name, pos = {10: 'sp_executesql'}.get(struct.unpack_from('<H', data, pos)[0], '?'), pos + 2
    else:
        name, pos = data[pos:pos + 2 * size].decode('utf-16-le'), pos + 2 * size
    pos += 2
    try:
        values = []
        while pos < len(data):
            size = data[pos]
            key = data[pos + 1:pos + 1 + 2 * size].decode('utf-16-le').strip().lower().lstrip('@')
            value, pos = read_value(data, pos + 2 + 2 * size)
            values.append((key, value))
        if name.lower() == 'sp_executesql':
            sql, params = values[0][1], dict(values[2:])
        else:
            if name.lower() not in procedures:
                raise SqlError("Could not find stored procedure '%s'." % name)
            declared, sql = procedures[name.lower()]
            for key, value in values:
                if key not in declared:
                    raise SqlError('@%s is not a parameter for procedure %s.' % (key, name))
            params = dict.fromkeys(declared)
            params.update(values)
    except SqlError as e:
        return error(str(e)) + done(0xFE, DONE_ERROR, 0, 0)
    return run(sql, params, 0xFF) + b'\x79' + struct.pack('<i', 0) + done(0xFE, 0, 0, 0)


def prelogin_reply():
    options = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b''), (4, b'\x00')]
    offset, head, body = 5 * len(options) + 1, b'', b''
    for option, value in options:
        head += struct.pack('>BHH', option, offset + len(body), len(value))
        body += value
    return head + b'\xff' + body


class Session(socketserver.BaseRequestHandler):
    def read(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                return None
            data += chunk
        return data

    def read_message(self):
        payload, first = b'', None
        while True:
            header = self.read(8)
            if header is None:
                return None
            kind, status, length = struct.unpack('>BBH', header[:4])
            first = first or (kind, status)
            body = self.read(length - 8)
            if body is None:
                return None
            payload += body
            if status & 1:
                return first[0], first[1] & 0x18, payload

    def send(self, payload):
        size = self.packet_size - 8
        chunks = [payload[i:i + size] for i in range(0, len(payload), size)] or [b'']
        self.request.sendall(b''.join(struct.pack('>BBHHBB', 4, n == len(chunks), len(chunk) + 8, 0, n % 256, 0) + chunk
                                      for n, chunk in enumerate(chunks, 1)))

    def handle(self):
        self.packet_size = 4096
        while True:
            message = self.read_message()
            if message is None:
                return
            kind, reset, data = message
            if kind == 0x12:
                self.send(prelogin_reply())
            elif kind == 0x10:
                requested = struct.unpack_from('<I', data, 8)[0] or 4096
                offset, length = struct.unpack_from('<HH', data, 68)
                name = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
                ack = token(0xAD, b'\x01' + bytes([0x74, 0, 0, 4]) + b_varchar('SQL Server stand-in') + bytes([16, 0, 0, 0]))
                self.send(envchange(1, b_varchar(name), b_varchar('master')) + envchange(7, b'\x05' + COLLATION, b'\0')
                          + envchange(4, b_varchar(str(requested)), b_varchar('4096')) + ack + done(0xFD, 0, 0, 0))
                self.packet_size = requested
            else:
                with lock:
                    reply = envchange(18, b'\0', b'\0') if reset else b''
                    if kind == 1:
                        reply += run(data[struct.unpack_from('<I', data)[0]:].decode('utf-16-le'), {}, 0xFD)
                    elif kind == 3:
                        reply += rpc(data)
                    else:
                        reply += error('Request type %d is not supported.' % kind) + done(0xFD, DONE_ERROR, 0, 0)
                self.send(reply)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


def main():
    parser = argparse.ArgumentParser(description='Stand-in for SQL Server on 127.0.0.1, data kept in SQLite.')
    parser.add_argument('--port', type=int, required=True)
    parser.add_argument('--db', default=':memory:', help='SQLite file (default: in memory)')
    parser.add_argument('scripts', nargs='*', help='T-SQL files, batches split by GO lines')
    args = parser.parse_args()
    open_database(args.db)
    for path in args.scripts:
        with open(path, encoding='utf-8-sig') as script:
            for batch in re.split(r'^\s*GO\s*$', script.read(), flags=re.M | re.I):
                for tokens in statements(batch):
                    try:
                        execute(tokens, {})
                    except SqlError as e:
                        print('%s: %s' % (path, e), file=sys.stderr)
    with Server(('127.0.0.1', args.port), Session) as server:
        print('SQL Server stand-in listening on 127.0.0.1:%d' % args.port, flush=True)
        server.serve_forever()


if __name__ == '__main__':
    main()
