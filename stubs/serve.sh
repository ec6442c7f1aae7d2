#!/usr/bin/env bash
# Stand-in for the update site and the CDN: publishes stubs/site/build (the sample data files and
# the stand-in game, built here from game.cs) by writing build_manifest.txt for exactly the files
# in it, then serves stubs/site on 127.0.0.1 only. Run it again after editing a file to publish
# an update. Usage: stubs/serve.sh [PORT]
set -euo pipefail
cd "$(dirname "$0")/site"
port="${1:-8080}"

# Built only when game.cs changed: mcs writes a new exe each time, which would be a new update.
[ build/ShopTown.exe -nt ../game.cs ] || mcs -nologo -out:build/ShopTown.exe ../game.cs

# One line a file: lower-case SHA-256 hex, a tab, the size in bytes, a tab, the '/'-separated path.
(cd build && find . -type f | sed 's|^\./||' | sort | while IFS= read -r f; do
    printf '%s\t%s\t%s\n' "$(sha256sum "$f" | cut -d' ' -f1)" "$(stat -c %s "$f")" "$f"
done) > build_manifest.txt
echo "published $(wc -l < build_manifest.txt) files; serving http://127.0.0.1:$port"
exec python3 -m http.server "$port" --bind 127.0.0.1
