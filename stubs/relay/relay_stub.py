#!/usr/bin/env python3
"""Stand-in for the head office's remote-support relay (settings RemoteSupportHost:RemoteSupportPort,
default port 5900), the server that RemoteSupportAgent (store PC, role Host) and RemoteViewerForm
(staff, role Viewer) both dial.

Relay hello, in the clear, sent by each side first:  role(1: 'H' or 'V') | n(1) | session id (n ASCII
bytes; the id is derived from the session code, RemoteSupportAgent.RelayId). The relay pairs one Host
and one Viewer with the same id and then pipes bytes both ways untouched; what follows is
RemoteChannel's AES-GCM frames, which it cannot read. A newer connection of the same role and id
replaces a waiting one. When either side closes, both are closed.

Usage: relay_stub.py [--port 5900] [--bind 127.0.0.1]
"""
import argparse
import socket
import threading

lock = threading.Lock()
waiting = {}  # (role, id) -> socket


def read_exact(sock, n):
    buf = b""
    while len(buf) < n:
        part = sock.recv(n - len(buf))
        if not part:
            return None
        buf += part
    return buf


def pipe(src, dst):
    try:
        while True:
            data = src.recv(65536)
            if not data:
                break
            dst.sendall(data)
    except OSError:
        pass
    for s in (src, dst):
        try:
            s.shutdown(socket.SHUT_RDWR)
        except OSError:
            pass
        s.close()


def handle(sock):
    try:
        head = read_exact(sock, 2)
        if head is None or chr(head[0]) not in "HV":
            sock.close()
            return
        sid = read_exact(sock, head[1])
        if sid is None:
            sock.close()
            return
    except OSError:
        sock.close()
        return
    role = chr(head[0])
    other = "V" if role == "H" else "H"
    with lock:
        peer = waiting.pop((other, sid), None)
        if peer is None:
            old = waiting.pop((role, sid), None)
            waiting[(role, sid)] = sock
    if peer is None:
        if old is not None:
            old.close()
        return
    threading.Thread(target=pipe, args=(sock, peer), daemon=True).start()
    threading.Thread(target=pipe, args=(peer, sock), daemon=True).start()


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=5900)
    ap.add_argument("--bind", default="127.0.0.1")
    a = ap.parse_args()
    srv = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    srv.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    srv.bind((a.bind, a.port))
    srv.listen(64)
    print(f"relay stand-in on {a.bind}:{a.port}", flush=True)
    while True:
        conn, _ = srv.accept()
        threading.Thread(target=handle, args=(conn,), daemon=True).start()


if __name__ == "__main__":
    main()
