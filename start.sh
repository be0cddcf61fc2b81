#!/bin/sh
# Starts the web service stand-in on 127.0.0.1 and the program from the build output (portable), under Xvfb where
# there is no display. Run ./build.sh first. EVERYRIG_STUB_GPU=amd ./start.sh starts it with the AMD card stand-in.
cd "$(dirname "$0")"
# Windows paths with backslashes stay as they are under Mono
export MONO_IOMAP=all
# The report for Claude is saved to the desktop folder, an update is downloaded to the downloads folder
mkdir -p "$HOME/Desktop" "$HOME/Downloads"
stubs/WebService/cert.sh
# The stand-ins for Windows' powercfg, schtasks, explorer.exe and notepad.exe come first on PATH
export PATH="$PWD/stubs/windows:$PATH"
port=${EVERYRIG_PORT:-8787}
mono stubs/WebService/bin/Debug/net48/WebService.exe "$port" stubs/WebService/bin/data &
web=$!
trap 'kill $web' EXIT INT TERM
export EVERYRIG_API="http://127.0.0.1:$port/" EVERYRIG_DOWNLOADS="https://127.0.0.1:$((port + 1000))/"
app="mono src/bin/Debug/net48/EveryRig.exe --portable"
if [ -n "$DISPLAY" ]; then $app "$@"; else xvfb-run -a -s "-screen 0 1920x1080x24" $app "$@"; fi
