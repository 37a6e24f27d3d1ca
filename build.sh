#!/bin/bash
# Builds everything and runs all the tests, after starting the stand-ins they need (as root: the
# tests write the service's settings file under /usr/share and register ODBC drivers).
set -e
cd "$(dirname "$0")"
stubs/broker/start.sh
stubs/cornerstone/start.sh
dotnet build RalsaVex.sln
stubs/SqlServer/start.sh
SSL_CERT_FILE="$PWD/stubs/broker/run/trust.crt" dotnet test tests/RalsaVex.Tests --no-build
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/quaneTia.Tests/bin/Debug/net48/quaneTia.Tests.dll -parallel none -noshadow
