#!/usr/bin/env bash
# Installs what is missing (Debian packages, the FFmpeg 7.1 libraries, the stand-ins of stubs/),
# builds everything, then runs the tests (bash run.sh test) or the example (bash run.sh example).
set -eu
cd "$(dirname "$0")"
need=()
for package in mono-complete ffmpeg gcc make python3 xz-utils; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
case "$(uname -m)" in x86_64|i?86) dpkg -s nasm >/dev/null 2>&1 || need+=(nasm) ;; esac
if [ ${#need[@]} -gt 0 ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${need[@]}"
fi
bash scripts/ffmpeg7.sh
gcc -shared -fPIC -O2 -Wall -o stubs/winmm/libwinmm.so stubs/winmm/winmm.c -lpthread
# Mono loads the speaker stand-in for winmm.dll from the library path
export LD_LIBRARY_PATH="$PWD/stubs/winmm${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
case "${1:-test}" in
  test) dotnet test LibAVCPlusPlus.slnx ;;
  example) dotnet build example/Example.csproj && cd example && mono bin/Debug/net48/Example.exe "${@:2}" ;;
esac
