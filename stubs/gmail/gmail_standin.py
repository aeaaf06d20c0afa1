#!/usr/bin/env python3
"""Stand-in for Gmail's mail servers and Google's sign-in, for tests on this machine only.

Not Google's code: a small working replacement, written from what MailClient's Gmails and
GoogleOAuthService send. It listens on 127.0.0.1 with TLS on connect, using cert.pem beside it:
  993  IMAP (imap.gmail.com): LOGIN, AUTHENTICATE PLAIN / XOAUTH2, LIST, EXAMINE/SELECT INBOX,
       UID SEARCH ALL / UNSEEN, UID FETCH of the message body, LOGOUT
  465  SMTP (smtp.gmail.com): EHLO, AUTH PLAIN / LOGIN / XOAUTH2, MAIL, RCPT, DATA, QUIT
  443  HTTPS (accounts.google.com, oauth2.googleapis.com): GET /o/oauth2/v2/auth signs in an
       account and redirects with a code tied to the PKCE challenge; POST /token trades a code
       (checked against client_id, redirect_uri and the S256 code_verifier) or a refresh token
       for an access token that XOAUTH2 then accepts until it expires.

Usage: gmail_standin.py DATA_DIR
  DATA_DIR/accounts.json   {"address": "password", ...}, read at every sign-in
  DATA_DIR/<address>/      that account's inbox: one .eml file a message, in the order of their
                           modification times; a name ending in .seen.eml is a seen message.
                           Mail sent to an account lands there unseen.
"""
import base64
import hashlib
import json
import os
import re
import secrets
import socketserver
import ssl
import sys
import threading
import time
import urllib.parse
from http.server import BaseHTTPRequestHandler

DATA = sys.argv[1]
HOST = "127.0.0.1"
TOKEN_LIFETIME = 3600
CONTEXT = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
CONTEXT.load_cert_chain(os.path.join(os.path.dirname(os.path.abspath(__file__)), "cert.pem"))

codes = {}           # code -> (client_id, redirect_uri, code_challenge, address)
refresh_tokens = {}  # refresh token -> (client_id, address)
access_tokens = {}   # access token -> (address, expiry time)
lock = threading.Lock()


def accounts():
    with open(os.path.join(DATA, "accounts.json")) as f:
        return json.load(f)


def password_ok(user, password):
    return user in accounts() and accounts()[user] == password


def bearer_ok(user, token):
    with lock:
        entry = access_tokens.get(token)
    return entry is not None and entry[0] == user and entry[1] > time.time()


def b64decode(text):
    return base64.b64decode(text + "=" * (-len(text) % 4))


def sasl_ok(mechanism, response):
    """Checks one SASL initial response: PLAIN (authzid NUL user NUL password) or XOAUTH2."""
    try:
        data = b64decode(response).decode("utf-8")
    except ValueError:
        return None
    if mechanism == "PLAIN":
        parts = data.split("\0")
        return parts[1] if len(parts) == 3 and password_ok(parts[1], parts[2]) else None
    if mechanism == "XOAUTH2":
        fields = dict(f.split("=", 1) for f in data.split("\x01") if "=" in f)
        user, auth = fields.get("user"), fields.get("auth", "")
        return user if auth.startswith("Bearer ") and bearer_ok(user, auth[7:]) else None
    return None


def mailbox(user):
    """The account's messages as (path, seen), oldest first; a message's UID is its place + 1."""
    folder = os.path.join(DATA, user)
    names = [n for n in os.listdir(folder) if n.endswith(".eml")] if os.path.isdir(folder) else []
    paths = sorted((os.path.join(folder, n) for n in names), key=lambda p: (os.path.getmtime(p), p))
    return [(p, p.endswith(".seen.eml")) for p in paths]


def deliver(user, data):
    folder = os.path.join(DATA, user)
    os.makedirs(folder, exist_ok=True)
    with open(os.path.join(folder, "%d-%s.eml" % (time.time_ns(), secrets.token_hex(4))), "wb") as f:
        f.write(data)


class TlsServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True

    def get_request(self):
        sock, address = self.socket.accept()
        return CONTEXT.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), address


class LineHandler(socketserver.StreamRequestHandler):
    def send(self, line):
        self.wfile.write(line.encode("utf-8") + b"\r\n")

    def receive(self):
        return self.rfile.readline().decode("utf-8", "replace").rstrip("\r\n")


def imap_arguments(text):
    return [q.replace('\\"', '"').replace("\\\\", "\\") if a == "" else a
            for q, a in re.findall(r'"((?:\\.|[^"\\])*)"|(\S+)', text)]


def uid_set(text, count):
    uids = set()
    for part in text.split(","):
        first, _, last = part.partition(":")
        low = count if first == "*" else int(first)
        high = low if not last else (count if last == "*" else int(last))
        uids.update(range(min(low, high), max(low, high) + 1))
    return sorted(u for u in uids if 1 <= u <= count)


class ImapHandler(LineHandler):
    CAPABILITIES = "IMAP4rev1 AUTH=PLAIN AUTH=XOAUTH2 SASL-IR"

    def handle(self):
        user, messages = None, None
        self.send("* OK [CAPABILITY %s] Gmail stand-in ready" % self.CAPABILITIES)
        while True:
            line = self.receive()
            if not line:
                return
            tag, _, rest = line.partition(" ")
            command, _, args = rest.partition(" ")
            command = command.upper()
            if command == "UID":
                command, _, args = args.partition(" ")
                command = "UID " + command.upper()
            if command == "CAPABILITY":
                self.send("* CAPABILITY " + self.CAPABILITIES)
                self.send(tag + " OK CAPABILITY completed")
            elif command == "NOOP":
                self.send(tag + " OK NOOP completed")
            elif command == "LOGOUT":
                self.send("* BYE logging out")
                self.send(tag + " OK LOGOUT completed")
                return
            elif command in ("LOGIN", "AUTHENTICATE"):
                words = imap_arguments(args) if command == "LOGIN" else args.split()
                if command == "LOGIN":
                    ok = len(words) == 2 and password_ok(*words)
                    who = words[0] if ok else None
                else:
                    if len(words) == 1:
                        self.send("+ ")
                        words.append(self.receive())
                    who = sasl_ok(words[0].upper(), words[1])
                if who:
                    user = who
                    self.send(tag + " OK [CAPABILITY %s] authenticated" % self.CAPABILITIES)
                else:
                    self.send(tag + " NO [AUTHENTICATIONFAILED] Invalid credentials")
            elif user is None:
                self.send(tag + " BAD not authenticated")
            elif command in ("LIST", "LSUB"):
                pattern = imap_arguments(args)[-1]
                if pattern == "":
                    self.send('* %s (\\Noselect) "/" ""' % command)
                elif pattern.upper() in ("INBOX", "*", "%"):
                    self.send('* %s (\\HasNoChildren) "/" INBOX' % command)
                self.send(tag + " OK %s completed" % command)
            elif command in ("SELECT", "EXAMINE"):
                if imap_arguments(args)[0].upper() != "INBOX":
                    self.send(tag + " NO no such mailbox")
                    continue
                messages = mailbox(user)
                self.send("* FLAGS (\\Seen)")
                self.send("* %d EXISTS" % len(messages))
                self.send("* 0 RECENT")
                self.send("* OK [UIDVALIDITY 1] UIDs valid")
                self.send("* OK [UIDNEXT %d] next UID" % (len(messages) + 1))
                mode = "READ-ONLY" if command == "EXAMINE" else "READ-WRITE"
                self.send(tag + " OK [%s] %s completed" % (mode, command))
            elif messages is None:
                self.send(tag + " BAD no mailbox selected")
            elif command == "UID SEARCH":
                query = args.upper()
                if query not in ("ALL", "UNSEEN"):
                    self.send(tag + " BAD unsupported search")
                    continue
                found = [uid for uid, (_, seen) in enumerate(messages, 1) if query == "ALL" or not seen]
                self.send("* SEARCH" + "".join(" %d" % uid for uid in found))
                self.send(tag + " OK SEARCH completed")
            elif command == "UID FETCH":
                which, _, items = args.partition(" ")
                for uid in uid_set(which, len(messages)):
                    path, seen = messages[uid - 1]
                    parts = "UID %d" % uid
                    if "FLAGS" in items.upper():
                        parts += " FLAGS (%s)" % ("\\Seen" if seen else "")
                    if "BODY" in items.upper():
                        with open(path, "rb") as f:
                            body = f.read()
                        self.wfile.write(("* %d FETCH (%s BODY[] {%d}\r\n" % (uid, parts, len(body))).encode())
                        self.wfile.write(body + b")\r\n")
                    else:
                        self.send("* %d FETCH (%s)" % (uid, parts))
                self.send(tag + " OK FETCH completed")
            elif command == "CLOSE":
                messages = None
                self.send(tag + " OK CLOSE completed")
            else:
                self.send(tag + " BAD unsupported command")


class SmtpHandler(LineHandler):
    def handle(self):
        user, recipients = None, []
        self.send("220 smtp.gmail.com ESMTP Gmail stand-in")
        while True:
            line = self.receive()
            if not line:
                return
            verb, _, args = line.partition(" ")
            verb = verb.upper()
            if verb == "EHLO":
                self.send("250-smtp.gmail.com")
                self.send("250 AUTH PLAIN LOGIN XOAUTH2")
            elif verb == "HELO" or verb == "NOOP":
                self.send("250 OK")
            elif verb == "AUTH":
                words = args.split()
                mechanism = words[0].upper()
                if mechanism == "LOGIN":
                    name = b64decode(words[1]).decode() if len(words) > 1 else self.ask("VXNlcm5hbWU6")
                    secret = self.ask("UGFzc3dvcmQ6")
                    who = name if password_ok(name, secret) else None
                else:
                    who = sasl_ok(mechanism, words[1] if len(words) > 1 else self.ask_raw(""))
                if who:
                    user = who
                    self.send("235 2.7.0 Accepted")
                else:
                    self.send("535 5.7.8 Username and Password not accepted")
            elif verb == "QUIT":
                self.send("221 2.0.0 closing connection")
                return
            elif verb == "RSET":
                recipients = []
                self.send("250 OK")
            elif user is None:
                self.send("530 5.7.0 Authentication Required")
            elif verb == "MAIL":
                recipients = []
                self.send("250 OK")
            elif verb == "RCPT":
                recipients.append(re.search(r"<([^>]*)>", args).group(1))
                self.send("250 OK")
            elif verb == "DATA":
                self.send("354 Go ahead")
                lines = []
                while True:
                    raw = self.rfile.readline()
                    if raw in (b".\r\n", b".\n", b""):
                        break
                    lines.append(raw[1:] if raw.startswith(b".") else raw)
                for recipient in recipients:
                    if recipient in accounts():
                        deliver(recipient, b"".join(lines))
                recipients = []
                self.send("250 2.0.0 OK")
            else:
                self.send("502 5.5.1 Unrecognized command")

    def ask_raw(self, prompt):
        self.send("334 " + prompt)
        return self.receive()

    def ask(self, prompt):
        return b64decode(self.ask_raw(prompt)).decode()


class OAuthHandler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def answer(self, status, body=None, headers=()):
        data = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        needed = ("client_id", "redirect_uri", "code_challenge")
        if url.path != "/o/oauth2/v2/auth":
            return self.answer(404, {"error": "not_found"})
        if query.get("response_type") != "code" or query.get("code_challenge_method") != "S256" \
                or not all(query.get(n) for n in needed):
            return self.answer(400, {"error": "invalid_request"})
        known = list(accounts())
        address = query.get("login_hint") if query.get("login_hint") in known else known[0]
        code = secrets.token_urlsafe(24)
        with lock:
            codes[code] = (query["client_id"], query["redirect_uri"], query["code_challenge"], address)
        target = query["redirect_uri"] + ("&" if "?" in query["redirect_uri"] else "?")
        target += urllib.parse.urlencode(dict(code=code, **({"state": query["state"]} if "state" in query else {})))
        self.answer(302, headers=[("Location", target)])

    def do_POST(self):
        form = dict(urllib.parse.parse_qsl(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()))
        if urllib.parse.urlsplit(self.path).path != "/token":
            return self.answer(404, {"error": "not_found"})
        grant = form.get("grant_type")
        with lock:
            if grant == "authorization_code":
                client_id, redirect_uri, challenge, address = codes.pop(form.get("code"), (None,) * 4)
                verifier = form.get("code_verifier", "").encode("ascii")
                computed = base64.urlsafe_b64encode(hashlib.sha256(verifier).digest()).decode().rstrip("=")
                if address is None or form.get("client_id") != client_id \
                        or form.get("redirect_uri") != redirect_uri or computed != challenge:
                    return self.answer(400, {"error": "invalid_grant"})
                refresh = "1//" + secrets.token_urlsafe(32)
                refresh_tokens[refresh] = (client_id, address)
            elif grant == "refresh_token":
                refresh = None
                client_id, address = refresh_tokens.get(form.get("refresh_token"), (None, None))
                if address is None or form.get("client_id") != client_id:
                    return self.answer(400, {"error": "invalid_grant"})
            else:
                return self.answer(400, {"error": "unsupported_grant_type"})
            access = "ya29." + secrets.token_urlsafe(32)
            access_tokens[access] = (address, time.time() + TOKEN_LIFETIME)
        body = {"access_token": access, "expires_in": TOKEN_LIFETIME, "token_type": "Bearer"}
        if refresh:
            body["refresh_token"] = refresh
        self.answer(200, body)


if __name__ == "__main__":
    servers = [TlsServer((HOST, 993), ImapHandler), TlsServer((HOST, 465), SmtpHandler),
               TlsServer((HOST, 443), OAuthHandler)]
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("gmail stand-in listening on %s: 993 IMAP, 465 SMTP, 443 HTTPS" % HOST, flush=True)
    servers[0].serve_forever()
