#!/usr/bin/env python3
"""Stand-in for the outgoing mail host that FormMailService sends through (app_settings 'mail_host'
and 'mail_port'): a plain SMTP server that accepts every message and stores it, for tries and tests.
SMS go through the same host as mail to <digits>@<sms_mail_domain>, so they land here too.

Each message is written to <dir>/<time>-<n>.eml (envelope in X-Envelope-From / X-Envelope-To headers).
Usage: smtp_stub.py [--port 2525] [--host 127.0.0.1] [--dir /tmp/smtp-stub]
"""
import argparse, os, socketserver, threading, time

counter = 0
lock = threading.Lock()


class Handler(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def handle(self):
        self.send("220 smtp-stub ready")
        mail_from, rcpts = "", []
        while True:
            raw = self.rfile.readline()
            if not raw:
                return
            line = raw.decode("utf-8", "replace").rstrip("\r\n")
            cmd = line[:4].upper()
            if cmd in ("HELO", "EHLO"):
                self.send("250 smtp-stub")
            elif cmd == "MAIL":
                mail_from, rcpts = line[10:].strip().strip("<>"), []
                self.send("250 OK")
            elif cmd == "RCPT":
                rcpts.append(line[8:].strip().strip("<>"))
                self.send("250 OK")
            elif cmd == "DATA":
                self.send("354 end with <CRLF>.<CRLF>")
                lines = []
                while True:
                    d = self.rfile.readline()
                    if not d or d in (b".\r\n", b".\n"):
                        break
                    if d.startswith(b".."):
                        d = d[1:]
                    lines.append(d)
                self.store(mail_from, rcpts, b"".join(lines))
                self.send("250 OK stored")
            elif cmd in ("RSET", "NOOP"):
                self.send("250 OK")
            elif cmd == "QUIT":
                self.send("221 bye")
                return
            else:
                self.send("502 not implemented")

    def store(self, mail_from, rcpts, data):
        global counter
        with lock:
            counter += 1
            name = "%s-%04d.eml" % (time.strftime("%Y%m%d%H%M%S"), counter)
        head = ("X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (mail_from, ", ".join(rcpts))).encode()
        with open(os.path.join(self.server.store_dir, name), "wb") as f:
            f.write(head + data)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    ap = argparse.ArgumentParser()
    ap.add_argument("--host", default="127.0.0.1")
    ap.add_argument("--port", type=int, default=2525)
    ap.add_argument("--dir", default="/tmp/smtp-stub")
    a = ap.parse_args()
    os.makedirs(a.dir, exist_ok=True)
    srv = Server((a.host, a.port), Handler)
    srv.store_dir = a.dir
    print("smtp stub on %s:%d, storing in %s" % (a.host, a.port, a.dir), flush=True)
    srv.serve_forever()
