#!/usr/bin/env bash
# Builds and installs the FFmpeg 7.1 shared libraries that FFmpeg.AutoGen 7.1.1 binds
# (libavcodec.so.61, libavformat.so.61, libavutil.so.59, libswscale.so.8, libswresample.so.5),
# from Debian 13's own ffmpeg source package, once per machine, into /usr/local/lib.
set -eu
[ -e /usr/local/lib/libavformat.so.61 ] && exit 0
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
cd "$work"
# the Debian mirror this machine already uses; a private apt configuration keeps its own sources as they are
mirror=$(grep -h -o -E 'https?://[^ ]+' /etc/apt/sources.list.d/*.sources /etc/apt/sources.list 2>/dev/null | grep -v -E 'security|snapshot' | head -n 1)
mkdir -p lists/partial parts
echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $mirror trixie main" > sources.list
apt_opts=(-o Dir::Etc::SourceList="$work/sources.list" -o Dir::Etc::SourceParts="$work/parts" -o Dir::State::Lists="$work/lists")
apt-get "${apt_opts[@]}" update
apt-get "${apt_opts[@]}" source --download-only ffmpeg
tar -xf ffmpeg_7.1*.orig.tar.xz
cd ffmpeg-7.1*/
asm=()
case "$(uname -m)" in x86_64|i?86) command -v nasm >/dev/null || asm=(--disable-x86asm) ;; esac
./configure --prefix=/usr/local --enable-shared --disable-static --disable-programs --disable-doc \
  --disable-everything --disable-autodetect --disable-avdevice --disable-avfilter "${asm[@]}" \
  --enable-protocol=http,tcp,file --enable-demuxer=mpjpeg,mjpeg --enable-parser=mjpeg \
  --enable-decoder=mjpeg,pcm_mulaw,pcm_s16le --enable-swscale --enable-swresample
make -j"$(nproc)"
make install
ldconfig
