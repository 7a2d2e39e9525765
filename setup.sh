#!/usr/bin/env bash
# Installs what the build, the start and the tests need (as root), and restores the NuGet packages.
set -eu
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-devel python3 python3-aiosmtpd dovecot-pop3d openssh-server putty-tools gcc
dotnet restore BelneLia.RALLAREX.ScheduleTimer.slnx
