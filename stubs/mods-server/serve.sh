#!/usr/bin/env bash
# Stand-in for the mods API and the hosts that serve the archives: zips each folder here,
# copies api.json and the update file beside them, and serves that folder on 127.0.0.1:8765.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
out=$(mktemp -d)
for dir in repo-modpack minecraft-1.20.1 minecraft-1.21.1 BepInExPack; do
  (cd "$here" && python3 -m zipfile -c "$out/$dir.zip" "$dir")
done
cp "$here/api.json" "$here/ModsCollection.exe" "$out/"
echo "Serving $out on http://127.0.0.1:8765/ (edit $out/api.json to change what the API says)"
exec python3 -m http.server --bind 127.0.0.1 --directory "$out" 8765
