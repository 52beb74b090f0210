#!/usr/bin/env python3
# Stand-in for the remote-access gateway: its HTTPS API (/__api__/...), the CONNECT tunnel it
# offers inside TLS on the same port, the files it serves after logon (/postauth...), and its
# licence server. The licence is never granted: GET .../license says {"licensed": false} and
# POST .../status and POST .../license are always refused; nothing changes that.
#
# Start:  python3 stubs/gateway/gateway.py --port 8443 --policy stubs/gateway/policy.json
#         (creates cert.pem/key.pem beside this file on first run; --trust makes Mono trust it)
#
# Policy file (JSON, re-read on every request, so it may be edited while the gateway runs):
#   version            string, answered by GET /__api__/Version
#   realmName          string, and deviceVpn {"enabled": bool}: GET <loc>/state
#   agents             {name: {"windows": "x.y.z"} or null}: catalogue for /__api__/config/agents/<name>
#   sessionAgents      [name or {"agentName", "versions"}, ...], names from the catalogue: GET <loc>/agents
#   portMappings       [{"name", "services": [{"local": {address, port}, "remote": {address, port}}]}]
#   microInterrogation [key, ...]: GET <loc>/agentinfo answers {key: null, ...}
#   dependence_file    object or null; literals [{"id", "key", "values"}]: GET <loc>/interrogation
#   zone               {"name", "type", "message", "forceCommand": null or e.g. "REMEDIATE"}
#   epcUpdateInterval, inactivityTimeout, registerDeviceState (0..4): ints; dataPrivacyWarning: string
#   is_ct_allow, tunnelClientsDisabled: bools
#   branding           {"checksum": path, "custom": path}: GET <loc>/branding/<type>
#   files              {"/url/path": local path, "/url/prefix/": local folder}: downloads (session cookie)
#   failures           {"license" | "EPC" | "RECURRING_EPC": [code or null, ...]}: the n-th GET <loc>/license,
#                      or POST <loc>/interrogation of that type, of a teamid is answered with the n-th code
#                      (4xx/5xx); null, or past the list's end, gives the usual answer
#   Relative local paths are resolved against the policy file's folder.
# <loc> is /__api__/logon/<teamid>. A teamid becomes a known logon when it reads or posts agentinfo
# or posts status, and stops being one at DELETE <loc>. Downloads and CONNECT need the cookie
# EXTRAWEB_ID=<known teamid>. CONNECT reaches any port on a loopback host (127.0.0.1, [::1],
# localhost, 127.x) and nothing else. What the agent posts is written as JSON under --state DIR/<teamid>/.
import argparse, ipaddress, json, os, re, select, socket, ssl, subprocess, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
TEAMID = r"(?P<team>[A-Za-z0-9_~-][A-Za-z0-9_.~-]*)"
lock = threading.Lock()
known = set()          # teamids of live logons
sessions = {}          # teamid -> {"context": int, "zone": last zoneCommand}
served = {}            # (teamid, kind) -> requests of that kind so far, for the policy's "failures"


class Refusal(Exception):
    def __init__(self, code, message):
        super().__init__(message)
        self.code, self.message = code, message


def make_cert(cert, key):
    # A subject of its own per certificate: Mono's store files certificates by subject hash, so two
    # trusted certificates with the same subject would overwrite each other. DNS:127.0.0.1 is there
    # because Mono's TLS checks a host given as an IP address against the DNS names only.
    r = subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825",
                    "-keyout", key, "-out", cert, "-subj", "/CN=localhost/O=Gateway stand-in %s" % os.urandom(4).hex(),
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1,DNS:gateway.localhost",
                    "-addext", "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign",
                    "-addext", "extendedKeyUsage=serverAuth"], capture_output=True, text=True)
    if r.returncode:
        sys.exit("openssl failed: " + r.stderr)
    os.chmod(key, 0o600)


def mono_untrust(cert):
    # cert-sync (Mono 6.8) can add but not remove: delete the store files holding this certificate.
    with open(cert) as f:
        der = ssl.PEM_cert_to_DER_cert(f.read())
    base = os.path.join(os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"), ".mono")
    removed = 0
    for store in ("certs/Trust", "new-certs/Trust"):           # legacy store (DER), BTLS store (PEM)
        folder = os.path.join(base, store)
        for name in os.listdir(folder) if os.path.isdir(folder) else []:
            path = os.path.join(folder, name)
            with open(path, "rb") as f:
                data = f.read()
            pems = re.findall(rb"-----BEGIN CERTIFICATE-----.+?-----END CERTIFICATE-----", data, re.S)
            if data == der or der in [ssl.PEM_cert_to_DER_cert(p.decode()) for p in pems]:
                os.remove(path)
                removed += 1
                print("removed", path)
    print("%d store file(s) removed" % removed)


def write_state(team, name, value, append=False):
    folder = os.path.join(STATE, team)
    with lock:
        os.makedirs(folder, exist_ok=True)
        path = os.path.join(folder, name + ".json")
        if append:
            try:
                with open(path) as f:
                    value = json.load(f) + [value]
            except (OSError, ValueError):
                value = [value]
        with open(path + ".tmp", "w") as f:
            json.dump(value, f, indent=2)
        os.replace(path + ".tmp", path)


def is_loopback(host):
    try:
        return ipaddress.ip_address(host).is_loopback
    except ValueError:
        return host.lower() == "localhost"


def now():
    return time.strftime("%Y-%m-%dT%H:%M:%S%z")


class Gateway(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    rbufsize = 0       # no read-ahead: bytes after a CONNECT request stay in the socket for the pump
    timeout = 300

    # ---- plumbing ----
    def log_message(self, fmt, *args):
        sys.stdout.write("%s %s %s\n" % (time.strftime("%H:%M:%S"), self.client_address[0], fmt % args))
        sys.stdout.flush()

    def policy(self):
        with open(POLICY) as f:
            return json.load(f)

    def local(self, path):
        return path if os.path.isabs(path) else os.path.join(os.path.dirname(os.path.abspath(POLICY)), path)

    def send(self, code, body=b"", ctype="application/json", headers=()):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def read_exact(self, n):
        data = b""
        while len(data) < n:
            chunk = self.rfile.read(n - len(data))
            if not chunk:
                raise Refusal(400, "body cut short")
            data += chunk
        return data

    def raw_body(self):
        if "chunked" in self.headers.get("Transfer-Encoding", "").lower():
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline().strip():
                        pass
                    return data
                data += self.read_exact(size)
                self.rfile.readline()
        return self.read_exact(int(self.headers.get("Content-Length") or 0))

    def body(self):
        try:
            return json.loads(self.raw.decode("utf-8-sig")) if self.raw.strip() else None
        except ValueError:
            raise Refusal(400, "body is not JSON")

    def cookie_team(self):
        for part in ";".join(self.headers.get_all("Cookie") or []).split(";"):
            name, _, value = part.strip().partition("=")
            if name == "EXTRAWEB_ID":
                value = value.strip().strip('"')
                with lock:
                    if value in known:
                        return value
        return None

    def dispatch(self):
        try:
            self.raw = self.raw_body()     # always read, so a refused request leaves no bytes behind
            path = self.path.split("?", 1)[0]
            for method, pattern, handler in ROUTES:
                m = re.fullmatch(pattern, path)
                if m and method == self.command:
                    return handler(self, self.policy(), **m.groupdict())
            if self.command == "GET":
                return self.download(self.policy(), path)
            raise Refusal(404, "no such resource: %s %s" % (self.command, path))
        except Refusal as e:
            self.send(e.code, {"message": e.message})
        except (BrokenPipeError, ConnectionResetError):
            raise
        except Exception as e:          # a broken policy file, say
            self.close_connection = True
            self.send(500, {"message": "gateway error: %s: %s" % (type(e).__name__, e)})

    do_GET = do_POST = do_PATCH = do_DELETE = do_PUT = do_HEAD = dispatch

    def failure(self, p, team, kind):
        codes = p.get("failures", {}).get(kind) or []
        with lock:
            n = served[team, kind] = served.get((team, kind), -1) + 1
        if n < len(codes) and codes[n] is not None:
            if not 400 <= int(codes[n]) < 600:
                raise ValueError("failures: %s is not an error code" % codes[n])
            raise Refusal(int(codes[n]), "%s answered %s by the policy's failures" % (kind, codes[n]))

    # ---- API ----
    def version(self, p):
        self.send(200, {"version": p.get("version", "")})

    def config_agent(self, p, name):
        catalogue = p.get("agents", {})
        match = [k for k in catalogue if k.lower() == name.lower()]
        if not match:
            raise Refusal(404, "unknown agent: %s" % name)
        self.send(200, {"agentName": match[0], "versions": catalogue[match[0]]})

    def get_agentinfo(self, p, team):
        with lock:
            known.add(team)
        self.send(200, {key: None for key in p.get("microInterrogation", [])})

    def post_agentinfo(self, p, team):
        answers = self.body()
        with lock:
            known.add(team)
        write_state(team, "agentinfo", {"time": now(), "answers": answers})
        self.send(200, {})

    def post_status(self, p, team):
        status = self.body()
        with lock:
            known.add(team)
        write_state(team, "status", {"time": now(), "status": status})
        raise Refusal(403, "not licensed")

    def get_license(self, p, team):
        self.failure(p, team, "license")
        self.send(200, {"licensed": False})

    def post_license(self, p, team):
        self.body()
        raise Refusal(403, "not licensed")

    def get_interrogation(self, p, team):
        self.send(200, {"dependence_file": p.get("dependence_file"),
                        "zone_interrogation_list": p.get("literals", [])})

    def post_interrogation(self, p, team):
        posted = self.body()
        if not isinstance(posted, dict) or posted.get("type") not in ("EPC", "RECURRING_EPC"):
            raise Refusal(400, "type must be EPC or RECURRING_EPC")
        self.failure(p, team, posted["type"])
        info = posted.get("interrogation_info") or {}
        if not isinstance(info, dict):
            raise Refusal(400, "interrogation_info must be an object")
        ids = list(dict.fromkeys(lit.get("id") for lit in p.get("literals", [])))
        failed = [i for i in ids if not (isinstance(info.get(i), dict) and info[i].get("result") is True)]
        zone = p.get("zone", {})
        if zone.get("forceCommand"):
            command = zone["forceCommand"]
        elif not failed:
            command = "ALLOW"
        else:
            command = "DENY" if posted["type"] == "EPC" else "LOGOUT"
        with lock:
            s = sessions.setdefault(team, {"context": len(sessions) + 1, "zone": None})
            changed, s["zone"] = s["zone"] is not None and s["zone"] != command, command
        result = {
            "zoneCommand": command,
            "zoneName": zone.get("name", "Default"),
            "zoneType": zone.get("type", "secured"),
            "zoneMessage": zone.get("message", "") if not failed else "failed: " + ", ".join(map(str, failed)),
            "zoneChanged": changed,
            "epcUpdateInterval": int(p.get("epcUpdateInterval", 0)),
            "inactivityTimeout": int(p.get("inactivityTimeout", 0)),
            "registerDeviceState": max(0, min(4, int(p.get("registerDeviceState", 0)))),
            "dataPrivacyWarning": p.get("dataPrivacyWarning", ""),
            "is_ct_allow": bool(p.get("is_ct_allow", True)),
            "tunnelClientsDisabled": bool(p.get("tunnelClientsDisabled", False)),
            "sessionContextId": s["context"],
            "remediationResourceLinks": None,
        }
        write_state(team, "interrogation", {"time": now(), "posted": posted, "failed": failed,
                                            "result": result}, append=True)
        self.send(200, result)

    def patch_interrogation(self, p, team):
        posted = self.body()
        if not isinstance(posted, dict) or not isinstance(posted.get("registerDeviceResult"), bool):
            raise Refusal(400, "registerDeviceResult must be true or false")
        write_state(team, "registerDevice", {"time": now(), "registerDeviceResult": posted["registerDeviceResult"]},
                    append=True)
        self.send(200, {})

    def state(self, p, team):
        self.send(200, {"realmName": p.get("realmName", ""),
                        "deviceVpn": {"enabled": bool(p.get("deviceVpn", {}).get("enabled", False))}})

    def agents(self, p, team):
        catalogue = p.get("agents", {})
        self.send(200, [a if isinstance(a, dict) else {"agentName": a, "versions": catalogue.get(a)}
                        for a in p.get("sessionAgents", [])])

    def portmappings(self, p, team):
        self.send(200, p.get("portMappings", []))

    def branding(self, p, team, kind):
        path = p.get("branding", {}).get(kind)
        if not path or not os.path.isfile(self.local(path)):
            raise Refusal(404, "no %s branding" % kind)
        with open(self.local(path), "rb") as f:
            data = f.read()
        self.send(200, data, "application/octet-stream",
                  [("Content-Disposition", 'attachment; filename="%s"' % os.path.basename(path))])

    def logoff(self, p, team):
        with lock:
            was_known = team in known
            known.discard(team)
        write_state(team, "logoff", {"time": now(), "wasLoggedOn": was_known})
        self.send(200, {"message": "logged off"})

    def download(self, p, path):
        files, target = p.get("files", {}), None
        if path in files:
            target = self.local(files[path])
        else:
            for prefix, folder in sorted(files.items(), key=lambda kv: len(kv[0])):   # longest prefix wins
                rest = path[len(prefix):]
                if prefix.endswith("/") and path.startswith(prefix) and \
                        all(part not in ("", ".", "..") for part in rest.split("/")):
                    target = os.path.join(self.local(folder), rest)
        if not target:
            raise Refusal(404, "no such resource: GET %s" % path)
        if not self.cookie_team():
            raise Refusal(403, "no session")
        if not os.path.isfile(target):
            raise Refusal(404, "no such file: %s" % path)
        with open(target, "rb") as f:
            data = f.read()
        text = os.path.splitext(target)[1].lower() in (".ver", ".ini", ".txt")
        self.send(200, data, "text/plain; charset=utf-8" if text else "application/octet-stream")

    # ---- CONNECT ----
    def do_CONNECT(self):
        m = re.fullmatch(r"\[([0-9A-Fa-f:.]+)\]:(\d+)|([^:\[\]]+):(\d+)", self.path)
        host, port = (m.group(1) or m.group(3), int(m.group(2) or m.group(4))) if m else (None, 0)
        team = self.cookie_team()
        self.close_connection = True
        if not m or not 0 < port < 65536:
            return self.send(400, {"message": "bad CONNECT target"})
        if not team:
            return self.send(403, {"message": "no session"})
        if not is_loopback(host):     # only loopback is reachable where this stand-in runs
            return self.send(403, {"message": "target not allowed: %s" % self.path})
        try:
            remote = socket.create_connection((host, port), timeout=10)
        except OSError as e:
            return self.send(502, {"message": "cannot reach %s: %s" % (self.path, e)})
        self.log_request(200)
        self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
        try:
            pump(self.connection, remote)
        finally:
            remote.close()
            self.log_message("CONNECT %s closed", self.path)


def pump(client, remote):
    """Forward bytes both ways until the remote side is done (or either side fails)."""
    client.setblocking(False)
    remote.setblocking(False)
    out = {client: b"", remote: b""}       # bytes waiting to be written to each socket
    reading = {client: True, remote: True}
    peer = {client: remote, remote: client}
    half_closed = False
    while reading[remote] or out[client]:
        if not reading[client] and not out[remote] and not half_closed:
            remote.shutdown(socket.SHUT_WR)
            half_closed = True
        rl = [s for s in (client, remote) if reading[s] and not out[peer[s]]]
        wl = [s for s in (client, remote) if out[s]]
        ready = client in rl and client.pending() > 0
        r, w, _ = select.select(rl, wl, [], 0 if ready else 60)
        if ready and client not in r:
            r.append(client)
        try:
            for s in r:
                try:
                    data = s.recv(65536)
                except (ssl.SSLWantReadError, ssl.SSLWantWriteError, BlockingIOError):
                    continue
                if data:
                    out[peer[s]] += data
                else:
                    reading[s] = False
            for s in w:
                try:
                    out[s] = out[s][s.send(out[s]):]
                except (ssl.SSLWantReadError, ssl.SSLWantWriteError, BlockingIOError):
                    pass
        except OSError:
            return


ROUTES = [
    ("GET", r"/__api__/[Vv]ersion", Gateway.version),
    ("GET", r"/__api__/config/agents/(?P<name>[^/]+)", Gateway.config_agent),
    ("GET", r"/__api__/logon/%s/agentinfo" % TEAMID, Gateway.get_agentinfo),
    ("POST", r"/__api__/logon/%s/agentinfo" % TEAMID, Gateway.post_agentinfo),
    ("POST", r"/__api__/logon/%s/status" % TEAMID, Gateway.post_status),
    ("GET", r"/__api__/logon/%s/license" % TEAMID, Gateway.get_license),
    ("POST", r"/__api__/logon/%s/license" % TEAMID, Gateway.post_license),
    ("GET", r"/__api__/logon/%s/interrogation" % TEAMID, Gateway.get_interrogation),
    ("POST", r"/__api__/logon/%s/interrogation" % TEAMID, Gateway.post_interrogation),
    ("PATCH", r"/__api__/logon/%s/interrogation" % TEAMID, Gateway.patch_interrogation),
    ("GET", r"/__api__/logon/%s/state" % TEAMID, Gateway.state),
    ("GET", r"/__api__/logon/%s/agents" % TEAMID, Gateway.agents),
    ("GET", r"/__api__/logon/%s/portmappings" % TEAMID, Gateway.portmappings),
    ("GET", r"/__api__/logon/%s/branding/(?P<kind>checksum|custom)" % TEAMID, Gateway.branding),
    ("DELETE", r"/__api__/logon/%s/?" % TEAMID, Gateway.logoff),
]


class TLSServer(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # The TLS handshake runs here, in the connection's own thread.
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as e:
            print("%s TLS handshake with %s failed: %s" % (time.strftime("%H:%M:%S"), client_address[0], e), flush=True)
            return
        try:
            super().finish_request(request, client_address)
        finally:
            try:
                request.close()
            except OSError:
                pass


def main():
    global POLICY, STATE
    a = argparse.ArgumentParser(description="Gateway stand-in: HTTPS API, CONNECT tunnel, licence server.")
    a.add_argument("--host", default="127.0.0.1")
    a.add_argument("--port", type=int, default=8443)
    a.add_argument("--policy", default=os.path.join(HERE, "policy.json"))
    a.add_argument("--cert", default=os.path.join(HERE, "cert.pem"))
    a.add_argument("--key", default=os.path.join(HERE, "key.pem"))
    a.add_argument("--state", default=os.path.join(HERE, "state"))
    a.add_argument("--make-cert", action="store_true", help="(re)create the certificate and exit")
    a.add_argument("--trust", action="store_true", help="make Mono trust the certificate (cert-sync --user) and exit")
    a.add_argument("--untrust", action="store_true", help="remove the certificate from Mono's user stores and exit")
    o = a.parse_args()
    if o.make_cert or not (os.path.isfile(o.cert) and os.path.isfile(o.key)):
        make_cert(o.cert, o.key)
        print("created certificate %s (key %s)" % (o.cert, o.key), flush=True)
    if o.trust:
        sys.exit(subprocess.run(["cert-sync", "--user", o.cert]).returncode)
    if o.untrust:
        return mono_untrust(o.cert)
    if o.make_cert:
        return
    POLICY, STATE = os.path.abspath(o.policy), os.path.abspath(o.state)
    with open(POLICY) as f:
        json.load(f)     # fail early on a broken policy
    os.makedirs(STATE, exist_ok=True)
    server = TLSServer((o.host, o.port), Gateway)
    server.context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    server.context.load_cert_chain(o.cert, o.key)
    print("gateway on https://%s:%d  policy %s  state %s  cert %s" % (o.host, o.port, POLICY, STATE, o.cert), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
