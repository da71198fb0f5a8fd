#!/usr/bin/env bash
# Builds the solution (restore needs the registry, so outside the namespace), then runs the
# tests inside a private network namespace where only loopback exists: camera discovery
# broadcasts, and nothing of it may leave this machine.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build CamSaveStore.sln

data=$(mktemp -d)
trap 'rm -rf "$data"' EXIT
unshare -rn sh -c 'ip link set lo up && exec "$@"' sh \
  env CAMSAVE_HOTSPOT_HOST=127.0.0.1 CAMSAVE_DATA_DIR="$data" \
  dotnet test CamSaveStore.sln --no-build "$@"
