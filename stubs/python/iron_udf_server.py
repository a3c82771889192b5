# Stand-in for the product's worksheet-function server (compiled into
# AlveNoPython/27/iron_udf_server.pyc). Opens the heartbeat, call and reload connections to the
# add-in on 7024 in that order, beats every second and prints what arrives on the call channel.
# It registers no functions: worksheet functions need the native XLL, absent here.
import json, socket, struct, sys, threading, time


def connect():
    while True:
        try:
            return socket.create_connection(("127.0.0.1", 7024))
        except OSError:
            time.sleep(0.5)


def receive(sock, count):
    data = b""
    while len(data) < count:
        part = sock.recv(count - len(data))
        if not part:
            raise EOFError("connection closed")
        data += part
    return data


def read_message(sock):
    length = struct.unpack("<i", receive(sock, 4))[0]
    return json.loads(receive(sock, length).decode("utf-8"))


def send_message(sock, message):
    body = json.dumps(message).encode("utf-8")
    sock.sendall(struct.pack("<i", len(body)) + body)


heartbeat, call, reload = connect(), connect(), connect()


def beat():
    while True:
        send_message(heartbeat, {"beat": "ping"})
        read_message(heartbeat)
        time.sleep(1)


threading.Thread(target=beat, daemon=True).start()
while True:
    print("call channel:", json.dumps(read_message(call)), flush=True)
