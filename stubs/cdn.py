#!/usr/bin/env python3
"""Stand-in for the component CDN, not the real one. It makes an RSA key, writes its public key as .NET XML to KEY,
signs a <mode>.json for each mode folder of FOLDER (format 2, channel static-20260922-r11) and serves FOLDER on
127.0.0.1 with http.server, printing the channel URL when it is ready.
Usage: cdn.py FOLDER KEY [--port N] [--revision N] [--expires 2027-01-01T00:00:00Z]"""
import argparse, base64, datetime, functools, hashlib, http.server, json, os
from cryptography.hazmat.primitives import hashes
from cryptography.hazmat.primitives.asymmetric import padding, rsa

parser = argparse.ArgumentParser()
parser.add_argument("folder"), parser.add_argument("key"), parser.add_argument("--port", type=int, default=0)
parser.add_argument("--revision", type=int, default=1)
parser.add_argument("--expires", default=(datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(days=30)).strftime("%Y-%m-%dT%H:%M:%SZ"))
args = parser.parse_args()
b64 = lambda data: base64.b64encode(data).decode()
key = rsa.generate_private_key(public_exponent=65537, key_size=2048)
numbers = key.public_key().public_numbers()
with open(args.key, "w") as out:
    out.write("<RSAKeyValue><Modulus>%s</Modulus><Exponent>%s</Exponent></RSAKeyValue>" % (b64(numbers.n.to_bytes(256, "big")), b64(numbers.e.to_bytes(3, "big"))))
for mode in sorted(os.listdir(args.folder)):
    top = os.path.join(args.folder, mode)
    if not os.path.isdir(top):
        continue
    files = []
    for folder, _, names in sorted(os.walk(top)):
        for name in sorted(names):
            data = open(os.path.join(folder, name), "rb").read()
            files.append({"path": os.path.relpath(os.path.join(folder, name), top).replace(os.sep, "/"), "sha256": b64(hashlib.sha256(data).digest()), "size": len(data)})
    payload = json.dumps({"format": 2, "channel": "static-20260922-r11", "revision": args.revision, "launcherVersion": 1, "expiresUtc": args.expires, "files": files}).encode()
    with open(top + ".json", "w") as out:
        json.dump({"payload": b64(payload), "signature": b64(key.sign(payload, padding.PKCS1v15(), hashes.SHA256()))}, out)
server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), functools.partial(http.server.SimpleHTTPRequestHandler, directory=args.folder))
print("http://127.0.0.1:%d/" % server.server_port, flush=True)
server.serve_forever()
