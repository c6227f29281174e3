#!/usr/bin/env python3
"""Stand-in for jws.exe, the master process that starts the HTTP worker (jwsHttpd.exe).

This is not the real master program: it is a plain stand-in, written from the contract the
worker expects (see README). It binds the listening sockets named on its command line, binds the
log sockets under /var/run/quarino and prints what arrives there, creates the control socket pair,
starts `mono jwsHttpd.exe` with JWS_LISTENS_LIST / JWS_READEVENT_FD / JWS_STARTTIME_SEC and the
descriptors inherited, and stays the worker's parent. Lines typed on standard input become
control frames:  stop <site> | start <site> | status | ping | exit.
On SIGTERM/SIGINT it sends Exit and waits. It ends with the worker's exit code.

usage: jws.py [--exe PATH] [--mono PATH] HOST:PORT[:tls] [HOST:PORT[:tls] ...]
"""
import os
import signal
import socket
import subprocess
import sys
import threading
import time

RUN_DIR = "/var/run/quarino"
LOG_SOCKET = RUN_DIR + "/jwslog_socket"
MSG_SOCKET = RUN_DIR + "/jwsmsg_socket"
KINDS = {"ping": 1, "stop": 2, "start": 4, "status": 64, "exit": 128}

print_lock = threading.Lock()


def say(text):
    with print_lock:
        sys.stdout.write(text + "\n")
        sys.stdout.flush()


def bind_datagram(path):
    if os.path.exists(path):
        os.unlink(path)
    sock = socket.socket(socket.AF_UNIX, socket.SOCK_DGRAM)
    sock.bind(path)
    return sock


def read_logs(sock):
    """Type 1: [1][0][len hi][len lo] text.  Type 2: [2][name len][len hi][len lo] name, lines."""
    while True:
        data = sock.recv(70000)
        if len(data) < 4:
            continue
        length = (data[2] << 8) | data[3]
        if data[0] == 1:
            say("[server] " + data[4:4 + length].decode("utf-8", "replace").strip())
        elif data[0] == 2:
            name = data[4:4 + data[1]].decode("utf-8", "replace")
            body = data[4 + data[1]:4 + data[1] + length].decode("utf-8", "replace")
            for line in body.splitlines():
                if line.strip():
                    say("[site %s] %s" % (name, line.strip()))


def read_messages(sock):
    while True:
        say("[message] " + sock.recv(4096).decode("ascii", "replace"))


def frame(kind, site=""):
    name = site.encode("utf-8")
    total = 4 + len(name)
    return bytes([0x80 | (total >> 8), total & 0xFF, 0, kind]) + name


def read_replies(control):
    while True:
        data = control.recv(12)
        if not data:
            return
        if len(data) == 12 and data[3] == KINDS["status"]:
            memory = int.from_bytes(data[4:8], "little", signed=True)
            cpu = int.from_bytes(data[8:12], "little", signed=True)
            say("status: memory=%d MB cpu=%d s" % (memory, cpu))


def read_commands(control):
    for line in sys.stdin:
        words = line.split(None, 1)
        if not words or words[0] not in KINDS:
            if words:
                say("commands: stop <site> | start <site> | status | ping | exit")
            continue
        site = words[1].strip() if len(words) > 1 else ""
        try:
            control.send(frame(KINDS[words[0]], site))
        except OSError:
            return


def main(argv):
    here = os.path.dirname(os.path.abspath(__file__))
    exe = os.environ.get("JWS_EXE", os.path.join(here, "..", "out", "jwsHttpd.exe"))
    mono = "mono"
    listens = []
    args = list(argv)
    while args:
        arg = args.pop(0)
        if arg == "--exe":
            exe = args.pop(0)
        elif arg == "--mono":
            mono = args.pop(0)
        else:
            parts = arg.split(":")
            listens.append((parts[0], int(parts[1]), len(parts) > 2 and parts[2] == "tls"))
    if not listens:
        print(__doc__)
        return 2

    os.makedirs(RUN_DIR, exist_ok=True)
    log_sock = bind_datagram(LOG_SOCKET)
    msg_sock = bind_datagram(MSG_SOCKET)
    threading.Thread(target=read_logs, args=(log_sock,), daemon=True).start()
    threading.Thread(target=read_messages, args=(msg_sock,), daemon=True).start()

    listeners = []
    for host, port, tls in listens:
        sock = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        sock.bind((host, port))
        sock.listen(128)
        listeners.append((sock, tls))
        say("listening on %s:%d%s" % (host, sock.getsockname()[1], " (tls)" if tls else ""))

    control, child_end = socket.socketpair(socket.AF_UNIX, socket.SOCK_STREAM)
    fds = [s.fileno() for s, _ in listeners] + [child_end.fileno()]
    env = dict(os.environ)
    env["JWS_LISTENS_LIST"] = "-".join("%d.%d" % (s.fileno(), 1 if tls else 0) for s, tls in listeners)
    env["JWS_READEVENT_FD"] = str(child_end.fileno())
    env["JWS_STARTTIME_SEC"] = str(int(time.time()))
    worker = subprocess.Popen([mono, os.path.abspath(exe)], pass_fds=fds, env=env)
    child_end.close()
    for sock, _ in listeners:
        sock.close()
    say("master pid %d" % os.getpid())
    say("worker pid %d" % worker.pid)

    def on_signal(signum, _frame):
        try:
            control.send(frame(KINDS["exit"]))
        except OSError:
            pass

    signal.signal(signal.SIGTERM, on_signal)
    signal.signal(signal.SIGINT, on_signal)
    threading.Thread(target=read_replies, args=(control,), daemon=True).start()
    threading.Thread(target=read_commands, args=(control,), daemon=True).start()

    code = worker.wait()
    time.sleep(0.2)  # let the last log datagrams print
    say("worker exited with code %d" % code)
    return code


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
