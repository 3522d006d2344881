#!/usr/bin/env python3
"""Stand-in for the Sanctuary's release feed, for Lyra.Desktop's "Check for update": writes into OUT the installer
Lyra-Setup-VERSION.exe (Setup.cs compiled with mcs: a stand-in installer that only says it started),
lyra-release.json naming it by address, SHA-256 and size, and lyra-release.json.sig, the manifest's RSA PKCS#1 v1.5
SHA-256 signature (base64) made with release-key.pem beside this file, the stand-in's private key; its public half
is in 001_LyraCore/src/ReleaseManifest.cs. --bad-signature signs other bytes. The bridge stand-in serves OUT.
usage: python3 stubs/release/release.py OUT VERSION SANCTUARY_URL [--bad-signature]
"""
import base64, hashlib, json, os, subprocess, sys

out, version, sanctuary = sys.argv[1:4]
here = os.path.dirname(os.path.abspath(__file__))
os.makedirs(out, exist_ok=True)
installer = os.path.join(out, f"Lyra-Setup-{version}.exe")
subprocess.run(["mcs", "-nologo", "-r:System.Windows.Forms.dll", "-target:winexe", "-out:" + installer,
                os.path.join(here, "Setup.cs")], check=True)
data = open(installer, "rb").read()
manifest = json.dumps({"version": version, "channel": "stable", "notes": f"Lyra {version} (stand-in release).",
                       "installer_url": sanctuary.rstrip("/") + f"/downloads/Lyra-Setup-{version}.exe",
                       "installer_sha256": hashlib.sha256(data).hexdigest(), "installer_size": len(data)}).encode()
open(os.path.join(out, "lyra-release.json"), "wb").write(manifest)
signed = manifest + b" " if "--bad-signature" in sys.argv else manifest
sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(here, "release-key.pem")],
                     input=signed, capture_output=True, check=True).stdout
open(os.path.join(out, "lyra-release.json.sig"), "w").write(base64.b64encode(sig).decode() + "\n")
print("release", version, "written to", out)
