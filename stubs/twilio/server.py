#!/usr/bin/python3
"""Stand-in for the two Twilio REST endpoints the app calls: fetch an account and create a
message. Reached over HTTPS as api.twilio.com (a hosts entry and a locally made certificate that the
app trusts, set up by stubs/samba/start.sh). It accepts only the account SID and auth token it was
started with, and appends each message, as one JSON line, to the outbox file."""
import base64, json, re, ssl, sys, uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs

SID, TOKEN, OUTBOX, CERT, KEY = sys.argv[1:6]
PORT = int(sys.argv[6]) if len(sys.argv) > 6 else 443


class Handler(BaseHTTPRequestHandler):
    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self, sid):
        expected = "Basic " + base64.b64encode(f"{SID}:{TOKEN}".encode()).decode()
        if self.headers.get("Authorization") != expected or sid != SID:
            self.reply(401, {"code": 20003, "message": "Authenticate", "status": 401})
            return False
        return True

    def do_GET(self):
        m = re.fullmatch(r"/2010-04-01/Accounts/(\w+)\.json", self.path.split("?")[0])
        if not m:
            return self.reply(404, {"code": 20404, "message": "Not found", "status": 404})
        if self.authorized(m.group(1)):
            self.reply(200, {"sid": SID, "friendly_name": "Stand-in account", "status": "active", "type": "Full",
                             "uri": f"/2010-04-01/Accounts/{SID}.json"})

    def do_POST(self):
        m = re.fullmatch(r"/2010-04-01/Accounts/(\w+)/Messages\.json", self.path.split("?")[0])
        if not m:
            return self.reply(404, {"code": 20404, "message": "Not found", "status": 404})
        if not self.authorized(m.group(1)):
            return
        form = {k: v[0] for k, v in parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()).items()}
        if not form.get("To") or not form.get("Body"):
            return self.reply(400, {"code": 21604, "message": "A 'To' phone number and a 'Body' are required.", "status": 400})
        if not form.get("From"):
            return self.reply(400, {"code": 21603, "message": "A 'From' phone number is required.", "status": 400})
        message = {"sid": "SM" + uuid.uuid4().hex, "account_sid": SID, "to": form["To"], "from": form["From"],
                   "body": form["Body"], "status": "queued", "direction": "outbound-api"}
        with open(OUTBOX, "a") as outbox:
            outbox.write(json.dumps(message) + "\n")
        self.reply(201, message)

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
