#!/usr/bin/env python3
# Stand-in for the HTTP proxy of the user's network: it asks for Basic credentials and tunnels
# CONNECT once they are right. Without them, or with wrong ones, it answers
#   HTTP/1.1 407 <realm>            (the agent titles its sign-in dialog with the reason phrase; Mono
#                                    gives the standard "Proxy Authentication Required" for a CONNECT)
#   Proxy-Authenticate: Basic realm="<realm>"
# and closes the connection. Credentials are checked against --user/--password. Targets are
# reached only on loopback, as with the gateway stand-in. Other methods than CONNECT get 405.
#
# Start:  python3 stubs/proxy/proxy.py --port 3128 --user alice --password secret
# Mono reads the system proxy from http_proxy (not https_proxy) and always goes direct to a
# loopback host (127.x, localhost), so the agent names the gateway gateway.localhost, which this
# proxy resolves to loopback as RFC 6761 says (the gateway's certificate must name it):
#   http_proxy=http://127.0.0.1:3128 stubs/host/run.sh .../TelbetroWebAgent.exe --action connect --server gateway.localhost:8443 ...
import argparse, base64, ipaddress, select, socket, sys, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class Proxy(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    rbufsize = 0       # bytes after the CONNECT request stay in the socket for the pump

    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s\n" % (time.strftime("%H:%M:%S"), fmt % args))
        sys.stdout.flush()

    def refuse(self, code, reason, headers=()):
        self.send_response(code, reason)
        for k, v in headers:
            self.send_header(k, v)
        self.send_header("Content-Length", "0")
        self.send_header("Connection", "close")
        self.end_headers()
        self.close_connection = True

    def user(self):
        kind, _, token = (self.headers.get("Proxy-Authorization") or "").partition(" ")
        try:
            name, _, password = base64.b64decode(token).decode("utf-8").partition(":")
        except ValueError:
            return None
        return name if kind.lower() == "basic" and (name, password) == (O.user, O.password) else None

    def do_CONNECT(self):
        user = self.user()
        if user is None:
            self.log_message("407 for CONNECT %s (%s)", self.path,
                             "wrong credentials" if "Proxy-Authorization" in self.headers else "no credentials")
            return self.refuse(407, O.realm, [("Proxy-Authenticate", 'Basic realm="%s"' % O.realm)])
        host, _, port = self.path.rpartition(":")
        try:
            name = host.strip("[]").rstrip(".")
            if name.lower().endswith(".localhost"):      # RFC 6761: names under localhost are loopback
                name = "localhost"
            address = socket.getaddrinfo(name, int(port), type=socket.SOCK_STREAM)[0][4]
            if not ipaddress.ip_address(address[0]).is_loopback:
                return self.refuse(403, "Forbidden")
            remote = socket.create_connection(address[:2], timeout=10)
        except (OSError, ValueError) as e:
            self.log_message("502 for CONNECT %s: %s", self.path, e)
            return self.refuse(502, "Bad Gateway")
        self.log_message("CONNECT %s for %s", self.path, user)
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        self.close_connection = True
        with remote:
            sockets = [self.connection, remote]
            try:
                while True:
                    readable, _, _ = select.select(sockets, [], [], 300)
                    if not readable:
                        return
                    for s in readable:
                        data = s.recv(65536)
                        if not data:
                            return
                        (remote if s is self.connection else self.connection).sendall(data)
            except OSError:
                return

    def do_GET(self):
        self.refuse(405, "Method Not Allowed")

    do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_GET


if __name__ == "__main__":
    a = argparse.ArgumentParser(description="Proxy stand-in: Basic proxy authentication, then CONNECT.")
    a.add_argument("--host", default="127.0.0.1")
    a.add_argument("--port", type=int, default=3128)
    a.add_argument("--user", required=True)
    a.add_argument("--password", required=True)
    a.add_argument("--realm", default="Proxy sign-in")
    O = a.parse_args()
    server = ThreadingHTTPServer((O.host, O.port), Proxy)
    server.daemon_threads = True
    print("proxy on http://%s:%d  realm %r" % (O.host, O.port, O.realm), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
