#!/usr/bin/env bash
# Installs what the tests need, builds the solution and runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

# The test ACME CA (pebble) on loopback.
bash scripts/pebble.sh

dotnet build Elvofen.sln

# The agent as README starts it, with a run folder of its own; the end-to-end tests reach it on its
# pipe. Stopped (with the portal stand-in) when this script ends.
rm -rf .run/test && mkdir -p .run/test
RUN_DIR=$PWD/.run/test bash scripts/start.sh >.run/test/start.log 2>&1 &
agent=$!
trap 'kill $agent 2>/dev/null; wait $agent || true' EXIT
for _ in $(seq 300); do
    curl -sf -o /dev/null --unix-socket /tmp/CoreFxPipe_elvofen-agent http://localhost/api/info && break
    kill -0 $agent 2>/dev/null || { cat .run/test/start.log >&2; exit 1; }
    sleep 1
done

dotnet test Elvofen.sln --no-build
