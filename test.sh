#!/usr/bin/env bash
# Builds the solution and runs every part's tests. TaldeZa's tests run V8, so they run as a linux-x64
# program through run-x64.sh, one test at a time (under qemu-user, parallel V8 tests crash).
set -uo pipefail
cd "$(dirname "$0")"
dotnet build GamesGraphicsMedia.slnx --nologo -v q || exit 1
failed=0
dotnet run --no-build --project 001_GShared/tests || failed=1
dotnet run --no-build --project 003_KernSmithGum/tests || failed=1
# Under qemu-user the V8 test process is still killed by SIGSEGV (exit 139) in some runs, at no
# particular test; such a run starts again, up to twelve times. A failing test is never retried.
for attempt in $(seq 12); do
    ./run-x64.sh 002_TaldeZa/tests -parallelMode none
    status=$?
    [ "$(uname -m)" != x86_64 ] && [ $status -eq 139 ] || break
    echo "TaldeZa's test process died with SIGSEGV under qemu (run $attempt); starting it again."
done
[ $status -eq 0 ] || failed=1
exit $failed
