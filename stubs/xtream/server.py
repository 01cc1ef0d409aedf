#!/usr/bin/env python3
"""Stand-in for an Xtream-style IPTV server, for trying the program without a real provider.

Serves, from the JSON files beside it, what the program reads:
  GET /player_api.php?username=U&password=P                      -> MockAuthenticate.json (401 for other credentials)
  GET /player_api.php?username=U&password=P&action=get_live_categories -> MockGetLiveCategories.json
  GET /player_api.php?username=U&password=P&action=get_live_streams    -> MockGetLiveStreams.json
  GET /live/U/P/ID.m3u8  -> a master playlist declaring RESOLUTION, or a live media playlist
                            whose segments are the H.264 MPEG-TS files in segments/ (StreamVariants.json)
Unknown stream ids get 404. Usage: python3 server.py PORT [HOST]  (HOST defaults to 127.0.0.1)
"""
import json
import os
import re
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
SEGMENT_SECONDS = 4
WIDTHS = {240: 426, 360: 640, 480: 854, 720: 1280, 1080: 1920}


def load(name):
    with open(os.path.join(HERE, name), encoding="utf-8") as f:
        return json.load(f)


AUTH = load("MockAuthenticate.json")
ACTIONS = {"get_live_categories": "MockGetLiveCategories.json", "get_live_streams": "MockGetLiveStreams.json"}
VARIANTS = load("StreamVariants.json")


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body=b"", content_type="text/plain"):
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def known(self, username, password):
        user = AUTH["user_info"]
        return username == user["username"] and password == user["password"]

    def do_GET(self):
        url = urlsplit(self.path)
        path = re.sub("/+", "/", url.path)
        if path == "/player_api.php":
            query = {k: v[0] for k, v in parse_qs(url.query).items()}
            if not self.known(query.get("username"), query.get("password")):
                return self.send(401, b'{"user_info":{"auth":0}}', "application/json")
            action = query.get("action")
            if action is None:
                return self.send(200, json.dumps(AUTH).encode(), "application/json")
            if action not in ACTIONS:
                return self.send(400, b"unknown action")
            return self.send(200, json.dumps(load(ACTIONS[action])).encode(), "application/json")

        live = re.fullmatch(r"/live/([^/]+)/([^/]+)/(\d+)(\.m3u8|/media\.m3u8|/(\d+)\.ts)", path)
        if not live:
            return self.send(404, b"not found")
        username, password, stream_id, kind, sequence = live.groups()
        if not self.known(username, password):
            return self.send(403, b"forbidden")
        variant = VARIANTS.get(stream_id)
        if variant is None:
            return self.send(404, b"unknown stream")
        height = variant["height"]
        base = f"/live/{username}/{password}/{stream_id}"
        if kind == ".m3u8" and variant["master"]:
            body = ("#EXTM3U\n"
                    f"#EXT-X-STREAM-INF:BANDWIDTH={height * 2000},RESOLUTION={WIDTHS[height]}x{height}\n"
                    f"{base}/media.m3u8\n")
            return self.send(200, body.encode(), "application/vnd.apple.mpegurl")
        if kind in (".m3u8", "/media.m3u8"):
            # A live window of three segments that moves on every SEGMENT_SECONDS.
            first = int(time.time() // SEGMENT_SECONDS) - 2
            lines = ["#EXTM3U", "#EXT-X-VERSION:3", f"#EXT-X-TARGETDURATION:{SEGMENT_SECONDS}",
                     f"#EXT-X-MEDIA-SEQUENCE:{first}"]
            for n in range(first, first + 3):
                lines += [f"#EXTINF:{SEGMENT_SECONDS}.0,", f"{base}/{n}.ts"]
            return self.send(200, ("\n".join(lines) + "\n").encode(), "application/vnd.apple.mpegurl")
        with open(os.path.join(HERE, "segments", f"{height}.ts"), "rb") as f:
            return self.send(200, f.read(), "video/mp2t")


if __name__ == "__main__":
    if len(sys.argv) < 2:
        sys.exit("usage: server.py PORT [HOST]")
    host = sys.argv[2] if len(sys.argv) > 2 else "127.0.0.1"
    print(f"Stand-in Xtream server on http://{host}:{sys.argv[1]} (user {AUTH['user_info']['username']})", flush=True)
    ThreadingHTTPServer((host, int(sys.argv[1])), Handler).serve_forever()
