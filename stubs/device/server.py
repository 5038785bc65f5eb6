#!/usr/bin/env python3
"""Stand-in for the door and attendance terminals the program drives: a Hikvision access terminal
(ISAPI over HTTP, digest authentication), an Akuvox terminal (its HTTP API under new_api/ and api/,
plus its web admin under web/ for face upload) and the device side of the Hikvision HCNetSDK and
Dahua NetSDK wrappers (stubs/HCNetSDK, stubs/NetSDKCS reach it over the /_sdk/ paths below).

Start: python3 stubs/device/server.py --port 8810 [--username admin] [--password device-pass]
[--also-port 8000] (the same device on a second port, e.g. the HCNetSDK port that hik-auto tries first).
It prints one line when it listens. The same port also speaks TLS (a self-signed certificate is made
at start), so https:// and the Akuvox certificate read work on it too.

Users, cards, schedules, fingerprints, faces, doors/relays and access events live in memory; every
reply is computed from them. Test control paths (no authentication):
  GET  /_stub/state                      the whole state as JSON
  POST /_stub/config {...}               model, firmware, doors, openSeconds, newApi, legacyApi,
                                         sdkUnsupported (ISAPI paths the SDK tunnel refuses), caps
  POST /_stub/events [{...}] or {...}    add access events: member, card, reader (1-6), minor (1),
                                         major (5), type ("Card"), status ("Succ"), time (ISO, now)
  POST /_stub/present {card, fingerprint, face (base64 JPEG)}  what the next capture reads
  POST /_stub/<hik|akuvox|dahua>/<users|cards|schedules> [{...}]  add or change stored records
"""
import argparse
import base64
import datetime
import hashlib
import json
import os
import re
import secrets
import shutil
import socket
import ssl
import tempfile
import threading
import time
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

lock = threading.RLock()
options = None
state = {
    "config": {"model": "DS-K1T671M", "firmware": "V3.2.30 build 220114", "akuvoxModel": "R29C",
               "akuvoxFirmware": "29.30.1.1", "doors": 2, "openSeconds": 5, "newApi": True, "legacyApi": True,
               "sdkUnsupported": [], "planTemplates": ["1"],
               "caps": {"isSupportCaptureCardInfo": True, "isSupportCaptureFingerPrint": True,
                        "isSupportCaptureFace": True, "isSupportPassword": True, "isSupportCardInfo": True}},
    "hik": {"users": {}, "cards": {}, "fingerprints": [], "faces": [], "captured": None},
    "akuvox": {"users": [], "schedules": [], "nextUser": 1, "nextSchedule": 1, "nextDisplay": 1001},
    "dahua": {"users": {}, "cards": {}},
    "doors": {},
    "events": [],
    "present": {},
    "sessions": {},
}
nonces = set()
serial = [0]


def now():
    return datetime.datetime.now().astimezone()


def parse_time(text):
    """ISO time with or without offset; a time without offset is local."""
    value = datetime.datetime.fromisoformat(text.strip().replace("Z", "+00:00"))
    return value if value.tzinfo else value.astimezone()


def door(number):
    d = state["doors"].setdefault(str(number), {"openUntil": 0.0, "tamper": False})
    return d


def door_open(number):
    return door(number)["openUntil"] > time.time()


def open_door(number, seconds=None):
    if number < 1 or number > state["config"]["doors"]:
        return False
    door(number)["openUntil"] = time.time() + (seconds or state["config"]["openSeconds"])
    return True


# ---- Hikvision ISAPI -------------------------------------------------------------------------

def status(code=1, text="OK", sub="ok", http=200):
    return http, "application/json", {"statusCode": code, "statusString": text, "subStatusCode": sub}


def xml_status(code=1, text="OK", sub="ok", http=200):
    body = ('<?xml version="1.0" encoding="UTF-8"?><ResponseStatus version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">'
            "<statusCode>%d</statusCode><statusString>%s</statusString><subStatusCode>%s</subStatusCode></ResponseStatus>" % (code, text, sub))
    return http, "application/xml", body.encode()


def hik_user_view(user):
    h = state["hik"]
    view = {k: v for k, v in user.items() if not k.startswith("_")}
    view["numOfCard"] = sum(1 for c in h["cards"].values() if c["employeeNo"] == user["employeeNo"])
    view["numOfFP"] = sum(1 for f in h["fingerprints"] if f["employeeNo"] == user["employeeNo"])
    view["numOfFace"] = sum(1 for f in h["faces"] if f["FPID"] == user["employeeNo"])
    return view


def page(rows, cond):
    position = int(cond.get("searchResultPosition", 0))
    count = int(cond.get("maxResults", 30))
    chosen = rows[position:position + count]
    more = position + len(chosen) < len(rows)
    return chosen, {"searchID": cond.get("searchID", ""), "totalMatches": len(rows), "numOfMatches": len(chosen),
                    "responseStatusStrg": "MORE" if more else ("OK" if rows else "NO MATCH")}


def isapi(method, path, query, body):
    h = state["hik"]
    cfg = state["config"]
    try:
        data = json.loads(body) if body.strip().startswith(b"{") else None
    except ValueError:
        return status(6, "Invalid Content", "badJsonFormat", 400)
    if path == "/ISAPI/System/deviceInfo" and method == "GET":
        xml = ('<?xml version="1.0" encoding="UTF-8"?><DeviceInfo version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">'
               "<deviceName>Access Controller</deviceName><model>%s</model><serialNumber>%s</serialNumber>"
               "<firmwareVersion>%s</firmwareVersion><doorNum>%d</doorNum></DeviceInfo>"
               % (cfg["model"], "STANDIN%05d" % options.port, cfg["firmware"], cfg["doors"]))
        return 200, "application/xml", xml.encode()
    if path == "/ISAPI/System/time" and method == "GET":
        xml = ('<?xml version="1.0" encoding="UTF-8"?><Time version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">'
               "<timeMode>manual</timeMode><localTime>%s</localTime></Time>" % now().replace(microsecond=0).isoformat())
        return 200, "application/xml", xml.encode()
    if path.startswith("/ISAPI/AccessControl/UserRightPlanTemplate/") and method == "GET":
        number = path.rsplit("/", 1)[1]
        if number not in cfg["planTemplates"]:
            return status(4, "Invalid Operation", "notSupport", 400)
        return 200, "application/json", {"UserRightPlanTemplate": {"enable": True, "templateName": "Template " + number,
                                                                    "weekPlanNo": 1, "holidayGroupNo": ""}}
    if path == "/ISAPI/AccessControl/UserInfo/Search" and method == "POST":
        cond = (data or {}).get("UserInfoSearchCond")
        if cond is None:
            return status(6, "Invalid Content", "badParameters", 400)
        wanted = [x.get("employeeNo") for x in cond.get("EmployeeNoList") or []]
        rows = [hik_user_view(u) for k, u in sorted(h["users"].items(), key=lambda p: p[1]["_order"])
                if not wanted or k in wanted]
        chosen, block = page(rows, cond)
        if chosen:
            block["UserInfo"] = chosen
        return 200, "application/json", {"UserInfoSearch": block}
    if path == "/ISAPI/AccessControl/CardInfo/Search" and method == "POST":
        cond = (data or {}).get("CardInfoSearchCond")
        if cond is None:
            return status(6, "Invalid Content", "badParameters", 400)
        # The program filters with CardInfoSearchResultItemList; CardNoList is the documented key.
        wanted = [x.get("cardNo") for x in (cond.get("CardNoList") or []) + (cond.get("CardInfoSearchResultItemList") or [])]
        owners = [x.get("employeeNo") for x in cond.get("EmployeeNoList") or []]
        rows = [dict(c) for k, c in h["cards"].items() if (not wanted or k in wanted) and (not owners or c["employeeNo"] in owners)]
        chosen, block = page(rows, cond)
        if chosen:
            block["CardInfo"] = chosen
        return 200, "application/json", {"CardInfoSearch": block}
    if path == "/ISAPI/AccessControl/AcsEvent" and method == "POST":
        cond = (data or {}).get("AcsEventCond")
        if cond is None:
            return status(6, "Invalid Content", "badParameters", 400)
        start, end = parse_time(cond["startTime"]), parse_time(cond["endTime"])
        major, minor = int(cond.get("major", 0)), int(cond.get("minor", 0))
        rows = []
        for e in state["events"]:
            t = parse_time(e["time"])
            if start <= t.replace(microsecond=0) <= end and (major == 0 or e["major"] == major) and (minor == 0 or e["minor"] == minor):
                rows.append({"major": e["major"], "minor": e["minor"], "time": t.replace(microsecond=0).isoformat(),
                             "cardNo": e.get("card", ""), "cardReaderNo": e["reader"], "doorNo": 1,
                             "employeeNoString": e.get("member", ""), "serialNo": e["serial"],
                             "currentVerifyMode": e.get("type", "card").lower()})
        chosen, block = page(rows, cond)
        if chosen:
            block["InfoList"] = chosen
        return 200, "application/json", {"AcsEvent": block}
    if path == "/ISAPI/AccessControl/UserInfo/SetUp" and method == "PUT":
        user = (data or {}).get("UserInfo")
        if not user or not str(user.get("employeeNo", "")):
            return status(6, "Invalid Content", "badParameters", 400)
        valid = user.get("Valid") or {}
        try:
            for key in ("beginTime", "endTime"):
                datetime.datetime.strptime(valid.get(key, ""), "%Y-%m-%dT%H:%M:%S")
        except ValueError:
            return status(6, "Invalid Content", "badParameters", 400)
        doors = [int(x) for x in str(user.get("doorRight", "1")).split(",") if x.strip()]
        if any(n < 1 or n > cfg["doors"] for n in doors):
            return status(6, "Invalid Content", "doorNoError", 400)
        number = str(user["employeeNo"])
        old = h["users"].get(number)
        record = {k: v for k, v in user.items() if k != "password"}
        record["employeeNo"] = number
        record["_order"] = old["_order"] if old else max([u["_order"] for u in h["users"].values()], default=-1) + 1
        if "password" in user:
            record["_password"] = user["password"]
        elif old and "_password" in old:
            record["_password"] = old["_password"]
        h["users"][number] = record
        return status()
    if path == "/ISAPI/AccessControl/CardInfo/SetUp" and method == "PUT":
        card = (data or {}).get("CardInfo")
        if not card or not card.get("cardNo"):
            return status(6, "Invalid Content", "badParameters", 400)
        if str(card.get("employeeNo")) not in h["users"]:
            return status(6, "Invalid Content", "employeeNoNotExist", 400)
        current = h["cards"].get(card["cardNo"])
        if current and current["employeeNo"] != str(card["employeeNo"]):
            return status(6, "Invalid Content", "cardNoAlreadyExist", 400)
        h["cards"][card["cardNo"]] = {"employeeNo": str(card["employeeNo"]), "cardNo": card["cardNo"],
                                      "cardType": card.get("cardType", "normalCard")}
        return status()
    m = re.match(r"^/ISAPI/AccessControl/RemoteControl/door/(\d+)$", path)
    if m and method == "PUT":
        try:
            cmd = [e.text for e in ET.fromstring(body).iter() if e.tag.endswith("cmd")][0]
        except (ET.ParseError, IndexError):
            return xml_status(6, "Invalid XML Content", "badXmlContent", 400)
        number = int(m.group(1))
        if number < 1 or number > cfg["doors"]:
            return xml_status(6, "Invalid Content", "badParameters", 400)
        if cmd == "open":
            open_door(number)
        elif cmd == "close":
            door(number)["openUntil"] = 0.0
        else:
            return xml_status(6, "Invalid Content", "badParameters", 400)
        return xml_status()
    if path == "/ISAPI/AccessControl/capabilities" and method == "GET":
        items = "".join("<%s>%s</%s>" % (k, "true" if v else "false", k) for k, v in cfg["caps"].items())
        return 200, "application/xml", ('<?xml version="1.0" encoding="UTF-8"?><AcsCap version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">%s</AcsCap>' % items).encode()
    if path == "/ISAPI/AccessControl/UserInfo/capabilities" and method == "GET":
        return 200, "application/json", {"UserInfo": {"maxRecordNum": 3000, "employeeNo": {"@min": 1, "@max": 32},
                                                      "password": {"@min": 4, "@max": 8}}}
    if path == "/ISAPI/AccessControl/CaptureCardInfo" and method == "GET":
        card = take_presented("card")
        if card is None:
            return status(4, "Invalid Operation", "captureTimeout", 400)
        return 200, "application/json", {"CardInfo": {"cardNo": card}}
    if path == "/ISAPI/AccessControl/CaptureFingerPrint" and method == "POST":
        finger = take_presented("fingerprint")
        if finger is None:
            return xml_status(4, "Invalid Operation", "captureTimeout", 400)
        number = "".join(e.text or "" for e in ET.fromstring(body).iter() if e.tag.endswith("fingerNo"))
        template = base64.b64encode(hashlib.sha512(str(finger).encode()).digest() * 8).decode()
        xml = ('<?xml version="1.0" encoding="UTF-8"?><CaptureFingerPrint version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">'
               "<fingerData>%s</fingerData><fingerNo>%s</fingerNo><fingerPrintQuality>%d</fingerPrintQuality></CaptureFingerPrint>"
               % (template, number, 80))
        return 200, "application/xml", xml.encode()
    if path in ("/ISAPI/AccessControl/CaptureFaceData", "/ISAPI/AccessControl/CaptureFaceData/Progress"):
        face = take_presented("face")
        if face is not None:
            h["captured"] = base64.b64decode(face)
        xml = ('<?xml version="1.0" encoding="UTF-8"?><CaptureFaceData version="2.0" xmlns="http://www.isapi.org/ver20/XMLSchema">'
               "<captureProgress>%d</captureProgress>%s<isCurRequestOver>false</isCurRequestOver></CaptureFaceData>"
               % ((100, "<faceDataUrl>/ISAPI/AccessControl/CaptureFaceData/image.jpg</faceDataUrl>") if face is not None else (0, "")))
        return 200, "application/xml", xml.encode()
    if path == "/ISAPI/AccessControl/CaptureFaceData/image.jpg" and method == "GET" and h.get("captured"):
        return 200, "image/jpeg", h.pop("captured")
    if path == "/ISAPI/AccessControl/FingerPrint/SetUp" and method == "POST":
        cfg_fp = (data or {}).get("FingerPrintCfg") or {}
        number = str(cfg_fp.get("employeeNo", ""))
        if number not in h["users"]:
            return status(6, "Invalid Content", "employeeNoNotExist", 400)
        if not cfg_fp.get("fingerData"):
            return status(6, "Invalid Content", "badParameters", 400)
        h["fingerprints"] = [f for f in h["fingerprints"] if not (f["employeeNo"] == number and f["fingerPrintID"] == cfg_fp.get("fingerPrintID"))]
        h["fingerprints"].append({"employeeNo": number, "fingerPrintID": cfg_fp.get("fingerPrintID"),
                                  "fingerData": cfg_fp["fingerData"]})
        return 200, "application/json", {"FingerPrintStatus": {"status": "success", "StatusList": [{"id": 1, "cardReaderRecvStatus": 1}]}}
    if path == "/ISAPI/Intelligent/FDLib/FaceDataRecord" and method == "POST":
        text = body.decode("latin-1")
        meta = re.search(r"\{[^{}]*\"FPID\"[^{}]*\}", text)
        record = json.loads(meta.group(0)) if meta else {}
        if str(record.get("FPID", "")) not in h["users"] or b"\xff\xd8" not in body:
            return status(6, "Invalid Content", "badParameters", 400)
        h["faces"].append({"FPID": str(record["FPID"]), "FDID": record.get("FDID", "1"), "bytes": len(body)})
        return status()
    return 404, "application/json", {"statusCode": 4, "statusString": "Invalid Operation", "subStatusCode": "notSupport"}


def take_presented(kind):
    """What was presented at the terminal since the last capture, or None."""
    return state["present"].pop(kind, None)


def wait_presented(kind, wait=5.0):
    """A reader waits a little for the credential; the state lock is not held meanwhile."""
    deadline = time.time() + wait
    while time.time() < deadline:
        with lock:
            if kind in state["present"]:
                return
        time.sleep(0.1)


# ---- Akuvox -----------------------------------------------------------------------------------

READERS = ["Internal", "WiegandA", "RS485A0", "RS485A1", "RS485A2", "RS485A3"]


def aku_ok(data=None):
    return 200, "application/json", {"retcode": 0, "action": "", "message": "OK", "data": data if data is not None else {}}


def aku_fail(code, message):
    return 200, "application/json", {"retcode": code, "message": message, "data": {}}


def akuvox(target, action, data):
    a = state["akuvox"]
    cfg = state["config"]
    if target == "system" and action == "info":
        return aku_ok({"Status": {"Model": cfg["akuvoxModel"], "FirmwareVersion": cfg["akuvoxFirmware"],
                                  "MAC": "0C:11:05:00:%02X:%02X" % (options.port // 256 % 256, options.port % 256)}})
    if target == "relay" and action == "status":
        return aku_ok({"Relay" + chr(ord("A") + n - 1): "1" if door_open(n) else "0" for n in range(1, cfg["doors"] + 1)})
    if target == "relay" and action == "trig":
        num, delay = int(data.get("num", 0)), int(data.get("delay", 0))
        if not open_door(num, delay or None):
            return aku_fail(-1, "relay not exist")
        return aku_ok()
    if target == "doorlog" and action == "get":
        try:
            start = datetime.datetime.strptime(data["TimeStart"], "%Y-%m-%d %H:%M:%S")
            end = datetime.datetime.strptime(data["TimeEnd"], "%Y-%m-%d %H:%M:%S")
        except (KeyError, ValueError):
            return aku_fail(-1, "invalid time")
        rows = []
        for e in state["events"]:
            t = parse_time(e["time"]).astimezone().replace(tzinfo=None, microsecond=0)
            if start <= t <= end:
                rows.append({"ID": str(e["serial"]), "Date": t.strftime("%Y-%m-%d"), "Time": t.strftime("%H:%M:%S"),
                             "Type": e.get("type", "Card"), "Status": e.get("status", "Succ"),
                             "Reader": READERS[e["reader"] - 1] if 1 <= e["reader"] <= 6 else "Unknown",
                             "UserID": e.get("member", ""), "Code": e.get("card", ""), "Name": ""})
        return aku_ok({"num": len(rows), "item": rows})
    if target in ("user", "schedule"):
        rows = a["users"] if target == "user" else a["schedules"]
        if action == "get":
            return aku_ok({"num": len(rows), "item": [dict(r) for r in rows]})
        if action in ("add", "set", "del"):
            items = (data or {}).get("Data") or []
            if len(items) != 1:
                return aku_fail(-1, "invalid data")
            item = dict(items[0])
            if action == "del":
                rows[:] = [r for r in rows if r["ID"] != str(item.get("ID"))]
                return aku_ok()
            if action == "set":
                found = [r for r in rows if r["ID"] == str(item.get("ID"))]
                if not found:
                    return aku_fail(-1, "record not exist")
                row = found[0]
            else:
                row = {}
                if target == "user":
                    if any(r["UserID"] == item.get("UserID") for r in rows):
                        return aku_fail(-1, "UserID exist")
                    row.update({"ID": str(a["nextUser"]), "CardCode": "", "PrivatePIN": "", "FingerId": "", "WebRelay": "0"})
                    a["nextUser"] += 1
                else:
                    row.update({"ID": str(a["nextSchedule"]), "SourceType": "-1"})
                    a["nextSchedule"] += 1
                rows.append(row)
            item.pop("ID", None)
            if target == "schedule" and (item.get("DisplayID", "0") == "0" and not row.get("DisplayID")):
                row["DisplayID"] = str(a["nextDisplay"])
                a["nextDisplay"] += 1
                item.pop("DisplayID", None)
            if target == "user" and item.get("CardCode"):
                for card in item["CardCode"].split(":"):
                    if any(r is not row and card in r.get("CardCode", "").split(":") for r in rows):
                        return aku_fail(-1, "card exist")
            row.update({k: str(v) for k, v in item.items()})
            return aku_ok({"num": 1, "item": [{"ID": row["ID"], "Ret": 0}]})
    return aku_fail(-100, "unknown action")


# ---- Akuvox web admin (face upload) -------------------------------------------------------------

def web_row(user):
    links = user.get("ScheduleRelay", "").replace(";", ",")
    row = {"userID": user["UserID"], "name": user.get("Name", ""), "privatePIN": user.get("PrivatePIN", ""),
           "card": user.get("CardCode", ""), "Floor": "", "webRelay": user.get("WebRelay", "0"), "id": user["ID"],
           "faceID": user.get("FaceID", "0"), "Phone": "", "Group": "Default", "Priority": "0", "DialAccount": "0",
           "Schedule": links, "Schedule_SRelay": "", "sources": "0" if akuvox_local(user) else "1"}
    for i in range(1, 11):
        row["HttpUrl%d" % i] = ""
    return row


def akuvox_local(user):
    source = user.get("Source", "")
    return source.lower() == "local" if source else user.get("Type", "") == "-1"


def web(handler, path, query, body):
    a = state["akuvox"]
    cookie = handler.headers.get("Cookie", "")
    token = re.search(r"token=([^;]+)", cookie)
    signed_in = token and token.group(1) in state["sessions"]
    if path == "/web":
        data = json.loads(body or b"{}")
        if data.get("target") == "login" and data.get("action") == "set":
            challenge = secrets.token_hex(16)
            state["sessions"]["challenge"] = challenge
            return aku_ok({"encrypt": challenge})
        if data.get("target") == "login" and data.get("action") == "login":
            login = data.get("data") or {}
            expected = base64.b64encode((state["sessions"].pop("challenge", "") + options.password).encode()).decode()
            if login.get("userName") != options.username or login.get("password") != expected:
                return aku_fail(-1, "login failed")
            session = secrets.token_hex(24)
            state["sessions"][session] = "web"
            return aku_ok({"token": session})
        if data.get("target") == "login" and data.get("action") == "logout":
            if token:
                state["sessions"].pop(token.group(1), None)
            return aku_ok()
        return aku_fail(-1, "unknown action")
    if not signed_in:
        return aku_fail(-2, "not logged in")
    if path == "/web/user/get":
        search = query.get("search", [""])[0]
        rows = [web_row(u) for u in a["users"] if search in u["UserID"] or search in u.get("Name", "")]
        return 200, "application/json", {"retcode": 0, "message": "OK", "sum": str(len(rows)), "userList": rows, "data": {"sum": str(len(rows)), "userList": rows}}
    if path == "/web/user/edit":
        found = [u for u in a["users"] if u["ID"] == query.get("id", [""])[0] and u["UserID"] == query.get("UserID", [""])[0]]
        if not found or b"\xff\xd8" not in body:
            return aku_fail(-3, "invalid face")
        found[0]["FaceID"] = str(int(found[0]["ID"]) + 5000)
        return aku_ok()
    return aku_fail(-1, "unknown action")


# ---- SDK side API -----------------------------------------------------------------------------

def sdk(path, data):
    kind = path.split("/")[2]
    if path.endswith("/login"):
        if data.get("user") != options.username or data.get("password") != options.password:
            return 401, "application/json", {"error": 1 if kind == "hik" else 2}
        session = secrets.token_hex(16)
        state["sessions"][session] = kind
        return 200, "application/json", {"session": session, "doors": state["config"]["doors"],
                                         "serial": "STANDIN%05d" % options.port}
    if state["sessions"].get(data.get("session")) != kind:
        return 403, "application/json", {"error": 47 if kind == "hik" else 3}
    if path.endswith("/logout"):
        state["sessions"].pop(data["session"], None)
        return 200, "application/json", {}
    if path == "/_sdk/hik/isapi":
        method, url = data["request"].split(" ", 1)
        parts = urlsplit(url)
        if parts.path in state["config"]["sdkUnsupported"]:
            return 200, "application/json", {"status": 404, "body": ""}
        code, ctype, body = isapi(method, parts.path, parse_qs(parts.query), data.get("body", "").encode())
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        return 200, "application/json", {"status": code, "body": body.decode()}
    if path in ("/_sdk/hik/door", "/_sdk/dahua/open"):
        number = int(data["door"])
        if data.get("cmd", 1) != 1 or not open_door(number):
            return 400, "application/json", {"error": 17}
        return 200, "application/json", {}
    if path in ("/_sdk/hik/status", "/_sdk/dahua/door"):
        doors = range(1, state["config"]["doors"] + 1)
        return 200, "application/json", {"lock": [1 if door_open(n) else 0 for n in doors],
                                         "magnetic": [1 if door_open(n) else 0 for n in doors],
                                         "tamper": 1 if any(door(n)["tamper"] for n in doors) else 0}
    d = state["dahua"]
    if path == "/_sdk/dahua/users":
        return 200, "application/json", {"users": list(d["users"].values())}
    if path == "/_sdk/dahua/cards":
        return 200, "application/json", {"cards": list(d["cards"].values())}
    if path == "/_sdk/dahua/user/get":
        users = [d["users"].get(i) for i in data["ids"]]
        return 200, "application/json", {"records": users, "codes": ["NOERROR" if u else "NO_RECORD" for u in users]}
    if path == "/_sdk/dahua/card/get":
        cards = [d["cards"].get(i) for i in data["ids"]]
        return 200, "application/json", {"records": cards, "codes": ["NOERROR" if c else "NO_RECORD" for c in cards]}
    if path == "/_sdk/dahua/user/insert":
        codes = []
        for u in data["records"]:
            bad = not u.get("UserID") or any(n < 0 or n >= state["config"]["doors"] for n in u.get("Doors", []))
            codes.append("UNKNOWN" if bad else "NOERROR")
            if not bad:
                d["users"][u["UserID"]] = u
        return 200, "application/json", {"codes": codes}
    if path == "/_sdk/dahua/card/insert":
        codes = []
        for c in data["records"]:
            owner = d["cards"].get(c.get("CardNo"))
            bad = c.get("UserID") not in d["users"] or (owner and owner["UserID"] != c["UserID"])
            codes.append("UNKNOWN" if bad else "NOERROR")
            if not bad:
                d["cards"][c["CardNo"]] = c
        return 200, "application/json", {"codes": codes}
    return 404, "application/json", {"error": 23}


# ---- Control paths for tests ---------------------------------------------------------------------

def control(method, path, data):
    if path == "/_stub/state" and method == "GET":
        view = {k: v for k, v in state.items() if k != "sessions"}
        view["hik"] = {k: v for k, v in state["hik"].items() if k != "captured"}
        view["doorsOpen"] = {str(n): door_open(n) for n in range(1, state["config"]["doors"] + 1)}
        return 200, "application/json", view
    if path == "/_stub/config":
        state["config"].update(data)
        return 200, "application/json", state["config"]
    if path == "/_stub/events":
        added = []
        for e in data if isinstance(data, list) else [data]:
            serial[0] += 1
            event = {"serial": serial[0], "member": str(e.get("member", "")), "card": str(e.get("card", "")),
                     "reader": int(e.get("reader", 1)), "major": int(e.get("major", 5)), "minor": int(e.get("minor", 1)),
                     "type": e.get("type", "Card"), "status": e.get("status", "Succ"),
                     "time": parse_time(e["time"]).isoformat() if e.get("time") else now().isoformat()}
            state["events"].append(event)
            added.append(event)
        return 200, "application/json", added
    if path == "/_stub/present":
        state["present"].update(data)
        return 200, "application/json", state["present"]
    m = re.match(r"^/_stub/(hik|akuvox|dahua)/(users|cards|schedules)$", path)
    if m:
        store = state[m.group(1)][m.group(2)]
        for record in data if isinstance(data, list) else [data]:
            if isinstance(store, list):
                key = "ID"
                found = [r for r in store if r.get(key) == str(record.get(key))]
                if found:
                    found[0].update(record)
                else:
                    row = {"ID": str(state["akuvox"]["nextUser" if m.group(2) == "users" else "nextSchedule"])}
                    state["akuvox"]["nextUser" if m.group(2) == "users" else "nextSchedule"] += 1
                    row.update(record)
                    store.append(row)
            else:
                key = {"users": "employeeNo" if m.group(1) == "hik" else "UserID", "cards": "cardNo" if m.group(1) == "hik" else "CardNo"}[m.group(2)]
                current = store.setdefault(str(record[key]), {"_order": len(store)} if m.group(2) == "users" and m.group(1) == "hik" else {})
                current.update(record)
        return 200, "application/json", store
    return 404, "application/json", {"error": "not found"}


# ---- HTTP -------------------------------------------------------------------------------------

class Handler(BaseHTTPRequestHandler):
    def authorized(self, method):
        header = self.headers.get("Authorization", "")
        if not header.startswith("Digest "):
            return False
        fields = dict((k, v1 or v2) for k, v1, v2 in re.findall(r'(\w+)=(?:"([^"]*)"|([^,\s]*))', header[7:]))
        if fields.get("username") != options.username or fields.get("nonce") not in nonces:
            return False
        md5 = lambda text: hashlib.md5(text.encode()).hexdigest()
        ha1 = md5("%s:%s:%s" % (options.username, fields.get("realm", ""), options.password))
        ha2 = md5("%s:%s" % (method, fields.get("uri", "")))
        if fields.get("qop"):
            expected = md5(":".join([ha1, fields["nonce"], fields.get("nc", ""), fields.get("cnonce", ""), fields["qop"], ha2]))
        else:
            expected = md5(":".join([ha1, fields["nonce"], ha2]))
        return secrets.compare_digest(expected, fields.get("response", ""))

    def send(self, code, ctype, body, extra=None):
        if not isinstance(body, bytes):
            body = json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def answer(self, method):
        url = urlsplit(self.path)
        length = int(self.headers.get("Content-Length") or 0)
        body = self.rfile.read(length) if length else b""
        query = parse_qs(url.query)
        path = url.path
        with lock:
            if path.startswith("/_stub/"):
                return self.send(*control(method, path, json.loads(body) if body else {}))
            if path.startswith("/_sdk/"):
                return self.send(*sdk(path, json.loads(body) if body else {}))
            if path == "/web" or path.startswith("/web/"):
                return self.send(*web(self, path, query, body))
        if not self.authorized(method):
            nonce = secrets.token_hex(16)
            with lock:
                nonces.add(nonce)
            realm = "Akuvox" if path.startswith(("/api/", "/new_api/")) else "DS-" + state["config"]["model"]
            return self.send(401, "text/html", b"<html><body>401 Unauthorized</body></html>",
                             {"WWW-Authenticate": 'Digest realm="%s", qop="auth", nonce="%s", opaque="%s"' % (realm, nonce, secrets.token_hex(8))})
        capture = {"/ISAPI/AccessControl/CaptureCardInfo": "card", "/ISAPI/AccessControl/CaptureFingerPrint": "fingerprint"}.get(path)
        if capture:
            wait_presented(capture)
        with lock:
            if path.startswith("/ISAPI/"):
                return self.send(*isapi(method, path, query, body))
            m = re.match(r"^/(new_api|api)/(\w+)/(\w+)$", path)
            if m:
                legacy = m.group(1) == "api"
                if not state["config"]["legacyApi" if legacy else "newApi"]:
                    return self.send(404, "text/html", b"<html><body>404 Not Found</body></html>")
                if method == "GET":
                    data = {k: v[0] for k, v in query.items()}
                else:
                    try:
                        request = json.loads(body or b"{}")
                    except ValueError:
                        return self.send(*aku_fail(-1, "invalid json"))
                    data = request.get("data") or {}
                return self.send(*akuvox(m.group(2), m.group(3), data))
        return self.send(404, "text/html", b"<html><body>404 Not Found</body></html>")

    def do_GET(self):
        self.answer("GET")

    def do_POST(self):
        self.answer("POST")

    def do_PUT(self):
        self.answer("PUT")

    def log_message(self, *args):
        pass


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # One port for both: a TLS ClientHello starts with 0x16.
        try:
            request.settimeout(30)
            first = request.recv(1, socket.MSG_PEEK)
            if first == b"\x16":
                request = self.tls.wrap_socket(request, server_side=True)
        except (OSError, ssl.SSLError):
            return
        self.RequestHandlerClass(request, client_address, self)


def certificate(folder):
    from cryptography import x509
    from cryptography.hazmat.primitives import hashes, serialization
    from cryptography.hazmat.primitives.asymmetric import rsa
    from cryptography.x509.oid import NameOID
    key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "Terminal Stand-in 127.0.0.1"),
                      x509.NameAttribute(NameOID.ORGANIZATION_NAME, "Device stand-in")])
    start = datetime.datetime.now(datetime.timezone.utc) - datetime.timedelta(days=1)
    cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name).public_key(key.public_key())
            .serial_number(x509.random_serial_number()).not_valid_before(start).not_valid_after(start + datetime.timedelta(days=366))
            .sign(key, hashes.SHA256()))
    cert_file, key_file = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    with open(cert_file, "wb") as f:
        f.write(cert.public_bytes(serialization.Encoding.PEM))
    with open(key_file, "wb") as f:
        f.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL, serialization.NoEncryption()))
    return cert_file, key_file


def main():
    global options
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--username", default="admin")
    parser.add_argument("--password", default="device-pass")
    parser.add_argument("--also-port", type=int, action="append", default=[], help="extra ports with the same device")
    options = parser.parse_args()
    folder = tempfile.mkdtemp(prefix="device-standin-")
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate(folder))
    shutil.rmtree(folder)
    servers = []
    for port in [options.port] + options.also_port:
        server = Server(("127.0.0.1", port), Handler)
        server.tls = context
        servers.append(server)
    for server in servers[1:]:
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("Device stand-in listening on port %d" % options.port, flush=True)
    servers[0].serve_forever()


if __name__ == "__main__":
    main()
