#!/usr/bin/env bash
# Builds RequiredProcessor and starts it under Mono, with the kernel32 stand-in and the stand-in
# for the error-report server on 127.0.0.1:${REPORT_PORT:-8765}.
set -euo pipefail
cd "$(dirname "$0")"
. ./setup.sh
dotnet build src/RequiredProcessor -c Release
out=src/RequiredProcessor/bin/Release/net48

# Reports received by the stand-in go beside errors.log.
port=${REPORT_PORT:-8765}
reports="${XDG_DATA_HOME:-$HOME/.local/share}/AutoCpuBalancer/reports.jsonl"
mkdir -p "$(dirname "$reports")"
python3 stubs/report-server.py "$port" "$reports" &
server=$!
trap 'kill $server' EXIT
sed -i "s#<value>.*/api_log_error.php</value>#<value>http://127.0.0.1:$port/api_log_error.php</value>#" "$out/RequiredProcessor.exe.config"

if [ -n "${DISPLAY:-}" ]; then mono "$out/RequiredProcessor.exe"; else xvfb-run -a mono "$out/RequiredProcessor.exe"; fi
