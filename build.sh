#!/bin/sh
# Builds everything (the program, its stand-ins, the tests) and runs the tests under Mono in Xvfb.
set -e
cd "$(dirname "$0")"
# Windows paths with backslashes stay as they are under Mono
export MONO_IOMAP=all
make -C stubs/native
dotnet build tests/EveryRig.Tests.csproj
# The web service stand-in the tests start serves HTTPS with this user's certificate
stubs/WebService/cert.sh
# The stand-ins for Windows' programs (stubs/windows) on PATH, with plans and tasks of this run only
export PATH="$PWD/stubs/windows:$PATH" EVERYRIG_STUB_STATE="$(mktemp -d)"
trap 'rm -rf "$EVERYRIG_STUB_STATE"' EXIT INT TERM
pkgs=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
xvfb-run -a -s "-screen 0 1920x1080x24" mono "$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/net48/EveryRig.Tests.dll -noshadow -parallel none "$@"
