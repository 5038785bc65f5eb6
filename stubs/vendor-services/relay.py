"""Stand-in for the vendor's recovery email relay (GymRecoveryRelay): /time-recovery/send.php mails
a code the program made (JSON {email, code, license}). Nothing is mailed: each message is recorded.

Tests read /_stub/relay/last?email=ADDRESS ({email, code, license}; 404 when none) and
/_stub/relay/sent (every recorded message). A request without a licence code is refused with 403,
as the real relay does; the licence code itself is not checked here.
"""
import re
import threading

from body import json_object

PATHS = ["/time-recovery/", "/_stub/relay/"]

lock = threading.Lock()
sent = []          # recorded messages, oldest first


def reply(status, data):
    return status, "application/json", data


def handle(method, path, query, headers, body):
    if path == "/_stub/relay/sent":
        with lock:
            return reply(200, list(sent))
    if path == "/_stub/relay/last":
        email = (query.get("email") or [""])[0].lower()
        with lock:
            found = [m for m in sent if m["email"].lower() == email]
        return reply(200, found[-1]) if found else reply(404, {"error": "no mail for " + email})
    if method != "POST":
        return reply(405, {"ok": False})
    data = json_object(body)
    if data is None:
        return reply(400, {"ok": False, "error": "invalid JSON"})
    email = str(data.get("email") or "")
    if path == "/time-recovery/send.php":
        code = str(data.get("code") or "")
        if not data.get("license"):
            return reply(403, {"ok": False, "error": "licence required"})
        if "@" not in email or not re.fullmatch(r"[0-9]{4,10}", code):
            return reply(400, {"ok": False, "error": "email and code required"})
        with lock:
            sent.append({"email": email, "code": code, "license": data["license"]})
        return reply(200, {"ok": True})
    return reply(404, {"ok": False})
