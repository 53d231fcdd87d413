#!/usr/bin/env bash
# Installs what the build needs on a new machine (run as root): Debian packages, the FFmpeg 7.1
# shared libraries (built from Debian 13's source package into a cache outside the checkout) and
# the native stand-ins under stubs/. Everything native ends up in build/native/ (not tracked),
# which the projects copy beside their assemblies.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
native="$root/build/native"
cache="${BRIVEZO_CACHE:-$HOME/.cache/brivezo}"
mkdir -p "$native" "$cache"

pkgs="libgif-dev opencv-data libx264-dev nasm pkg-config xz-utils libfontconfig1 xvfb"
missing=$(for p in $pkgs; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

# FFmpeg 7.1 (FFmpeg.AutoGen 7.1.1 binds libavcodec.so.61 ...); Debian 12 has only 5.1.
ff="$cache/ffmpeg-7.1"
if [ ! -e "$ff/lib/libavcodec.so.61" ]; then
  src=/etc/apt/sources.list.d/trixie-src.sources
  if [ ! -e "$src" ]; then
    uri=$(grep -h '^URIs:' /etc/apt/sources.list.d/debian.sources 2>/dev/null | grep -v security | head -n1 | awk '{print $2}')
    [ -n "$uri" ] || uri=$(grep -h '^deb ' /etc/apt/sources.list 2>/dev/null | grep -v security | head -n1 | awk '{print $2}')
    printf 'Types: deb-src\nURIs: %s\nSuites: trixie\nComponents: main\nSigned-By: /usr/share/keyrings/debian-archive-keyring.gpg\n' "$uri" > "$src"
    apt-get update -qq
  fi
  work="$cache/ffmpeg-src"
  mkdir -p "$work"
  ls "$work"/ffmpeg_*.orig.tar.xz >/dev/null 2>&1 || (cd "$work" && apt-get source --download-only -qq ffmpeg 2>&1 | grep -v unsandboxed || true)
  rm -rf "$work/src" && mkdir "$work/src"
  tar -xf "$(ls "$work"/ffmpeg_*.orig.tar.xz | head -n1)" -C "$work/src" --strip-components=1
  cd "$work/src"
  ./configure --prefix="$ff" --enable-shared --disable-static --disable-programs --disable-doc \
    --enable-gpl --enable-libx264 --disable-everything --enable-encoder=libx264,mjpeg \
    --enable-decoder=mjpeg,rawvideo,h264 --enable-parser=mjpeg,h264 --enable-indev=v4l2 \
    --enable-demuxer=rawvideo,mjpeg,h264 --enable-protocol=file --enable-swscale --enable-avdevice >/dev/null
  make -j"$(nproc)" >"$cache/ffmpeg-build.log" 2>&1 || { tail -n 40 "$cache/ffmpeg-build.log"; exit 1; }
  make install >/dev/null
  cd "$root" && rm -rf "$work"
fi
for f in "$ff"/lib/lib*.so.[0-9]*; do
  case "$f" in *.so.[0-9]*.*) ;; *) cp -L "$f" "$native/";; esac
done

# Native stand-ins (stubs/<Name>/ with a CMakeLists.txt each).
for d in "$root"/stubs/*/; do
  [ -e "$d/CMakeLists.txt" ] || continue
  b="$root/build/cmake-$(basename "$d")"
  cmake -S "$d" -B "$b" -DCMAKE_BUILD_TYPE=Release >/dev/null
  cmake --build "$b" >/dev/null
  cp "$b"/lib*.so "$native/"
done
