#!/usr/bin/env bash
# Runs the tests under Mono, with the kernel32 stand-in and a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
. ./setup.sh
# errors.log goes to a folder of this run's own.
export XDG_DATA_HOME="$(mktemp -d)"
xvfb-run -a dotnet test tests/RequiredProcessor.Tests
