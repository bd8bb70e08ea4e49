#!/usr/bin/env bash
# Runs a command beside the YL2200 device stand-in (yl2200_device.py), with ptyfix.c preloaded
# so that Mono's SerialPort can open the stand-in's pseudo-terminal; then stops the stand-in,
# which removes its link. The link is $YL2200_PORT, /dev/ttyUSB0 unless set.
# Usage: stubs/with-device.sh command [arguments...]
set -eu
here=$(cd "$(dirname "$0")" && pwd)
export YL2200_PORT=${YL2200_PORT:-/dev/ttyUSB0}
work=$(mktemp -d)
gcc -shared -fPIC -O2 -o "$work/ptyfix.so" "$here/ptyfix.c" -ldl
python3 "$here/yl2200_device.py" --link "$YL2200_PORT" &
device=$!
trap 'kill "$device" 2>/dev/null; wait "$device" 2>/dev/null; rm -rf "$work"' EXIT
for _ in $(seq 50); do
    [ -e "$YL2200_PORT" ] && break
    sleep 0.1
done
LD_PRELOAD="$work/ptyfix.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
