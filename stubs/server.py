#!/usr/bin/env python3
"""STAND-IN for the game server's query port and for the website and update host.

UDP: answers A2S_INFO, first with a challenge, then with the server's info (name, map, players).
HTTPS: /mods.json (the required mods), /news.json, /update/latest.json (an update manifest whose
Sha256 is computed from the installer it serves, or, with --bad-hash, one that does not match),
/update/installer.exe, the website's page / (it signs in by setting dhl_session to a token it
makes) and /api/launcher/account (authenticated, with a snake_case profile, for a token it gave
out; never with --refuse-sessions). The tokens are kept in --state, so a link outlives a restart.
"""
import argparse
import hashlib
import http.server
import json
import os
import secrets
import socket
import ssl
import struct
import threading
from http.cookies import SimpleCookie

MODS = [
    {"Name": "CF", "WorkshopId": "1559212036", "Required": True},
    {"Name": "SytaLin Core", "WorkshopId": "3794010992", "Required": True},
    {"Name": "SytaLin PVP Zones", "WorkshopId": "3794011948", "Required": True},
]
NEWS = [
    {"Date": "15.12.2026", "Category": "SERVER", "Title": "Зимний вайп Сахала",
     "Text": "Карта очищена, базы можно строить заново.", "Url": "https://localhost/news/winter"},
    {"Date": "10.12.2026", "Category": "EVENT", "Title": "Ночь охотников",
     "Text": "В субботу на побережье высадятся заражённые.", "Url": ""},
]


def a2s_server(port, name, players, max_players, stop):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("127.0.0.1", port))
    sock.settimeout(0.5)
    challenges = {}
    query = b"\xff\xff\xff\xffTSource Engine Query\x00"
    while not stop.is_set():
        try:
            data, peer = sock.recvfrom(1400)
        except socket.timeout:
            continue
        if not data.startswith(query):
            continue
        given = data[len(query):]
        if len(given) != 4 or given != challenges.get(peer):
            challenges[peer] = secrets.token_bytes(4)
            sock.sendto(b"\xff\xff\xff\xffA" + challenges[peer], peer)
            continue
        del challenges[peer]
        info = b"\xff\xff\xff\xffI\x11" + b"\x00".join(
            s.encode("utf-8") for s in (name, "sakhal", "dayz", "DayZ")) + b"\x00"
        info += struct.pack("<HBBBccBB", 221100 & 0xFFFF, players, max_players, 0, b"d", b"l", 0, 1)
        info += b"1.26\x00"
        sock.sendto(info, peer)


def make_handler(options, tokens, lock):
    installer = open(options.installer, "rb").read() if options.installer else b""

    class Handler(http.server.BaseHTTPRequestHandler):
        def send_json(self, value, cookie=None):
            body = json.dumps(value, ensure_ascii=False).encode("utf-8")
            self.send_response(200)
            self.send_header("Content-Type", "application/json; charset=utf-8")
            self.send_header("Content-Length", str(len(body)))
            if cookie:
                self.send_header("Set-Cookie", cookie)
            self.end_headers()
            self.wfile.write(body)

        def session(self):
            cookie = SimpleCookie(self.headers.get("Cookie", ""))
            return cookie["dhl_session"].value if "dhl_session" in cookie else None

        def do_GET(self):
            path = self.path.split("?")[0]
            if path == "/mods.json":
                self.send_json({"Version": 1, "Mods": MODS})
            elif path == "/news.json":
                self.send_json(NEWS)
            elif path == "/update/latest.json":
                digest = hashlib.sha256(installer + (b"changed" if options.bad_hash else b"")).hexdigest()
                self.send_json({"Version": options.update_version, "Notes": "Исправления и новая карта.",
                                "InstallerUrl": "https://sytalin.com:%d/update/installer.exe" % options.https_port,
                                "Sha256": digest})
            elif path == "/update/installer.exe":
                self.send_response(200)
                self.send_header("Content-Type", "application/octet-stream")
                self.send_header("Content-Length", str(len(installer)))
                self.end_headers()
                self.wfile.write(installer)
            elif path == "/api/launcher/account":
                token = self.session()
                with lock:
                    known = token in tokens
                if known and not options.refuse_sessions:
                    self.send_json({"authenticated": True, "account": {
                        "public_id": "u-" + token[:8], "display_name": "Survivor Sakhal", "Role": "player",
                        "steam_id": "76561198000000001", "is_vip": True, "player_name": "Survivor_01",
                        "is_online": False, "total_play_seconds": 45296, "Deaths": 7, "player_kills": 3,
                        "infected_kills": 118, "animal_kills": 12}})
                else:
                    self.send_json({"authenticated": False})
            elif path == "/":
                token = self.session()
                with lock:
                    if token not in tokens:
                        token = secrets.token_hex(16)
                        tokens.add(token)
                        if options.state:
                            with open(options.state, "w") as handle:
                                handle.write("\n".join(sorted(tokens)))
                body = "<html><body><h1>SytaLin</h1><p>Вы вошли на сайт.</p></body></html>".encode("utf-8")
                self.send_response(200)
                self.send_header("Content-Type", "text/html; charset=utf-8")
                self.send_header("Content-Length", str(len(body)))
                self.send_header("Set-Cookie", "dhl_session=%s; Path=/; Secure; HttpOnly" % token)
                self.end_headers()
                self.wfile.write(body)
            else:
                self.send_error(404)

        def log_message(self, format, *args):
            print("server.py: " + format % args, flush=True)

    return Handler


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--query-port", type=int, default=27016)
    parser.add_argument("--https-port", type=int, default=8443)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--name", default="SytaLin | Sakhal (stand-in)")
    parser.add_argument("--players", type=int, default=17)
    parser.add_argument("--max-players", type=int, default=60)
    parser.add_argument("--installer", help="the file served as the update installer")
    parser.add_argument("--update-version", default="0.2.0")
    parser.add_argument("--bad-hash", action="store_true", help="serve a manifest whose hash does not match")
    parser.add_argument("--refuse-sessions", action="store_true", help="the account API refuses every session")
    parser.add_argument("--state", help="file that keeps the session tokens given out")
    options = parser.parse_args()

    tokens, lock, stop = set(), threading.Lock(), threading.Event()
    if options.state and os.path.exists(options.state):
        tokens.update(line.strip() for line in open(options.state) if line.strip())
    threading.Thread(target=a2s_server, daemon=True,
                     args=(options.query_port, options.name, options.players, options.max_players, stop)).start()
    httpd = http.server.ThreadingHTTPServer(("127.0.0.1", options.https_port), make_handler(options, tokens, lock))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(options.cert, options.key)
    httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
    print("server.py: UDP %d, HTTPS %d" % (options.query_port, options.https_port), flush=True)
    try:
        httpd.serve_forever()
    finally:
        stop.set()


if __name__ == "__main__":
    main()
