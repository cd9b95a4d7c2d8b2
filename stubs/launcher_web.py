#!/usr/bin/env python3
# Stands in for the launcher's web site and game gateway at ServerHost (key ServerHost in
# Setting\renlato.ini): answers GET /api/status, /api/world-info and /api/site-config over HTTP, and
# accepts TCP connections on the gateway port for the ping probe. The answers are built from the
# JSON state file, read again at every request; "gateway" is true while the gateway listener runs.
# State keys: gameserver, agent (bool), online_players, max_players, tax_ratio (int),
# owner_guild, unique, killer, time, announcement (string).
# Start: python3 stubs/launcher_web.py STATE.json [HOST [HTTP_PORT [GATEWAY_PORT]]]
# (defaults 127.0.0.2 80 15779; GATEWAY_PORT 0 runs no gateway listener; HOST must be a loopback
# address). Prints "ready" once bound.
import json, socket, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

state_path = sys.argv[1]
host = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.2"
http_port = int(sys.argv[3]) if len(sys.argv) > 3 else 80
gateway_port = int(sys.argv[4]) if len(sys.argv) > 4 else 15779
if not host.startswith("127."):
    sys.exit("HOST bir loopback adresi olmalı (127.x.x.x).")
FIELDS = {
    "/api/status": ["gameserver", "agent", "online_players", "max_players"],
    "/api/world-info": ["owner_guild", "tax_ratio", "unique", "killer", "time"],
    "/api/site-config": ["announcement"],
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        keys = FIELDS.get(self.path.split("?")[0])
        if keys is None:
            self.send_error(404)
            return
        with open(state_path, encoding="utf-8") as f:
            state = json.load(f)
        answer = {k: state[k] for k in keys if k in state}
        if self.path.startswith("/api/status"):
            answer["gateway"] = gateway_port > 0
        body = json.dumps(answer).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def gateway(listener):
    while True:
        conn, _ = listener.accept()
        conn.close()


server = ThreadingHTTPServer((host, http_port), Handler)
if gateway_port > 0:
    listener = socket.create_server((host, gateway_port))
    threading.Thread(target=gateway, args=(listener,), daemon=True).start()
print("ready", flush=True)
server.serve_forever()
