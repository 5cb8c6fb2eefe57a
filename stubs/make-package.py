#!/usr/bin/env python3
"""Builds the stand-in runtime package into a folder: the zip (file entries only), runtime.json for
it, and the placeholder Buggcraft.jar. The package holds only bin/javaw.exe, the stand-in of
javaw.cs; both it and the jar stand in for host programs that are not rebuilt here.

Usage: make-package.py FOLDER [URL ...]   (the URLs become the manifest's download urls)
"""
import hashlib, json, os, shutil, subprocess, sys, tempfile, zipfile

here = os.path.dirname(os.path.abspath(__file__))
folder, urls = sys.argv[1], sys.argv[2:]
sha256 = lambda data: hashlib.sha256(data).hexdigest()
with tempfile.TemporaryDirectory() as work:
    subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(work, "javaw.exe"), os.path.join(here, "javaw.cs")], check=True)
    with open(os.path.join(work, "javaw.exe"), "rb") as f:
        files = {"bin/javaw.exe": f.read()}
archive = os.path.join(folder, "runtime.zip")
with zipfile.ZipFile(archive, "w", zipfile.ZIP_DEFLATED) as package:
    for name, data in files.items():
        package.writestr(name, data)
with open(archive, "rb") as f:
    data = f.read()
digest = sha256(data)
manifest = {
    "schema": 1, "platform": "windows-x64", "version": digest[:16], "sha256": digest, "size": len(data),
    "archive": "runtime.zip", "entrypoint": "bin/javaw.exe", "urls": urls,
    "files": [{"path": name, "size": len(body), "sha256": sha256(body)} for name, body in files.items()],
}
with open(os.path.join(folder, "runtime.json"), "w") as f:
    json.dump(manifest, f, indent=2)
shutil.copy(os.path.join(here, "Buggcraft.jar"), folder)
