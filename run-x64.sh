#!/usr/bin/env bash
# Publishes a project as a self-contained linux-x64 program and runs it with the given arguments:
# directly on x86-64, under Debian's qemu-user on any other CPU. NuGet serves ClearScript's native
# V8 library for linux-x64 only, so whatever runs V8 runs this way.
set -euo pipefail
project=${1:?usage: run-x64.sh PROJECT_DIR [ARGS...]}; shift
name=$(basename "$(ls "$project"/*.csproj)" .csproj)
out="$project/bin/publish-linux-x64"
# ReadyToRun precompiles the IL, which spares qemu most of the JIT work.
dotnet publish "$project" -c Release -r linux-x64 --self-contained -p:PublishReadyToRun=true -o "$out" --nologo -v q
if [ "$(uname -m)" = x86_64 ]; then
    exec "$out/$name" "$@"
fi
# Under qemu-user .NET rewrites no code it runs (W^X double mapping, tiered re-JIT) and keeps the
# ReadyToRun code as it is: TaldeZa's tests ran about a fifth faster so.
DOTNET_EnableWriteXorExecute=0 DOTNET_TieredCompilation=0 exec qemu-x86_64-static -L / "$out/$name" "$@"
