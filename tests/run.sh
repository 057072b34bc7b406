#!/usr/bin/env bash
# Builds SMFTP and its tests, starts the test SFTP server, runs the tests under Mono, stops the server.
set -e
cd "$(dirname "$0")"
dotnet build Tests.csproj
bash sftp-server.sh start
trap 'bash sftp-server.sh stop' EXIT
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" bin/Debug/net48/Tests.dll -noshadow
