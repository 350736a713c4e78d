#!/bin/sh
# Stand-in host for Linux: installs PowerShell from NuGet when it is missing, puts stubs/powershell.exe
# under the Windows PowerShell path that Utility.RunScript starts, and runs the command it is given
# with stubs/.tools first on PATH, e.g. stubs/host.sh dotnet run --project src
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
tools="$stubs/.tools"
[ -x "$tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$tools"
ln -sf "$stubs/powershell.exe" "$tools/C:\\Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe"
PATH="$tools:$PATH"
export PATH
exec "$@"
