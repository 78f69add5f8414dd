#!/usr/bin/env bash
# Runs every offline job through the headless player, each on a fresh data folder, and reports.
# Usage: scripts/offline/run-all.sh [job ...]   (default: every *.txt here; logs in $OUT)
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)
HERE="$ROOT/scripts/offline"
ART=${ART:-/tmp/art-offline}
OUT=${OUT:-/tmp/offline-run}
PLAYER="$ART/bin/Player/debug/Player.dll"
(cd "$ROOT" && dotnet build stubs/Player/Player.csproj --artifacts-path "$ART" 2>&1 | grep -qE "Build succeeded") \
    || { echo "build of the player failed"; exit 2; }
mkdir -p "$OUT"
jobs=("$@"); [ ${#jobs[@]} -eq 0 ] && jobs=($(cd "$HERE" && ls *.txt | sed 's/\.txt$//'))
passed=0; failed=0
for job in "${jobs[@]}"; do
    rm -rf "$OUT/$job-data"
    start=$SECONDS
    if timeout 300 dotnet "$PLAYER" --data "$OUT/$job-data" --script "$HERE/$job.txt" > "$OUT/$job.log" 2>&1; then
        echo "PASS $job ($((SECONDS - start)) s)"; passed=$((passed + 1))
    else
        echo "FAIL $job ($((SECONDS - start)) s): $(grep -a 'until:' "$OUT/$job.log" | tail -1) (log $OUT/$job.log)"; failed=$((failed + 1))
    fi
done
echo "$passed passed, $failed failed"
[ $failed -eq 0 ]
