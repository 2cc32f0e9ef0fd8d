#!/usr/bin/env bash
# Installs what the build and tests need on this machine: Mono runs the net48 assemblies.
set -euo pipefail
if ! command -v mono >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
bash "$(dirname "$0")/stubs/localdb.sh"
