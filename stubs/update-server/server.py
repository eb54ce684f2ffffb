#!/usr/bin/env python3
"""Stand-in for the live-TV viewer's download server (https://downloads.example/live-tv/windows/).

Serves one release executable and its manifest, latest.json, over HTTPS. Every manifest field is
computed from the file on each request: versionName (given), versionCode (major*10000+minor*100+build),
url, size, lowercase SHA-256, and signature (Base64 RSA PKCS#1 v1.5 over the SHA-256 hash, made with
release-key.pem beside this file). The TLS certificate is self-signed for the host name and made
once per host, as server-HOST.crt/.key beside this file; see README for trusting it and for the hosts entry.

    python3 server.py RELEASE.exe VERSION [--host downloads.example] [--port 443] [--bind 127.0.0.1]
"""
import argparse, base64, datetime, hashlib, http.server, json, os, ssl
from cryptography import x509
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding, rsa, utils
from cryptography.x509.oid import NameOID

HERE = os.path.dirname(os.path.abspath(__file__))
FOLDER = "/live-tv/windows/"


def release_key():
    text = open(os.path.join(HERE, "release-key.pem")).read()
    return serialization.load_pem_private_key(text[text.index("-----BEGIN"):].encode(), None)


def certificate(host):
    crt, key = (os.path.join(HERE, "server-" + host + ext) for ext in (".crt", ".key"))
    if not os.path.exists(crt):
        private = rsa.generate_private_key(public_exponent=65537, key_size=2048)
        name = x509.Name([x509.NameAttribute(NameOID.COMMON_NAME, host)])
        now = datetime.datetime.now(datetime.timezone.utc)
        cert = (x509.CertificateBuilder().subject_name(name).issuer_name(name)
                .public_key(private.public_key()).serial_number(x509.random_serial_number())
                .not_valid_before(now - datetime.timedelta(days=1)).not_valid_after(now + datetime.timedelta(days=825))
                .add_extension(x509.SubjectAlternativeName([x509.DNSName(host)]), critical=False)
                .add_extension(x509.BasicConstraints(ca=True, path_length=None), critical=True)
                .sign(private, hashes.SHA256()))
        open(key, "wb").write(private.private_bytes(serialization.Encoding.PEM, serialization.PrivateFormat.TraditionalOpenSSL, serialization.NoEncryption()))
        open(crt, "wb").write(cert.public_bytes(serialization.Encoding.PEM))
    return crt, key


def manifest(path, version, host):
    data = open(path, "rb").read()
    digest = hashlib.sha256(data).digest()
    parts = [int(p) for p in version.split(".")] + [0, 0]
    signature = release_key().sign(digest, padding.PKCS1v15(), utils.Prehashed(hashes.SHA256()))
    return {"versionName": version, "versionCode": parts[0] * 10000 + parts[1] * 100 + parts[2],
            "url": "https://" + host + FOLDER + os.path.basename(path), "size": len(data),
            "sha256": digest.hex(), "signature": base64.b64encode(signature).decode()}


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("release"); parser.add_argument("version")
    parser.add_argument("--host", default="downloads.example")
    parser.add_argument("--port", type=int, default=443); parser.add_argument("--bind", default="127.0.0.1")
    args = parser.parse_args()

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            if self.path == FOLDER + "latest.json":
                body, kind = json.dumps(manifest(args.release, args.version, args.host)).encode(), "application/json"
            elif self.path == FOLDER + os.path.basename(args.release):
                body, kind = open(args.release, "rb").read(), "application/octet-stream"
            else:
                self.send_error(404); return
            self.send_response(200)
            self.send_header("Content-Type", kind); self.send_header("Content-Length", str(len(body)))
            self.end_headers(); self.wfile.write(body)

    server = http.server.ThreadingHTTPServer((args.bind, args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(*certificate(args.host))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving " + args.release + " as " + args.version + " on https://" + args.host + ":" + str(args.port) + FOLDER, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
