#!/usr/bin/env bash
# Builds every part and runs the tests under Mono; ends with the line "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
dotnet build WelroNia.slnx -nologo -v q || exit 1
make -s -C stubs/ptymodem || exit 1
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=$(mktemp)
MONO_IOMAP=all LD_PRELOAD="$PWD/stubs/ptymodem/libptymodem.so" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow -parallel none | tee "$out"
status=${PIPESTATUS[0]}
total=$(sed -n 's/.*Total: \([0-9]*\),.*/\1/p' "$out" | tail -1)
failed=$(sed -n 's/.*Errors: \([0-9]*\), Failed: \([0-9]*\),.*/\1 \2/p' "$out" | tail -1)
rm -f "$out"
[ -n "$total" ] || { echo "0 passed, 1 failed"; exit 1; }
set -- $failed
echo "$((total - $1 - $2)) passed, $(($1 + $2)) failed"
exit $status
