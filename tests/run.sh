#!/bin/sh
# Builds the service, its stand-ins and the tests, then runs the tests under Mono.
# Needs Debian's mono-complete, gcc, sqlite3, faketime, procps, openssl and a running MariaDB server (root by socket).
set -e
cd "$(dirname "$0")/.."
dotnet build tests/RENVENIXMon.Tests/RENVENIXMon.Tests.csproj -nologo -v q
dotnet build stubs/panel/panel.csproj -nologo -v q
mkdir -p stubs/gameserver/bin
cc -O2 -o stubs/gameserver/bin/gameserver stubs/gameserver/gameserver.c
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net48)/xunit.console.exe
mono "$runner" tests/RENVENIXMon.Tests/bin/Debug/net48/RENVENIXMon.Tests.dll -noshadow -parallel none "$@"
