#!/usr/bin/env python3
"""Stand-in for the mail server that GymRecoverySmtp sends recovery codes through.

Speaks EHLO, STARTTLS (or TLS from the first byte with --tls, as on port 465), AUTH LOGIN, MAIL,
RCPT, DATA and QUIT, and keeps every received message as <store>/<n>.eml. It makes its own CA and a
certificate for 127.0.0.1 and localhost at start and writes the CA to <store>/ca.pem, for a test to
trust. MAIL before STARTTLS, or before AUTH when --user is given, is refused.

Start: python3 stubs/smtp/server.py --port 2525 --store DIR [--user NAME --password SECRET] [--tls]
It prints one line when it listens.
"""
import argparse
import base64
import datetime
import ipaddress
import os
import socketserver
import ssl
import tempfile

from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import rsa
from cryptography.x509.oid import NameOID


def certificates(store):
    """A CA (written to store/ca.pem) and a server certificate it signs; returns an SSL context."""
    now = datetime.datetime.now(datetime.timezone.utc)
    ca_key, key = (rsa.generate_private_key(public_exponent=65537, key_size=2048) for _ in range(2))
    ca_name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "SMTP stand-in test CA")])
    ca = (x509.CertificateBuilder().subject_name(ca_name).issuer_name(ca_name).public_key(ca_key.public_key())
          .serial_number(x509.random_serial_number()).not_valid_before(now - datetime.timedelta(hours=1))
          .not_valid_after(now + datetime.timedelta(days=1))
          .add_extension(x509.BasicConstraints(ca=True, path_length=0), critical=True)
          .add_extension(x509.KeyUsage(False, False, False, False, False, True, True, False, False), critical=True)
          .add_extension(x509.SubjectKeyIdentifier.from_public_key(ca_key.public_key()), critical=False)
          .sign(ca_key, hashes.SHA256()))
    leaf = (x509.CertificateBuilder().subject_name(x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, "localhost")]))
            .issuer_name(ca_name).public_key(key.public_key()).serial_number(x509.random_serial_number())
            .not_valid_before(now - datetime.timedelta(hours=1)).not_valid_after(now + datetime.timedelta(days=1))
            .add_extension(x509.SubjectAlternativeName([x509.DNSName("localhost"), x509.IPAddress(ipaddress.ip_address("127.0.0.1"))]), critical=False)
            .add_extension(x509.ExtendedKeyUsage([x509.oid.ExtendedKeyUsageOID.SERVER_AUTH]), critical=False)
            .add_extension(x509.AuthorityKeyIdentifier.from_issuer_public_key(ca_key.public_key()), critical=False)
            .sign(ca_key, hashes.SHA256()))
    with open(os.path.join(store, "ca.pem"), "wb") as out:
        out.write(ca.public_bytes(serialization.Encoding.PEM))
    with tempfile.NamedTemporaryFile(delete=False, suffix=".pem") as chain:
        chain.write(leaf.public_bytes(serialization.Encoding.PEM))
        chain.write(key.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.PKCS8, serialization.NoEncryption()))
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(chain.name)
    os.unlink(chain.name)
    return context


class Session(socketserver.StreamRequestHandler):
    def setup(self):
        if options.tls:
            self.request = context.wrap_socket(self.request, server_side=True)
        super().setup()

    def send(self, line):
        self.wfile.write((line + "\r\n").encode())
        self.wfile.flush()

    def read(self):
        line = self.rfile.readline(8192)
        if not line:
            raise EOFError
        return line.decode("utf-8", "replace").rstrip("\r\n")

    def handle(self):
        secure, signed_in = options.tls, not options.user
        sender, recipients = None, []
        self.send("220 localhost SMTP stand-in")
        try:
            while True:
                line = self.read()
                verb = line.split(" ", 1)[0].upper()
                if verb in ("EHLO", "HELO"):
                    sender, recipients = None, []
                    self.send("250-localhost")
                    if not secure:
                        self.send("250-STARTTLS")
                    self.send("250 AUTH LOGIN")
                elif verb == "STARTTLS" and not secure:
                    self.send("220 Ready to start TLS")
                    self.wfile.flush()
                    self.request = context.wrap_socket(self.request, server_side=True)
                    self.rfile, self.wfile = self.request.makefile("rb"), self.request.makefile("wb")
                    secure, signed_in, sender, recipients = True, not options.user, None, []
                elif line.upper().startswith("AUTH LOGIN") and secure:
                    given = line.split()[2:]
                    if not given:
                        self.send("334 " + base64.b64encode(b"Username:").decode())
                    user = base64.b64decode(given[0] if given else self.read()).decode()
                    self.send("334 " + base64.b64encode(b"Password:").decode())
                    password = base64.b64decode(self.read()).decode()
                    signed_in = user == options.user and password == options.password
                    self.send("235 Authentication succeeded" if signed_in else "535 Authentication failed")
                elif verb == "MAIL":
                    if not secure:
                        self.send("530 Must issue a STARTTLS command first")
                    elif not signed_in:
                        self.send("530 Authentication required")
                    else:
                        sender = line[line.index(":") + 1:].strip().strip("<>")
                        self.send("250 OK")
                elif verb == "RCPT" and sender is not None:
                    recipients.append(line[line.index(":") + 1:].strip().strip("<>"))
                    self.send("250 OK")
                elif verb == "DATA" and recipients:
                    self.send("354 End data with <CR><LF>.<CR><LF>")
                    lines = []
                    while True:
                        text = self.read()
                        if text == ".":
                            break
                        lines.append(text[1:] if text.startswith("..") else text)
                    self.keep(sender, recipients, lines)
                    sender, recipients = None, []
                    self.send("250 OK: queued")
                elif verb == "QUIT":
                    self.send("221 Bye")
                    return
                else:
                    self.send("503 Bad sequence of commands")
        except (EOFError, ConnectionError, ssl.SSLError, ValueError):
            return

    def keep(self, sender, recipients, lines):
        number = len([name for name in os.listdir(options.store) if name.endswith(".eml")]) + 1
        envelope = ["X-Envelope-From: " + sender] + ["X-Envelope-To: " + r for r in recipients]
        with open(os.path.join(options.store, "%d.eml" % number), "w", encoding="utf-8") as out:
            out.write("\r\n".join(envelope + lines) + "\r\n")


def main():
    global options, context
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--store", required=True)
    parser.add_argument("--user", default="")
    parser.add_argument("--password", default="")
    parser.add_argument("--tls", action="store_true")
    options = parser.parse_args()
    os.makedirs(options.store, exist_ok=True)
    context = certificates(options.store)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", options.port), Session)
    server.daemon_threads = True
    print("smtp stand-in listening on port %d" % options.port, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
