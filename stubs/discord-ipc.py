#!/usr/bin/env python3
# Stand-in for the Discord client's local IPC pipe, where Mono's NamedPipeClientStream connects for
# "discord-ipc-0": the Unix socket $TMPDIR/CoreFxPipe_discord-ipc-0 (/tmp without TMPDIR). Reads
# [opcode int32 LE][length int32 LE][UTF-8 JSON] frames, prints each one, answers the handshake with
# READY and each SET_ACTIVITY with its result.
import json, os, socketserver, struct

PATH = os.path.join(os.environ.get("TMPDIR", "/tmp"), "CoreFxPipe_discord-ipc-0")


class Handler(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            header = self.rfile.read(8)
            if len(header) < 8:
                return
            op, length = struct.unpack("<ii", header)
            body = self.rfile.read(length).decode("utf-8")
            print(op, body, flush=True)
            msg = json.loads(body)
            if op == 0:
                self.send({"cmd": "DISPATCH", "evt": "READY", "data": {"v": 1, "user": {"username": "stand-in"}}})
            elif msg.get("cmd") == "SET_ACTIVITY":
                self.send({"cmd": "SET_ACTIVITY", "evt": None, "nonce": msg.get("nonce"), "data": msg["args"]["activity"]})

    def send(self, obj):
        data = json.dumps(obj).encode("utf-8")
        self.wfile.write(struct.pack("<ii", 1, len(data)) + data)


if os.path.exists(PATH):
    os.remove(PATH)
server = socketserver.ThreadingUnixStreamServer(PATH, Handler)
print("listening on", PATH, flush=True)
server.serve_forever()
