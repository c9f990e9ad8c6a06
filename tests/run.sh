#!/usr/bin/env bash
# Builds everything in PridaTix.sln, then runs every test assembly under Mono with the
# xunit console runner. Run from the repository root: bash tests/run.sh
set -eu
cd "$(dirname "$0")/.."
dotnet build PridaTix.sln -c Release -nologo -v q
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
# Mono's stand-ins for Windows: the event log kept in a folder, backslash paths mapped, and a
# single-byte default code page (en_US.ISO-8859-1 gives windows-1252) as Windows has.
logdir=$(mktemp -d)
localedef -i en_US -f ISO-8859-1 en_US.ISO-8859-1 2>/dev/null || true
status=0
for dll in tests/*/bin/Release/net48/*.Tests.dll; do
	env -u DISPLAY MONO_EVENTLOG_TYPE="local:$logdir" MONO_IOMAP=all LANG=en_US.ISO-8859-1 LC_ALL=en_US.ISO-8859-1 \
		mono "$runner" "$dll" -noshadow || status=1
done
rm -rf "$logdir"
exit $status
