#!/usr/bin/env bash
# Starts the program with the stand-in sensor (stubs/fruit_sensor.py) on /dev/ttyUSB0, under Mono with
# the pty preload library (stubs/ptyioctl.c), and stops the stand-in when the program exits.
# Usage: bash start.sh [MM]   (as root, since the port's link goes in /dev; MM defaults to 2.91)
set -eu
cd "$(dirname "$0")"
dotnet build src
mkdir -p stubs/bin
gcc -shared -fPIC -o stubs/bin/ptyioctl.so stubs/ptyioctl.c -ldl
python3 stubs/fruit_sensor.py /dev/ttyUSB0 "${1:-2.91}" <&0 &
sensor=$!
trap 'kill $sensor 2>/dev/null' EXIT
until [ -L /dev/ttyUSB0 ]; do sleep 0.1; done
echo "Type a displacement in mm and press Enter to change what the stand-in sensor measures."
run=""
[ -n "${DISPLAY:-}" ] || run="xvfb-run -a"
LD_PRELOAD="$PWD/stubs/bin/ptyioctl.so" $run mono src/bin/Debug/net48/WelvoNex.exe
