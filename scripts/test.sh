#!/usr/bin/env bash
# Installs what the tests need, builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build Elvofen.sln
dotnet test Elvofen.sln --no-build
