#!/usr/bin/env python3
# Test stub. Stands in for three outside servers the program reaches over
# HTTP on 127.0.0.1:8790: the RenveRio relay server (/pair /poll /report
# /cancel /request /windows-check /windows-optimize /repair_request /result),
# the RenveRio technicians' sign-in server (/login) and the AI analysis
# server (/ai). In memory only, binds 127.0.0.1 only, standard library only.
# Usage: python3 stubs/server.py --user U --password P --ai-token T [--port 8790]
import argparse, hmac, json, re, secrets, sys, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
SESSIONS = {}  # id -> {"agentToken", "operatorToken", "requests": [dict]}
ARGS = None


class Err(Exception):
    def __init__(self, code, msg):
        self.code, self.msg = code, msg


def same(a, b):
    return isinstance(a, str) and hmac.compare_digest(a.encode(), b.encode())


def session(body, *roles):
    s = SESSIONS.get(body.get("session")) if isinstance(body.get("session"), str) else None
    if s is None:
        raise Err(404, "Sessione sconosciuta.")
    if not any(same(body.get("token"), s[r]) for r in roles):
        raise Err(403, "Token non valido per questa operazione.")
    return s


def new_request(s, kind, profile, actions):
    r = {"requestId": secrets.token_hex(8), "kind": kind, "profile": profile,
         "actions": actions, "answered": False, "report": ""}
    s["requests"].append(r)
    return r


def r_pair(b):
    sid = secrets.token_hex(12)
    s = {"agentToken": secrets.token_hex(24), "operatorToken": secrets.token_hex(24), "requests": []}
    SESSIONS[sid] = s
    return {"session": sid, "agentToken": s["agentToken"], "operatorToken": s["operatorToken"]}


def r_poll(b):
    s = session(b, "agentToken")
    for r in s["requests"]:
        if not r["answered"]:
            return {"requested": True, "requestId": r["requestId"], "kind": r["kind"],
                    "profile": r["profile"], "actions": list(r["actions"])}
    return {"requested": False}


def r_report(b):
    s = session(b, "agentToken")
    for r in s["requests"]:
        if r["requestId"] == b.get("requestId"):
            r["report"], r["answered"] = str(b.get("report", "")), True
            return {"ok": True}
    raise Err(404, "Richiesta sconosciuta.")


def r_cancel(b):
    session(b, "agentToken", "operatorToken")
    del SESSIONS[b["session"]]
    return {"ok": True}


def r_request(b):
    s = session(b, "operatorToken")
    return {"requestId": new_request(s, "diagnostic", str(b.get("profile", "")), [])["requestId"]}


def r_repair(b):
    s = session(b, "operatorToken")
    acts = b.get("actions")
    if not isinstance(acts, list) or not acts:
        return {"accepted": False}
    return {"accepted": True, "requestId": new_request(s, "repair", "pc", [str(a) for a in acts])["requestId"]}


def r_result(b):
    s = session(b, "operatorToken")
    if not s["requests"]:
        return {"ready": False, "requestId": "", "report": ""}
    r = s["requests"][-1]
    return {"ready": r["answered"], "requestId": r["requestId"], "report": r["report"] if r["answered"] else ""}


def r_login(b):
    if same(b.get("user"), ARGS.user) and same(b.get("password"), ARGS.password):
        return {"token": secrets.token_hex(24)}
    raise Err(401, "Credenziali non valide.")


FAIL = r"(error|errore|fail|fallit|non riuscit|impossibile|timeout|timed out)"
RULES = [  # (regex on one lowercase line, description, actions)
    (r"could not resolve|nslookup.*fail|(dns|risoluzione nomi|nslookup).*" + FAIL + "|" + FAIL + ".*(dns|risoluzione nomi)",
     "problema di risoluzione nomi (DNS)", ["DNS_FLUSH"]),
    (r"(spooler|stampant|printer).*(error|errore|stopped|arrestato)|(error|errore|stopped|arrestato).*(spooler|stampant|printer)",
     "errore del servizio di stampa o della stampante", ["SPOOLER_RESTART"]),
    (r"(disk|disco).*(error|errore)|(error|errore).*(disk|disco)|bad sector|settori danneggiati|chkdsk|ntfs",
     "errore del disco o del file system", ["CHKDSK_SCAN"]),
    (r"^(?!.*(sector|settor)).*(corrupt|danneggiat|sfc|file di sistema)",
     "file di sistema danneggiati", ["SFC_SCANNOW", "DISM_RESTOREHEALTH"]),
]


def r_ai(b, headers):
    if not same(headers.get("X-RenveRio-Token"), ARGS.ai_token):
        raise Err(401, "Token AI non valido.")
    report, goal = b.get("report"), b.get("goal", "")
    if not isinstance(report, str):
        raise Err(400, "Rapporto mancante.")
    lines = [l.strip() for l in report.splitlines() if l.strip()]
    out = ["Obiettivo: " + (str(goal).strip() or "(non indicato)"),
           "Rapporto analizzato: %d caratteri, %d righe." % (len(report), len(report.splitlines()))]
    actions = []
    for rx, what, acts in RULES:
        hit = next((l for l in lines if re.search(rx, l.lower())), None)
        if hit is not None:
            out.append("- Rilevato %s. Riga: \"%s\" -> %s" % (what, hit[:200], ", ".join(acts)))
            actions += [a for a in acts if a not in actions]
    if not actions:
        out.append("Nessun problema noto rilevato nel rapporto.")
    return {"analysis": "\n".join(out), "repair_actions": actions}


ROUTES = {"/pair": r_pair, "/poll": r_poll, "/report": r_report, "/cancel": r_cancel,
          "/request": r_request, "/windows-check": r_request, "/windows-optimize": r_request,
          "/repair_request": r_repair, "/result": r_result, "/login": r_login}


class Handler(BaseHTTPRequestHandler):
    def send(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            n = int(self.headers.get("Content-Length") or 0)
            if n > 4 * 1024 * 1024:
                raise Err(413, "Richiesta troppo grande.")
            try:
                body = json.loads(self.rfile.read(n).decode("utf-8") or "{}")
            except ValueError:
                raise Err(400, "JSON non valido.")
            if not isinstance(body, dict):
                raise Err(400, "JSON non valido: atteso un oggetto.")
            with LOCK:
                if self.path == "/ai":
                    self.send(200, r_ai(body, self.headers))
                elif self.path in ROUTES:
                    self.send(200, ROUTES[self.path](body))
                else:
                    raise Err(404, "Percorso sconosciuto.")
        except Err as e:
            self.send(e.code, {"error": e.msg})

    def do_GET(self):
        self.send(405, {"error": "Usare POST."})

    def log_message(self, fmt, *a):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % a))


def main():
    global ARGS
    p = argparse.ArgumentParser(description="Stub relay / sign-in / AI server (127.0.0.1 only)")
    p.add_argument("--user", required=True)
    p.add_argument("--password", required=True)
    p.add_argument("--ai-token", required=True)
    p.add_argument("--port", type=int, default=8790)
    ARGS = p.parse_args()
    srv = ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    sys.stderr.write("stub server su http://127.0.0.1:%d\n" % ARGS.port)
    try:
        srv.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
