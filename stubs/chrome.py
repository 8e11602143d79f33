#!/usr/bin/env python3
"""Stand-in for Chrome's side of native messaging, which these machines don't have.

It finds the host as Chrome does on Windows, through the default value of
HKCU\\Software\\Google\\Chrome\\NativeMessagingHosts\\ai.valtario.subtitulos (under Mono, the
values.xml of that key below ~/.mono/registry/CurrentUser, names in lower case), checks the origin
against the manifest's allowed_origins and starts `mono <path> <origin>`. Each line of standard
input is one JSON request: it is sent framed (4-byte little-endian length, UTF-8 JSON) and the
framed reply is printed as one line.

    python3 stubs/chrome.py [origin] < requests
"""
import json, os, struct, subprocess, sys
import xml.etree.ElementTree as ElementTree

KEY = os.path.join(os.path.expanduser("~"), ".mono", "registry", "CurrentUser", "software", "google", "chrome", "nativemessaginghosts", "ai.valtario.subtitulos", "values.xml")


def refuse(message):
    print(message, file=sys.stderr)
    sys.exit(1)


def manifest_path():
    if not os.path.isfile(KEY): refuse("chrome: the host ai.valtario.subtitulos is not registered (%s)" % KEY)
    for value in ElementTree.parse(KEY).getroot().iter("value"):
        if value.get("name") == "": return value.text
    refuse("chrome: the registry key has no default value")


def read_exactly(stream, size):
    data = b""
    while len(data) < size:
        chunk = stream.read(size - len(data))
        if not chunk: refuse("chrome: the host closed the connection")
        data += chunk
    return data


def main():
    origin = sys.argv[1] if len(sys.argv) > 1 else "chrome-extension://lkmeiocpmbfngmhaghepbhjbpabcikdo/"
    path = manifest_path()
    try:
        with open(path, encoding="utf-8") as file: manifest = json.load(file)
    except OSError: refuse("chrome: the manifest %s can't be read" % path)
    if origin not in manifest.get("allowed_origins", []): refuse("chrome: %s is not allowed to reach this host" % origin)
    host = subprocess.Popen(["mono", manifest["path"], origin], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    for line in sys.stdin:
        request = line.strip().encode("utf-8")
        if not request: continue
        host.stdin.write(struct.pack("<I", len(request)) + request)
        host.stdin.flush()
        size = struct.unpack("<I", read_exactly(host.stdout, 4))[0]
        print(read_exactly(host.stdout, size).decode("utf-8"), flush=True)
    # Closing stdin ends the host; its stdout is not awaited, since a key window may hold it.
    host.stdin.close()
    host.wait()


if __name__ == "__main__":
    main()
