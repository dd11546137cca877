#!/usr/bin/env bash
# Builds and runs the tests in network namespace B; the device tests start the device stand-ins
# in namespace A (tests/netns.sh), which is deleted again at the end.
# Usage: bash tests/run.sh [more dotnet test arguments]
set -e
cd "$(dirname "$0")/.."
dotnet build ENetClient.slnx
bash tests/netns.sh down
bash tests/netns.sh up
trap 'bash tests/netns.sh down' EXIT
DEVICES_NETNS=A ip netns exec B xvfb-run -a dotnet test ENetClient.slnx --no-build "$@"
