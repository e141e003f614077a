#!/bin/bash
# Builds the solution and runs the tests on the database notifications_test.
set -e
cd "$(dirname "$0")"
db/create-database.sh notifications_test
dotnet build Notifications.slnx
rm -rf /tmp/notifications-tests
MONO_IOMAP=all mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/Debug/Tests.dll
