"""Stand-in for a browser's Web Push service (fcm.googleapis.com and the like) together with the
browser's side of a subscription. It makes subscriptions, accepts their pushes (RFC 8030), checks the
VAPID signature (RFC 8292, ES256 with the key in "k"), decrypts the aes128gcm body (RFC 8291) with the
subscription's private key and keeps what it received.

A module of stubs/vendor-services/server.py, reached through BRARANIX_SERVICES like the other vendor
services (AttendanceWebPush.Send keeps the path).

  GET  /_stub/push/subscribe[?host=fcm.googleapis.com] -> {endpoint, receiver, auth} for the portal
  POST <endpoint path>                                  -> 201 kept; 404 unknown; 400/403 refused
  GET  /_stub/push/received?endpoint=<endpoint>         -> [{message, section, subject}, ...]
"""
import base64
import hashlib
import hmac
import json
import os
import time
from urllib.parse import urlsplit

from cryptography.exceptions import InvalidSignature, InvalidTag
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import ec
from cryptography.hazmat.primitives.asymmetric.utils import encode_dss_signature
from cryptography.hazmat.primitives.ciphers.aead import AESGCM

PATHS = ["/fcm/send/", "/_stub/push/"]
subscriptions = {}  # endpoint path -> {host, key, auth, received}


def b64(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


def unb64(text):
    return base64.urlsafe_b64decode(text + "=" * (-len(text) % 4))


def point(key):
    return key.public_key().public_bytes(serialization.Encoding.X962, serialization.PublicFormat.UncompressedPoint)


def check_vapid(header, host):
    """Returns the subject of a valid "vapid t=<jwt>, k=<key>" header, else None."""
    if not header.startswith("vapid "):
        return None
    fields = dict(part.strip().split("=", 1) for part in header[6:].split(",") if "=" in part)
    token, key = fields.get("t", ""), fields.get("k", "")
    parts = token.split(".")
    if len(parts) != 3 or not key:
        return None
    try:
        head, claims, signature = json.loads(unb64(parts[0])), json.loads(unb64(parts[1])), unb64(parts[2])
        public = ec.EllipticCurvePublicKey.from_encoded_point(ec.SECP256R1(), unb64(key))
        if head.get("alg") != "ES256" or len(signature) != 64:
            return None
        der = encode_dss_signature(int.from_bytes(signature[:32], "big"), int.from_bytes(signature[32:], "big"))
        public.verify(der, (parts[0] + "." + parts[1]).encode(), ec.ECDSA(hashes.SHA256()))
    except (ValueError, InvalidSignature):
        return None
    now = time.time()
    if claims.get("aud") != "https://" + host or not now < claims.get("exp", 0) <= now + 86400 or not claims.get("sub"):
        return None
    return claims["sub"]


def decrypt(subscription, body):
    """aes128gcm with one record, keyed by ECDH between the sender key and the subscription key."""
    salt, size, id_length = body[:16], int.from_bytes(body[16:20], "big"), body[20]
    sender, record = body[21:21 + id_length], body[21 + id_length:]
    if id_length != 65 or len(record) > size:
        raise ValueError("bad header")
    shared = subscription["key"].exchange(ec.ECDH(), ec.EllipticCurvePublicKey.from_encoded_point(ec.SECP256R1(), sender))
    expand = lambda key, info, length: hmac.new(key, info + b"\x01", hashlib.sha256).digest()[:length]
    ikm = expand(hmac.new(subscription["auth"], shared, hashlib.sha256).digest(), b"WebPush: info\x00" + point(subscription["key"]) + sender, 32)
    prk = hmac.new(salt, ikm, hashlib.sha256).digest()
    plain = AESGCM(expand(prk, b"Content-Encoding: aes128gcm\x00", 16)).decrypt(expand(prk, b"Content-Encoding: nonce\x00", 12), record, None)
    plain = plain.rstrip(b"\x00")
    if not plain.endswith(b"\x02"):
        raise ValueError("not the last record")
    return json.loads(plain[:-1].decode())


def handle(method, path, query, headers, body):
    if method == "GET" and path == "/_stub/push/subscribe":
        host = query.get("host", ["fcm.googleapis.com"])[0]
        endpoint = "/fcm/send/" + os.urandom(12).hex()
        key, auth = ec.generate_private_key(ec.SECP256R1()), os.urandom(16)
        subscriptions[endpoint] = {"host": host, "key": key, "auth": auth, "received": []}
        return 200, "application/json", {"endpoint": "https://" + host + endpoint, "receiver": b64(point(key)), "auth": b64(auth)}
    if method == "GET" and path == "/_stub/push/received":
        found = subscriptions.get(urlsplit(query.get("endpoint", [""])[0]).path)
        return (200 if found else 404), "application/json", found["received"] if found else []
    found = subscriptions.get(path)
    if method != "POST" or found is None:
        return 404, "application/json", {"error": "unknown subscription"}
    subject = check_vapid(headers.get("Authorization", ""), found["host"])
    if subject is None:
        return 403, "application/json", {"error": "invalid VAPID authorization"}
    if headers.get("Content-Encoding") != "aes128gcm" or not headers.get("TTL"):
        return 400, "application/json", {"error": "aes128gcm body and TTL required"}
    try:
        payload = decrypt(found, body)
    except (ValueError, IndexError, InvalidTag):
        return 400, "application/json", {"error": "cannot decrypt"}
    found["received"].append({"message": payload.get("message"), "section": payload.get("section"), "subject": subject})
    return 201, "application/json", {}
