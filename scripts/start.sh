#!/usr/bin/env bash
# Starts the agent in Development on this machine, with what it talks to: pebble and
# pebble-challtestsrv (scripts/pebble.sh), the management portal stand-in, PowerShell 7 as
# powershell.exe and the IIS stand-in's applicationHost.config. All on loopback; the agent's API is
# the Unix socket /tmp/CoreFxPipe_elvofen-agent. State lives under .run/agent (RUN_DIR overrides).
# Stops the portal stand-in and the agent on exit; pebble keeps running.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
run=${RUN_DIR:-$root/.run/agent}
mkdir -p "$run/bin" "$run/inetsrv/config" "$run/inetpub/wwwroot"

# PowerShell 7 stands in for Windows PowerShell, which the agent runs as powershell.exe.
export PATH="$run/bin:$HOME/.dotnet/tools:$PATH"
command -v pwsh >/dev/null || dotnet tool install --global PowerShell --version 7.6.10
ln -sf "$(command -v pwsh)" "$run/bin/powershell.exe"

bash scripts/pebble.sh
dotnet build -v q -nologo -clp:ErrorsOnly stubs/ManagementPortal/ManagementPortal.csproj
dotnet build -v q -nologo -clp:ErrorsOnly 002_ElvofenAgent/Elvofen.Agent.csproj

# IIS's configuration, read relative to the agent's working directory.
[[ -f $run/inetsrv/config/applicationHost.config ]] || cp scripts/applicationHost.config "$run/inetsrv/config/"

trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
trap exit INT TERM
dotnet stubs/ManagementPortal/bin/Debug/net10.0/ManagementPortal.dll \
    --urls http://127.0.0.1:5090 --token "${ENROLLMENT_TOKEN:-elvofen-dev-token}" \
    --Logging:LogLevel:Microsoft.AspNetCore=Warning &

cd "$run"
ASPNETCORE_ENVIRONMENT=Development \
Agent__DataDirectory="$run/data" \
Agent__DevelopmentPortalUrl=http://127.0.0.1:5090/ \
Agent__HttpChallengePrefix=http://+:5002/.well-known/acme-challenge/ \
Agent__DnsFallbackDelay=00:00:02 \
    dotnet "$root/002_ElvofenAgent/bin/Debug/net10.0/Elvofen.Agent.dll" &
wait $!
