#!/usr/bin/env python3
"""Stand-in for the launcher's update server and for the game server.

Serves stubs/cdn/ over HTTP on 127.0.0.1 (port as the first argument, default 8765). On start it
builds the package that cdn/manifest.json names from stubs/client/, and it accepts TCP connections
on 127.0.0.1 at the manifest's serverPort, unless --no-game is given (the servers then show as
offline).
"""
import functools
import http.server
import json
import os
import socket
import sys
import threading
import zipfile

here = os.path.dirname(os.path.abspath(__file__))
cdn = os.path.join(here, "cdn")
client = os.path.join(here, "client")
args = [a for a in sys.argv[1:] if a != "--no-game"]
port = int(args[0]) if args else 8765

with open(os.path.join(cdn, "manifest.json")) as f:
    manifest = json.load(f)

# Written beside itself and renamed, so a server started meanwhile never serves half a package.
package = os.path.join(cdn, manifest["package"])
with zipfile.ZipFile(package + ".part", "w", zipfile.ZIP_DEFLATED) as z:
    for name in sorted(os.listdir(client)):
        if name != "started.log":
            z.write(os.path.join(client, name), name)
os.replace(package + ".part", package)


def accept_forever(server):
    while True:
        server.accept()[0].close()


# Both sockets are bound before the line below is printed, so a caller may wait for that line.
if "--no-game" not in sys.argv:
    game = socket.create_server(("127.0.0.1", manifest["serverPort"]))
    threading.Thread(target=accept_forever, args=(game,), daemon=True).start()

handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=cdn)
httpd = http.server.ThreadingHTTPServer(("127.0.0.1", port), handler)
print(f"serving {cdn} on http://127.0.0.1:{port}/", flush=True)
httpd.serve_forever()
