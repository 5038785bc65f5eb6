"""Stand-in for the BRARANIX Online service (https://gym.vendor.example/api.php?action=...), the
club's online portal that GymServer.OnlineRequest calls with JSON and its Bearer agent key.

Every request needs a Bearer key. license-check answers for any club and always refuses (allowed
false). For the other actions the club must be known: its provisioning file (from
/api/online/provision) posted to /_stub/online/provision, the Bearer key hashing (SHA-256) to that
file's agentHash and the body naming its tenantId. Actions: ping, sync (keeps the upload;
revisions must increase), disable, notify (push is ready once an upload with member accounts
arrived), management (the club's pending jobs) and management-result (keeps the report and drops
the job).

Test paths: POST /_stub/online/provision {provisioning file}, POST /_stub/online/job
{tenantId, path, body[, id]} -> {id}, POST /_stub/online/push {tenantId, enabled},
GET /_stub/online/state -> every request and each club's uploads, jobs and results.
"""
import hashlib
import threading
import uuid

from body import json_object

PATHS = ["/api.php", "/_stub/online/"]
state = {"requests": [], "tenants": {}}
lock = threading.Lock()


def reply(status, value):
    return status, "application/json", value


def handle(method, path, query, headers, body):
    data = json_object(body)
    if data is None:
        return reply(400, {"ok": False, "error": "The request is not a JSON object."})
    with lock:
        if path.startswith("/_stub/online/"):
            return stub(method, path[len("/_stub/online/"):], data)
        return api(method, (query.get("action") or [""])[0], headers.get("Authorization") or "", data)


def api(method, action, authorization, data):
    tenant = state["tenants"].get(str(data.get("tenantId")))
    state["requests"].append({"action": action, "tenantId": data.get("tenantId"), "authorization": authorization != ""})
    if method != "POST":
        return reply(405, {"ok": False, "error": "Use POST."})
    if not authorization.startswith("Bearer "):
        return reply(401, {"ok": False, "error": "The agent key is missing."})
    # The licence answer depends on the studio licence alone, so it comes before provisioning.
    if action == "license-check":
        return reply(200, {"ok": True, "allowed": False, "expires": None, "message": "This licence does not include BRARANIX Online."})
    if tenant is None or hashlib.sha256(authorization[7:].encode()).hexdigest() != tenant["agentHash"]:
        return reply(403, {"ok": False, "error": "This agent key is not provisioned for this club."})
    if action == "ping":
        return reply(200, {"ok": True, "tenantId": data["tenantId"], "name": tenant["name"]})
    if action in ("sync", "disable"):
        revision = data.get("revision")
        if not isinstance(revision, int) or revision <= tenant["revision"]:
            return reply(409, {"ok": False, "error": "The revision must be higher than %d." % tenant["revision"]})
        tenant["revision"] = revision
        tenant["enabled"] = action == "sync"
        if action == "sync":
            tenant["uploads"].append(data)
        return reply(200, {"ok": True, "revision": revision})
    if action == "notify":
        ready = any(upload.get("accounts") for upload in tenant["uploads"])
        return reply(200, {"ok": True, "pushReady": ready, "enabled": ready and tenant["push"]})
    if action == "management":
        return reply(200, {"ok": True, "jobs": tenant["jobs"]})
    if action == "management-result":
        tenant["jobs"] = [job for job in tenant["jobs"] if job["id"] != data.get("id")]
        tenant["results"].append(data)
        return reply(200, {"ok": True})
    return reply(400, {"ok": False, "error": "Unknown action."})


def stub(method, name, data):
    if name == "state" and method == "GET":
        return reply(200, state)
    if name == "provision" and method == "POST":
        state["tenants"][str(data.get("tenantId"))] = {"name": data.get("name"), "agentHash": data.get("agentHash"), "revision": 0,
                                                       "enabled": False, "push": False, "uploads": [], "jobs": [], "results": []}
        return reply(200, {"tenantId": data.get("tenantId")})
    tenant = state["tenants"].get(str(data.get("tenantId")))
    if tenant is None:
        return reply(404, {"error": "Provision the club first."})
    if name == "job" and method == "POST":
        job = {"id": data.get("id") or uuid.uuid4().hex, "path": data.get("path"), "body": data.get("body") or {}}
        tenant["jobs"].append(job)
        return reply(200, {"id": job["id"]})
    if name == "push" and method == "POST":
        tenant["push"] = bool(data.get("enabled"))
        return reply(200, {"push": tenant["push"]})
    return reply(404, {"error": "not found"})
