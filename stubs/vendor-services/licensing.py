"""Stand-in for the vendor's licensing service (EmployeeAddressAuthority,
https://licensing.vendor.example/online-api.php), which assigns the employee portal address of a
Time Attendance licence. It has no assignments, so it always refuses: a well-formed
"attendance/address" request gets 403 with code "online_not_assigned", anything else 400 with
code "invalid_request", as the program reads a refusal (GymServer.AskLicenseStudioForEmployeeAddress).
GET /_stub/licensing/requests lists the requests received.
"""

from body import json_object

PATHS = ["/online-api.php", "/_stub/licensing/"]
requests = []


def handle(method, path, query, headers, body):
    if path.startswith("/_stub/licensing/"):
        return 200, "application/json", requests
    data = json_object(body) or {}
    requests.append({"action": data.get("action", ""), "product": data.get("product", ""),
                     "license": data.get("license", ""), "deviceId": data.get("deviceId", "")})
    if method != "POST" or data.get("action") != "attendance/address" or not data.get("license") or not data.get("product"):
        return 400, "application/json", {"ok": False, "onlineProtocolVersion": "1", "code": "invalid_request"}
    return 403, "application/json", {"ok": False, "onlineProtocolVersion": "1", "product": data["product"],
                                     "code": "online_not_assigned", "error": "No portal address is assigned to this licence."}
