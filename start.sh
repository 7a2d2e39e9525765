#!/usr/bin/env bash
# Builds the start, starts the servers on loopback and runs the start in its application folder:
#   bash start.sh EMAIL|SFTP|HTTP|HTTPS|server
# A line on standard input (Enter), or its end, disposes of the timers and stops the servers.
set -eu
cd "$(dirname "$0")"
dotnet build BelneLia.RALLAREX.ScheduleTimer.slnx
bash stubs/servers.sh start
trap 'bash stubs/servers.sh stop' EXIT
app=$PWD/example/bin/Debug/net48
mkdir -p $app/UsageLogs $app/Received
if [ "${1:-}" = server ]; then
  # The server side saves the mails' attachments into the folder of this registry value.
  csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\SOFTWARE\\BelneLia\\SLMLogParser\", \"LogFileDirectory\", \"$app/Received\");"
fi
MONO_IOMAP=all mono $app/BelneLia.RALLAREX.ScheduleTimer.Start.exe "$@"
