#!/usr/bin/env python3
"""Stand-in for the XMPP talk server and the network between the PC and its remote clients.

Usage: talkserver.py PORT   (listens on 127.0.0.1:PORT and prints every line it receives)

Lines end in \\n, fields are split by one space, payloads are Base64:
  LOGIN <user> <password> <resource>  -> LOGIN 0 (any non-empty password) or LOGIN 1
  PRESENCE <text...>                  -> PRESENCE <fromjid> <text...> to the user's other clients
  MSG <tojid> <b64>                   -> MSG <fromjid> <b64> (a bare JID: all its resources but the sender)
  OPEN <tojid> <connid> <name> <key>  -> OPEN <fromjid> <connid> <name> <key>; the pair is remembered
  DATA <connid> <b64>, CLOSE <connid> -> forwarded to the other end of that connection
"""
import socketserver
import sys
import threading

clients = {}
pairs = {}
lock = threading.Lock()


def deliver(sender, to, line):
    with lock:
        targets = [c for jid, c in clients.items()
                   if jid == to or ("/" not in to and jid.split("/")[0] == to and c is not sender)]
    for client in targets:
        client.send(line)


class Client(socketserver.StreamRequestHandler):
    def send(self, line):
        try:
            with self.write_lock:
                self.wfile.write((line + "\n").encode())
                self.wfile.flush()
        except OSError:
            pass

    def handle(self):
        self.jid = None
        self.write_lock = threading.Lock()
        try:
            for raw in self.rfile:
                self.command(raw.decode().rstrip("\r\n"))
        finally:
            print((self.jid or "-") + " closed", flush=True)
            with lock:
                if clients.get(self.jid) is self:
                    del clients[self.jid]

    def command(self, line):
        print((self.jid or "-") + " " + line[:200], flush=True)
        fields = line.split(" ")
        if fields[0] == "LOGIN" and len(fields) >= 4:
            ok = fields[2] != ""
            if ok:
                self.jid = fields[1] + "/" + fields[3]
                with lock:
                    clients[self.jid] = self
            self.send("LOGIN %d" % (0 if ok else 1))
        elif self.jid is None:
            return
        elif fields[0] == "PRESENCE":
            deliver(self, self.jid.split("/")[0], "PRESENCE %s %s" % (self.jid, " ".join(fields[1:])))
        elif fields[0] == "MSG" and len(fields) >= 3:
            deliver(self, fields[1], "MSG %s %s" % (self.jid, fields[2]))
        elif fields[0] == "OPEN" and len(fields) >= 5:
            with lock:
                pairs[fields[2]] = (self.jid, fields[1])
            deliver(self, fields[1], "OPEN %s %s" % (self.jid, " ".join(fields[2:5])))
        elif fields[0] in ("DATA", "CLOSE") and len(fields) >= 2:
            with lock:
                pair = pairs.get(fields[1])
                if pair and fields[0] == "CLOSE":
                    del pairs[fields[1]]
            if pair:
                deliver(self, pair[1] if self.jid == pair[0] else pair[0], line)


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    Server(("127.0.0.1", int(sys.argv[1])), Client).serve_forever()
