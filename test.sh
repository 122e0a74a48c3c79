#!/usr/bin/env bash
# Builds FenvaVio and its tests, then runs the tests with xunit's console runner under Mono and
# Xvfb, in the start command's stand-in environment with a fresh profile.
set -e
root=$(cd "$(dirname "$0")" && pwd)
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
dotnet build "$root/tests/FenvaVio.Tests.csproj" -nologo -v q -clp:ErrorsOnly
export FENVAVIO_PROFILE=$(mktemp -d)/profile
source "$root/stubs/env.sh"
status=0
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" "$root/tests/bin/Debug/net48/FenvaVio.Tests.dll" -noshadow -xml "$FENVAVIO_PROFILE/results.xml" "$@" || status=$?
python3 -c "import sys, xml.etree.ElementTree as t; a=[x.attrib for x in t.parse(sys.argv[1]).iter('assembly')]; print('%d passed, %d failed, %d skipped' % tuple(sum(int(x[k]) for x in a) for k in ('passed', 'failed', 'skipped')))" "$FENVAVIO_PROFILE/results.xml" || true
exit $status
