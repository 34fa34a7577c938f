#!/usr/bin/env python3
"""Stand-in for the platform's sign-in service ("Nexus"), which is not rebuilt here.

A plain HTTP server on this machine that issues and checks HS256 JWTs for the clients it is given:
  POST /auth/token           form grant_type=client_credentials, client_id, client_secret[, scope]
  POST /auth/refresh         form grant_type=refresh_token, refresh_token (the refresh token is replaced)
  POST /auth/validate-token  JSON {"jwt": ...} -> {"valid", "clientId", "userId", "scopes", "expiresAt"}
  GET  /health               200, for health checks
Tokens carry iss/aud as given, sub = the client id, and the platform's "torrozo" claim object.
Refresh tokens live in memory for the life of the process.

  python3 stubs/nexus-standin.py --port 5090 --signing-key KEY --client oe-api:local-client-secret
"""
import argparse, base64, hashlib, hmac, json, secrets, threading, time
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs


def b64url(data: bytes) -> str:
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64url(text: str) -> bytes:
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


class SignIn:
    def __init__(self, key, clients, issuer, audience, lifetime):
        self.key, self.clients = key.encode(), clients
        self.issuer, self.audience, self.lifetime = issuer, audience, lifetime
        self.refresh_tokens = {}  # refresh token -> (client id, scopes)
        self.lock = threading.Lock()

    def sign(self, payload):
        head = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode())
        body = b64url(json.dumps(payload).encode())
        mac = hmac.new(self.key, f"{head}.{body}".encode(), hashlib.sha256).digest()
        return f"{head}.{body}.{b64url(mac)}"

    def issue(self, client_id, scopes):
        now = int(time.time())
        access = self.sign({
            "iss": self.issuer, "aud": self.audience, "sub": client_id, "jti": secrets.token_hex(16),
            "iat": now, "nbf": now, "exp": now + self.lifetime, "scope": " ".join(scopes),
            "torrozo": {"UserType": "service", "ClientId": client_id, "Roles": [],
                        "Permissions": scopes, "ClientType": "confidential"}})
        refresh = secrets.token_urlsafe(32)
        with self.lock:
            self.refresh_tokens[refresh] = (client_id, scopes)
        return 200, {"access_token": access, "token_type": "Bearer", "expires_in": self.lifetime,
                     "refresh_token": refresh, "scope": " ".join(scopes)}

    def token(self, form):
        if form.get("grant_type") != "client_credentials":
            return 400, {"error": "unsupported_grant_type"}
        client_id = form.get("client_id", "")
        if client_id not in self.clients or not hmac.compare_digest(self.clients[client_id], form.get("client_secret", "")):
            return 401, {"error": "invalid_client"}
        return self.issue(client_id, form.get("scope", "").split())

    def refresh(self, form):
        if form.get("grant_type", "refresh_token") != "refresh_token":
            return 400, {"error": "unsupported_grant_type"}
        with self.lock:
            grant = self.refresh_tokens.pop(form.get("refresh_token", ""), None)
        if grant is None:
            return 400, {"error": "invalid_grant"}
        return self.issue(*grant)

    def validate(self, jwt):
        try:
            head, body, mac = jwt.split(".")
            expected = hmac.new(self.key, f"{head}.{body}".encode(), hashlib.sha256).digest()
            if not hmac.compare_digest(expected, unb64url(mac)):
                return 200, {"valid": False, "error": "bad signature"}
            claims = json.loads(unb64url(body))
        except ValueError:
            return 200, {"valid": False, "error": "malformed token"}
        if claims.get("iss") != self.issuer or claims.get("aud") != self.audience:
            return 200, {"valid": False, "error": "wrong issuer or audience"}
        if claims.get("exp", 0) <= time.time():
            return 200, {"valid": False, "error": "expired"}
        expires = datetime.fromtimestamp(claims["exp"], timezone.utc).isoformat().replace("+00:00", "Z")
        return 200, {"valid": True, "clientId": claims.get("sub"), "userId": claims.get("sub"),
                     "scopes": claims.get("scope", "").split(), "expiresAt": expires}


def handler_for(signin):
    class Handler(BaseHTTPRequestHandler):
        def answer(self, status, body):
            data = json.dumps(body).encode()
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_GET(self):
            if self.path == "/health":
                self.answer(200, {"status": "healthy"})
            else:
                self.answer(404, {"error": "not_found"})

        def do_POST(self):
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
            form = {k: v[0] for k, v in parse_qs(raw).items()}
            if self.path == "/auth/token":
                self.answer(*signin.token(form))
            elif self.path == "/auth/refresh":
                self.answer(*signin.refresh(form))
            elif self.path == "/auth/validate-token":
                try:
                    jwt = json.loads(raw or "{}").get("jwt") or ""
                except ValueError:
                    jwt = ""
                self.answer(*signin.validate(jwt))
            else:
                self.answer(404, {"error": "not_found"})

        def log_message(self, format, *args):
            print(f"nexus-standin: {self.command} {self.path} {args[1] if len(args) > 1 else ''}", flush=True)

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Sign-in service stand-in")
    parser.add_argument("--port", type=int, default=5090)
    parser.add_argument("--signing-key", required=True, help="HS256 key, as the program's TorroZo:JwtValidation:SigningKey")
    parser.add_argument("--client", action="append", default=[], help="client_id:client_secret (repeatable)")
    parser.add_argument("--issuer", default="torrozo-api")
    parser.add_argument("--audience", default="oe-kortex")
    parser.add_argument("--lifetime", type=int, default=3600, help="access token lifetime in seconds")
    args = parser.parse_args()
    clients = dict(c.split(":", 1) for c in args.client)
    server = ThreadingHTTPServer(("127.0.0.1", args.port),
                                 handler_for(SignIn(args.signing_key, clients, args.issuer, args.audience, args.lifetime)))
    print(f"nexus-standin: listening on 127.0.0.1:{args.port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
