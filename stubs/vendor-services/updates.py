"""Stand-in for the vendor's desktop update server (https://updates.example/downloads/time/).
GET latest.json answers the signed feed GymDesktopUpdater.Check reads: {version, url, sha256,
signature}, where signature is RSA-SHA256 (PKCS#1 v1.5, base64) over "version\\nurl\\nsha256",
made with update-private-key.xml beside this file (public half: Web/update-public-key.xml).
The version offered is --update-version when given, else one build above the version the
request's User-Agent (BRARANIX-TIME/<version>) names. GET BRARANIX-TIME-Setup-<version>.sh is the
installer: a small shell script that appends one line (its arguments) to "<itself>.ran" and does
nothing else. For tests: /_stub/updates/break?what=signature|installer spoils the next replies
(bad feed signature, or installer bytes that differ from the signed digest), /_stub/updates/fix
undoes it, GET /_stub/updates/requests lists the requests received.
"""
import argparse
import base64
import hashlib
import json
import os
import re
import xml.etree.ElementTree as ElementTree

from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa

PATHS = ["/downloads/time/", "/_stub/updates/"]
BASE = "https://updates.example/downloads/time/"
requests = []
broken = set()
options = {"version": None}


def configure(args):
    parser = argparse.ArgumentParser()
    parser.add_argument("--update-version")
    options["version"] = parser.parse_known_args(args)[0].update_version


def private_key():
    root = ElementTree.parse(os.path.join(os.path.dirname(os.path.abspath(__file__)), "update-private-key.xml")).getroot()
    value = {child.tag: int.from_bytes(base64.b64decode(child.text), "big") for child in root}
    public = rsa.RSAPublicNumbers(value["Exponent"], value["Modulus"])
    return rsa.RSAPrivateNumbers(value["P"], value["Q"], value["D"], value["DP"], value["DQ"], value["InverseQ"], public).private_key()


def installer(version):
    text = ("#!/bin/sh\n# BRARANIX TIME %s installer stand-in: records that it ran and changes nothing else.\n"
            "echo \"BRARANIX TIME %s installer ran: $*\" >> \"$0.ran\"\n" % (version, version))
    return text.encode()


def offered(headers):
    if options["version"]:
        return options["version"]
    match = re.search(r"BRARANIX-TIME/(\d+(?:\.\d+){1,3})", headers.get("User-Agent") or "")
    if not match:
        return None
    parts = [int(part) for part in match.group(1).split(".")] + [0, 0]
    parts[2] += 1
    return ".".join(str(part) for part in parts[:3])


def feed(version):
    url = BASE + "BRARANIX-TIME-Setup-%s.sh" % version
    digest = hashlib.sha256(installer(version)).hexdigest()
    signed = "%s\n%s\n%s" % (version, url, digest)
    if "signature" in broken:
        signed += "\n"
    signature = private_key().sign(signed.encode(), padding.PKCS1v15(), hashes.SHA256())
    return {"version": version, "url": url, "sha256": digest, "signature": base64.b64encode(signature).decode()}


def handle(method, path, query, headers, body):
    if path == "/_stub/updates/requests":
        return 200, "application/json", requests
    if path == "/_stub/updates/break":
        broken.update(query.get("what", []))
        return 200, "application/json", sorted(broken)
    if path == "/_stub/updates/fix":
        broken.clear()
        return 200, "application/json", []
    requests.append({"method": method, "path": path, "userAgent": headers.get("User-Agent") or ""})
    if method != "GET":
        return 405, "application/json", {"error": "method not allowed"}
    if path == "/downloads/time/latest.json":
        version = offered(headers)
        if version is None:
            return 400, "application/json", {"error": "name the running version in the User-Agent"}
        return 200, "application/json", feed(version)
    match = re.fullmatch(r"/downloads/time/BRARANIX-TIME-Setup-(\d+(?:\.\d+){1,3})\.sh", path)
    if match:
        data = installer(match.group(1))
        if "installer" in broken:
            data += b"# altered after signing\n"
        return 200, "application/octet-stream", data
    return 404, "application/json", {"error": "not found"}
