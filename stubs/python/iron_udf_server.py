# Stand-in for the product's worksheet-function server (compiled into
# AlveNoPython/27/iron_udf_server.pyc). Opens the heartbeat, call and reload connections to the
# add-in on 7024 in that order, beats every second and prints what arrives on the call channel.
# On load_file it runs the file and registers each function it defines over the reload channel
# (or shows the error); calling them from cells needs the native XLL, absent here.
import inspect, json, socket, struct, sys, threading, time, traceback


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


def ask(message):
    send_message(reload, message)
    print("reload reply:", json.dumps(read_message(reload)), flush=True)


def load_file(path):
    global error_shown
    namespace = {"__name__": "functions"}
    try:
        with open(path.replace("\\", "/")) as source:
            exec(compile(source.read(), path, "exec"), namespace)
    except Exception:
        ask({"action": "show_error_window", "error": traceback.format_exc()})
        error_shown = True
        return
    if error_shown:
        ask({"action": "hide_error_window"})
        error_shown = False
    for name, value in namespace.items():
        if inspect.isfunction(value) and value.__module__ == "functions":
            functions[name] = value
            ask({"action": "register", "name": name, "args": ",".join(inspect.signature(value).parameters)})


functions, error_shown = {}, False
threading.Thread(target=beat, daemon=True).start()
while True:
    request = read_message(call)
    print("call channel:", json.dumps(request), flush=True)
    if request.get("action") == "load_file":
        load_file(request["path"])
    elif request.get("action") == "unload_all":
        functions.clear()
