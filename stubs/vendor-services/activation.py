"""Stand-in for the vendor's licence activation service (BraranixMachineLicenseBinding.Authority,
https://activation.example/activation-api.php). It holds no licences and never issues a signed
receipt, so it always refuses, with the error replies the binding reads: a well-formed "activate"
request gets 403 with code "license_not_found", or "license_device_mismatch" when the same licence
text was already presented from another deviceId; anything else gets 400 "invalid_request".
GET /_stub/activation/requests lists the requests received (the licence only as its SHA-256).
"""
import hashlib
import re

from body import json_object

PATHS = ["/activation-api.php", "/_stub/activation/"]
requests = []
devices = {}


def handle(method, path, query, headers, body):
    if path.startswith("/_stub/activation/"):
        return 200, "application/json", requests
    data = json_object(body) or {}
    license_hash = hashlib.sha256(str(data.get("license", "")).encode()).hexdigest()
    device = str(data.get("deviceId", ""))
    requests.append({"action": data.get("action", ""), "product": data.get("product", ""),
                     "licenseHash": license_hash, "deviceId": device, "macHash": data.get("macHash", "")})
    if (method != "POST" or data.get("action") != "activate" or not data.get("license") or not data.get("product")
            or not re.fullmatch(r"[0-9a-f]{64}", device) or not re.fullmatch(r"[0-9a-f]{64}", str(data.get("macHash", "")))):
        return 400, "application/json", {"ok": False, "code": "invalid_request", "error": "Invalid activation request."}
    first = devices.setdefault((data["product"], license_hash), device)
    if first != device:
        return 403, "application/json", {"ok": False, "code": "license_device_mismatch",
                                         "error": "This licence is linked to another computer."}
    return 403, "application/json", {"ok": False, "code": "license_not_found",
                                     "error": "This licence is not known to the activation service."}
