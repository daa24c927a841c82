#!/usr/bin/env python3
# Stand-in for the account service at https://service.example/mobile/v1/ (accounts in memory) and for
# the check sites' /generate_204 on any host. Usage: service.py CERT KEY; it serves 127.0.0.1:443.
import base64, json, os, ssl, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ROOT = "/mobile/v1/"
SERVERS = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "servers.txt")).read()
accounts, failures, tokens = {}, {}, {}


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body=None):
        data = b"" if body is None else json.dumps(body).encode() if isinstance(body, dict) else body
        self.send_response(status)
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(data)

    def session(self, email):
        token = uuid.uuid4().hex
        tokens[token] = email
        self.answer(200, {"token": token, "subscription": "https://service.example" + ROOT + "subscription"})

    def do_GET(self):
        if self.path == "/generate_204":
            return self.answer(204)
        if self.path != ROOT + "subscription":
            return self.answer(404)
        email = tokens.get(self.headers.get("Authorization", "").replace("Bearer ", "", 1))
        if email is None:
            return self.answer(401)
        self.answer(200, base64.b64encode(SERVERS.replace("{uuid}", accounts[email]["uuid"]).encode()))

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        email, password = body.get("email", ""), body.get("password", "")
        if self.path == ROOT + "register":
            if "@" not in email or len(password) < 10:
                return self.answer(422)
            if email in accounts:
                return self.answer(409)
            accounts[email] = {"password": password, "uuid": str(uuid.uuid4())}
            return self.session(email)
        if self.path != ROOT + "login":
            return self.answer(404)
        if failures.get(email, 0) >= 5:
            return self.answer(429)
        if email not in accounts or accounts[email]["password"] != password:
            failures[email] = failures.get(email, 0) + 1
            return self.answer(403)
        self.session(email)


server = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
