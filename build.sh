#!/usr/bin/env bash
# Run as root on Debian: installs what the build and the tests need, builds the solution, starts
# the portal stand-in with the example user, runs the tests and stops the stand-in again.
set -euo pipefail
cd "$(dirname "$0")"
missing=()
for package in openssl ca-certificates curl smartmontools; do
  dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if ((${#missing[@]})); then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}"
fi
bash stubs/portal/setup.sh
dotnet build ObvoTro.AutonomicMonitoring.sln

export PATH="$PWD/stubs/bin:$PATH"
packages=$(mktemp -d)
dotnet run --project stubs/portal --no-build -- --users "$PWD/stubs/portal/users.example.json" \
  --packages "$packages" >"$packages.log" 2>&1 &
portal=$!
trap 'kill $portal 2>/dev/null; wait $portal 2>/dev/null || true' EXIT
for _ in $(seq 60); do
  curl -s -o /dev/null https://portal.obvotro.example/ && break
  kill -0 $portal 2>/dev/null || { cat "$packages.log"; exit 1; }
  sleep 1
done
dotnet test ObvoTro.AutonomicMonitoring.sln --no-build
