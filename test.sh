#!/usr/bin/env bash
# Runs the tests under Mono, with the kernel32 stand-in and a virtual display.
set -euo pipefail
cd "$(dirname "$0")"
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libgdiplus xvfb xauth
fi
gcc -shared -fPIC -o stubs/kernel32/libkernel32.so stubs/kernel32/kernel32.c
export LD_LIBRARY_PATH="$PWD/stubs/kernel32${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# errors.log goes to a folder of this run's own.
export XDG_DATA_HOME="$(mktemp -d)"
xvfb-run -a dotnet test tests/RequiredProcessor.Tests
