#!/usr/bin/env bash
# Builds every project in Miravik.sln and runs all tests under Mono (see README.md).
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build Miravik.sln -nologo -v:q
# The update tests talk HTTPS to the server stand-in: a certificate that Mono trusts.
bash stubs/Servers/make-cert.sh >/dev/null
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: *//')"
runner="$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
log="$(mktemp)"
status=0
xvfb-run -a mono "$runner" tests/Miravik.Tests/bin/Debug/Miravik.Tests.dll -noshadow 2>&1 | tee "$log" || status=$?
# One closing line that any reader of the run understands.
summary="$(grep -E 'Total: [0-9]+' "$log" | tail -1)"
total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
failed=$(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary")
errors=$(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary")
skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
echo "tests: $((total - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
rm -f "$log"
exit $status
