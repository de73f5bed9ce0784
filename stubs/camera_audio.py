#!/usr/bin/env python3
"""Stand-in for an IP camera's audio over HTTP, on 127.0.0.1 only.

Usage: camera_audio.py PORT [USER PASSWORD]   (user and password default to admin / admin)

It generates a tone (no recorded data) at the requested rate, ?rate=8000&tone=440 by default,
in parts of ?part=0.2 seconds, and serves it paced at the real rate,
in the framings that LibAVCPlusPlus's AVCamera reads:
  /ulaw     application/octet-stream, G.711 u-law bytes
  /mixed    multipart/mixed; boundary=..., u-law parts with their headers
  /row5     multipart parts separated by myboundary, each a 28-byte header then 16-bit PCM
  /row6     frames of a 40-byte header (PCM length as int32 LE at offset 8) then 16-bit PCM
  /row7     raw 16-bit PCM
A wrong user name or password gets 401, as a camera answers.
"""
import base64
import math
import struct
import sys
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 8081
CREDENTIALS = "%s:%s" % ((sys.argv[2], sys.argv[3]) if len(sys.argv) > 3 else ("admin", "admin"))
PART_SECONDS = 0.2


def ulaw(sample):
    """G.711 u-law code of a 16-bit sample."""
    sign = 0x80 if sample < 0 else 0
    magnitude = min(abs(sample), 32635) + 0x84
    exponent = max(magnitude.bit_length() - 8, 0)
    mantissa = (magnitude >> (exponent + 3)) & 0x0F
    return ~(sign | (exponent << 4) | mantissa) & 0xFF


class Camera(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"

    def do_GET(self):
        auth = self.headers.get("Authorization", "")
        if auth != "Basic " + base64.b64encode(CREDENTIALS.encode()).decode():
            self.send_response(401)
            self.send_header("WWW-Authenticate", 'Basic realm="camera"')
            self.send_header("Content-Length", "0")
            self.end_headers()
            return
        url = urlparse(self.path)
        query = parse_qs(url.query)
        rate = int(query.get("rate", ["8000"])[0])
        tone = float(query.get("tone", ["440"])[0])
        part_seconds = float(query.get("part", [PART_SECONDS])[0])
        framing = {
            "/ulaw": ("application/octet-stream", lambda pcm, law: law),
            "/mixed": ("multipart/mixed; boundary=camaudio", lambda pcm, law:
                       b"--camaudio\r\nContent-Type: audio/basic\r\nContent-Length: %d\r\n\r\n" % len(law) + law + b"\r\n"),
            "/row5": ("multipart/x-mixed-replace; boundary=myboundary", lambda pcm, law:
                      b"--myboundary\r\nContent-Type: audio/pcm\r\nContent-Length: %d\r\n\r\n" % (28 + len(pcm)) + bytes(28) + pcm),
            "/row6": ("application/octet-stream", lambda pcm, law: struct.pack("<8xi28x", len(pcm)) + pcm),
            "/row7": ("audio/L16", lambda pcm, law: pcm),
        }.get(url.path)
        if framing is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", framing[0])
        self.end_headers()
        count = int(rate * part_seconds)
        start = time.monotonic()
        part = 0
        try:
            while True:
                samples = [int(12000 * math.sin(2 * math.pi * tone * (part * count + i) / rate)) for i in range(count)]
                pcm = struct.pack("<%dh" % count, *samples)
                self.wfile.write(framing[1](pcm, bytes(ulaw(s) for s in samples)))
                self.wfile.flush()
                part += 1
                time.sleep(max(0.0, start + (part - 1) * part_seconds - time.monotonic()))
        except (BrokenPipeError, ConnectionResetError):
            pass

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Camera).serve_forever()
