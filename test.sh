#!/usr/bin/env bash
# The one command: installs, builds everything, starts the servers on loopback and runs the tests
# under Mono.
set -eu
cd "$(dirname "$0")"
bash setup.sh
dotnet build --no-restore BelneLia.RALLAREX.ScheduleTimer.slnx
bash stubs/servers.sh start
trap 'bash stubs/servers.sh stop' EXIT
MONO_IOMAP=all dotnet test --no-build tests/BelneLia.RALLAREX.ScheduleTimer.Tests
