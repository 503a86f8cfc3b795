#!/usr/bin/env bash
# Installs what the tests need, builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

# The test ACME CA (pebble) on loopback.
bash scripts/pebble.sh

dotnet build Elvofen.sln
dotnet test Elvofen.sln --no-build
