#!/usr/bin/env bash
# Builds the native stand-ins and the solution and runs every test project in it, then the
# Rimage bridge's tests under Mono. The last line is "N passed, N failed"; the exit code is
# non-zero when a test failed or a test run could not run.
set -uo pipefail
cd "$(dirname "$0")/.."

passed=0
failed=0
broken=0
results=$(mktemp -d)
trap 'rm -rf "$results"' EXIT

# Native stand-ins, each built by its own script, before the projects that copy them.
for s in stubs/*/build.sh; do bash "$s" || broken=1; done
dotnet build DcmBurner.slnx </dev/null || broken=1

# --- .NET tests: every test project of DcmBurner.slnx ---
dotnet test DcmBurner.slnx --logger trx --results-directory "$results" </dev/null 2>&1 | tee "$results/console.txt"
rc=${PIPESTATUS[0]}
shopt -s nullglob
trx=("$results"/*.trx)
[ ${#trx[@]} -eq 0 ] && broken=1
for f in "${trx[@]}"; do
    counters=$(grep -o '<Counters [^>]*>' "$f" | head -n 1)
    n() { local v; v=$(sed -n "s/.* $1=\"\([0-9]*\)\".*/\1/p" <<<"$counters"); echo "${v:-0}"; }
    p=$(n passed); x=$(( $(n failed) + $(n error) + $(n timeout) + $(n aborted) ))
    name=$(grep -o 'storage="[^"]*"' "$f" | head -n 1 | sed 's/storage="//;s/"//;s#.*/##')
    echo "${name:-$(basename "$f")}: ${p:-0} passed, $x failed"
    passed=$((passed + ${p:-0}))
    failed=$((failed + x))
done
# A non-zero exit without a failed test means a build or a test host failed.
[ "$rc" -ne 0 ] && [ "$failed" -eq 0 ] && broken=1
# Every test assembly that ran must have left its results.
[ "$(grep -c '^Test run for ' "$results/console.txt")" -eq ${#trx[@]} ] || broken=1

# --- Rimage bridge tests under Mono ---
MONO_PASSED=0
MONO_FAILED=0
MONO_BROKEN=0
mono_tests=tests/MeltaFen.RimageBridge.Tests
if dotnet build "$mono_tests" </dev/null >"$results/mono-build.txt" 2>&1; then
    runner=$(dotnet msbuild "$mono_tests" -getProperty:PkgXunit_runner_console </dev/null)/tools/net48/xunit.console.exe
    mono "$runner" "$mono_tests/bin/Debug/net48/MeltaFen.RimageBridge.Tests.dll" -parallel none -noshadow \
        -xml "$results/mono.xml" </dev/null
    counters=$(grep -o '<assembly [^>]*>' "$results/mono.xml" 2>/dev/null | head -n 1)
    n() { local v; v=$(sed -n "s/.* $1=\"\([0-9]*\)\".*/\1/p" <<<"$counters"); echo "${v:-0}"; }
    MONO_PASSED=$(n passed)
    MONO_FAILED=$(( $(n failed) + $(n errors) ))
    [ -n "$counters" ] || MONO_BROKEN=1
    echo "MeltaFen.RimageBridge.Tests (Mono): $MONO_PASSED passed, $MONO_FAILED failed"
else
    cat "$results/mono-build.txt"
    MONO_BROKEN=1
fi
# --- end of the Rimage bridge section ---
passed=$((passed + MONO_PASSED))
failed=$((failed + MONO_FAILED))
[ "$MONO_BROKEN" -eq 0 ] || broken=1

[ "$broken" -eq 0 ] || echo "A test run failed to run."
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ] && [ "$broken" -eq 0 ]
