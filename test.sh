#!/usr/bin/env bash
# Builds and tests the whole solution on a new machine (as root): installs what the build needs,
# builds FFmpeg 7.1 and the native stand-ins (scripts/setup.sh), then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
bash scripts/setup.sh
dotnet build brivezo.sln -c Release -nologo -v q
rm -rf build/test-results
dotnet test brivezo.sln -c Release --no-build -nologo --logger "trx;LogFileName=results.trx" --results-directory build/test-results "$@"
