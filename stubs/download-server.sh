#!/usr/bin/env bash
# Stand-in for the SWA V2 download and update servers. Packs the files of stubs/SWAV2/ into
# SWAV2.zip and serves it at /api/download/SWAV2.zip, and FLAG (default 0) at /raw/autoupdate,
# on 127.0.0.1:PORT from a temporary folder.
# Usage: stubs/download-server.sh PORT [FLAG]
set -eu
root=$(mktemp -d)
mkdir -p "$root/api/download" "$root/raw"
python3 - "$(dirname "$0")/SWAV2" "$root/api/download/SWAV2.zip" <<'PY'
import os, sys, zipfile
with zipfile.ZipFile(sys.argv[2], "w") as z:
    for name in sorted(os.listdir(sys.argv[1])):
        z.write(os.path.join(sys.argv[1], name), name)
PY
printf '%s' "${2:-0}" > "$root/raw/autoupdate"
exec python3 -m http.server --bind 127.0.0.1 --directory "$root" "$1"
