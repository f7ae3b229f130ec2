#!/bin/bash
# Starts the service here: the talk-server stand-in on a free loopback port, its address written
# into PocketCloudConfig.xml beside the exe, then mono-service in the foreground.
# Usage: stubs/start.sh [path/to/PocketCloudAgent.exe]   (default: bin/Debug/net48)
set -e
HERE="$(cd "$(dirname "$0")" && pwd)"
EXE="$(realpath "${1:-$HERE/../bin/Debug/net48/PocketCloudAgent.exe}")"
DIR="$(dirname "$EXE")"
PORT=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 - "$DIR/PocketCloudConfig.xml" "$PORT" <<'PY'
import os, sys
import xml.etree.ElementTree as ET
path, port = sys.argv[1], sys.argv[2]
root = ET.parse(path).getroot() if os.path.exists(path) else ET.Element("ConfigClass")
for name, value in (("TalkServer", "127.0.0.1"), ("TalkPort", port)):
    node = root.find(name)
    if node is None:
        node = ET.SubElement(root, name)
    node.text = value
ET.ElementTree(root).write(path)
PY
echo "talk server on 127.0.0.1:$PORT"
python3 "$HERE/talkserver.py" "$PORT" &
TALK=$!
trap 'kill $TALK' EXIT
mono-service --no-daemon -l:"$DIR/PocketCloudService.lock" -d:"$DIR" "$EXE" &
SERVICE=$!
trap 'kill -TERM $SERVICE; wait $SERVICE' TERM INT
wait $SERVICE
