#!/usr/bin/env bash
# Starts the built launcher on Linux. Windows PowerShell is a host program: the served dotnet tool PowerShell
# stands in for it. The launcher asks for `<System folder>\WindowsPowerShell\v1.0\powershell.exe`; on Linux the
# System folder is empty, so it looks for a program literally named `WindowsPowerShell\v1.0\powershell.exe`,
# which a link of that name in a folder on PATH provides.
# Usage: 003_part/run-launcher.sh [--verify]   (LAUNCHER=<path> picks another build of the launcher)
set -e
export POWERSHELL_TELEMETRY_OPTOUT=1 POWERSHELL_UPDATECHECK=Off
part=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$part/../.tools/host"
tools=$(cd "$part/../.tools" && pwd)
[ -x "$tools/pwsh" ] || dotnet tool install --tool-path "$tools" PowerShell --version 7.6.10 >&2
ln -sfn "$tools/pwsh" "$tools/host/WindowsPowerShell\\v1.0\\powershell.exe"
launcher="${LAUNCHER:-$part/bin/Debug/net10.0/Launcher}"
[ -x "$launcher" ] || dotnet build "$part/Launcher.csproj" -nologo -v q >&2
PATH="$tools/host:$PATH" exec "$launcher" "$@"
