#!/usr/bin/env bash
# Builds and starts the desktop program, passing its arguments on.
# Photino.Native needs glibc 2.38 and WebKitGTK 4.1: on an older system (Debian 12) the program
# runs inside a Debian 13 root made once in .root/ (mmdebstrap, as root).
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/src" -nologo -v q
out="$here/src/bin/Debug/net10.0"
dotnet=$(dirname "$(readlink -f "$(command -v dotnet)")")
export DOTNET_ROOT="$dotnet"
# Installs a missing command's Debian package.
need() {
  command -v "$1" >/dev/null && return
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "$2"
}

if [ -z "${DISPLAY:-}" ]; then
  need Xvfb xvfb
  Xvfb :77 -screen 0 1920x1080x24 >/dev/null 2>&1 &
  xvfb=$!
  trap 'kill $xvfb 2>/dev/null || true' EXIT
  export DISPLAY=:77
  sleep 1
fi

glibc=$(ldd --version | head -n 1 | awk '{print $NF}')
if [ "$(printf '%s\n' 2.38 "$glibc" | sort -V | head -n 1)" = 2.38 ]; then
  "$out/VelvaRex" "$@"
  exit
fi

root="$here/.root"
if [ ! -x "$root/usr/bin/env" ]; then
  rm -rf "$root"
  need mmdebstrap mmdebstrap
  mmdebstrap --variant=apt --include=libwebkit2gtk-4.1-0,libgtk-3-0,libnotify4,libicu76,libssl3t64,ca-certificates,fonts-dejavu-core trixie "$root"
fi
# Own mount namespace: the bind mounts vanish with the program.
unshare -m bash -c '
  root=$1 dotnet=$2 out=$3; shift 3
  for d in "$dotnet" "$out" "$HOME" /tmp /proc /dev; do
    mkdir -p "$root$d"
    mount --rbind "$d" "$root$d"
  done
  exec chroot "$root" env -C "$out" "$out/VelvaRex" "$@"
' start "$root" "$dotnet" "$out" "$@"
