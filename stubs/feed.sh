#!/usr/bin/env bash
# Stand-in for Max2Studio's download servers (the video engine zip and the update feed), which
# can't be had here. It fills a folder with:
#   ffmpeg-release-essentials.zip  an engine zip whose ffmpeg is a wrapper around Debian's /usr/bin/ffmpeg
#   manifest.json                  an update manifest (version $FEED_VERSION, default 1.2.0) with notes
#   Max2Studio-v<version>.zip      the update zip it names
# and serves it with python3's http.server on 127.0.0.1:$FEED_PORT (default 8765).
# With a command after it, it exports MAX2STUDIO_ENGINE_URL and MAX2STUDIO_UPDATE_URL, runs the
# command while the feed serves, then stops the feed:  bash stubs/feed.sh xvfb-run -a mono ...
set -eu
port=${FEED_PORT:-8765}
version=${FEED_VERSION:-1.2.0}
root=$(mktemp -d)
trap 'kill "${server:-}" 2>/dev/null; rm -rf "$root"' EXIT

mkdir -p "$root/engine/ffmpeg-debian-build/bin" "$root/app"
printf '#!/bin/sh\nexec /usr/bin/ffmpeg "$@"\n' > "$root/engine/ffmpeg-debian-build/bin/ffmpeg"
chmod +x "$root/engine/ffmpeg-debian-build/bin/ffmpeg"
(cd "$root/engine" && python3 -m zipfile -c ../ffmpeg-release-essentials.zip ffmpeg-debian-build)

echo "Max2Studio $version" > "$root/app/VERSION.txt"
(cd "$root/app" && python3 -m zipfile -c "../Max2Studio-v$version.zip" .)
cat > "$root/manifest.json" <<JSON
{"version": "$version", "zip": "http://127.0.0.1:$port/Max2Studio-v$version.zip",
 "notes": "Release $version, served by the stand-in feed on this machine."}
JSON
rm -rf "$root/engine" "$root/app"

python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root" >/dev/null 2>&1 &
server=$!
for _ in $(seq 50); do python3 -c "import socket; socket.create_connection(('127.0.0.1', $port), 1)" 2>/dev/null && break; sleep 0.1; done
export MAX2STUDIO_ENGINE_URL="http://127.0.0.1:$port/ffmpeg-release-essentials.zip"
export MAX2STUDIO_UPDATE_URL="http://127.0.0.1:$port/manifest.json"
echo "feed: $MAX2STUDIO_ENGINE_URL and $MAX2STUDIO_UPDATE_URL" >&2
if [ $# -gt 0 ]; then "$@"; else wait "$server"; fi
