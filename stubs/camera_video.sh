#!/usr/bin/env bash
# Stand-in for an IP camera's live video: Debian's ffmpeg program serves a generated test
# picture as multipart MJPEG over HTTP on 127.0.0.1, at http://127.0.0.1:PORT/video.mjpg.
# It serves one client per start. Usage: camera_video.sh PORT [WIDTHxHEIGHT]
exec ffmpeg -nostdin -loglevel error -re -f lavfi -i "testsrc=size=${2:-320x240}:rate=10" \
  -f mpjpeg -listen 1 "http://127.0.0.1:${1:-8082}/video.mjpg"
