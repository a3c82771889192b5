# Stand-in for the product's scriptStarter (compiled into AlveNoPython/27/scriptStarter.pyc).
# Usage: python -i scriptStarter.pyc -p PORT -s SHEET -w WORKBOOK [-c SCRIPT]
# Opens the control and then the exec connection to the add-in's script server, waits for the
# OK (00 00 00 00) on control, then runs SCRIPT with these names at hand: control, connection,
# sheet, workbook and command(). Without -c it stays for the interactive prompt of python -i.
import argparse, json, socket, struct, sys

parser = argparse.ArgumentParser()
for flag in ("-p", "-s", "-w", "-c"):
    parser.add_argument(flag)
options = parser.parse_args()
sheet, workbook = options.s or "", options.w or ""

control = socket.create_connection(("127.0.0.1", int(options.p)))
connection = socket.create_connection(("127.0.0.1", int(options.p)))
if control.recv(4) != b"\0\0\0\0":
    sys.exit("AlveNo: the add-in refused the connection")


def _receive(count):
    data = b""
    while len(data) < count:
        part = connection.recv(count - len(data))
        if not part:
            raise EOFError("connection closed")
        data += part
    return data


def command(cmd, *fields):
    """Sends command number cmd with int and str fields; returns (response type, payload)."""
    body = struct.pack("<i", cmd)
    for field in fields:
        if isinstance(field, str):
            field = field.encode("utf-8")
            body += struct.pack("<i", len(field)) + field
        else:
            body += struct.pack("<i", field)
    connection.sendall(struct.pack("<i", len(body)) + body)
    length = struct.unpack("<i", _receive(4))[0]
    payload = _receive(length)
    return struct.unpack("<i", payload[:4])[0], payload[4:]


if options.c:
    with open(options.c) as script:
        exec(compile(script.read(), options.c, "exec"))
