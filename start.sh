#!/usr/bin/env bash
# Starts FenvaVio with the Windows stand-ins of stubs/ (see README). Every argument passes
# through to FenvaVio; relative paths in them are relative to the profile folder. Without a
# DISPLAY, it runs under Xvfb.
set -e
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/FenvaVio.csproj" -nologo -v q -clp:ErrorsOnly >&2
source "$root/stubs/env.sh"
# Windows Forms needs a display: without one, a virtual one (Xvfb) is used.
if [ -n "$DISPLAY" ]; then mono "$root/bin/Debug/net48/FenvaVio.exe" "$@"
else xvfb-run -a -s "-screen 0 1600x1000x24" mono "$root/bin/Debug/net48/FenvaVio.exe" "$@"; fi
