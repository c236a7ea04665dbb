#!/usr/bin/env bash
# Builds the solution and runs every part's tests. TaldeZa's tests run V8, so they run as a linux-x64
# program through run-x64.sh, one test at a time (under qemu-user, parallel V8 tests crash).
set -uo pipefail
cd "$(dirname "$0")"
dotnet build GamesGraphicsMedia.slnx --nologo -v q || exit 1
failed=0
dotnet run --no-build --project 001_GShared/tests || failed=1
dotnet run --no-build --project 003_KernSmithGum/tests || failed=1
./run-x64.sh 002_TaldeZa/tests -parallelMode none || failed=1
exit $failed
