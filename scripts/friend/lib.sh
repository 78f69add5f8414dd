# Two headless copies of the game and the servers stand-in, driven step by step through FIFOs.
# Sourced by run.sh. Each copy reads commands from OUT/<name>.in and writes OUT/<name>.log.
ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/../.." && pwd)
HERE="$ROOT/scripts/friend"
ART=${ART:-/tmp/art-friend-scripts}
PORT=${PORT:-18797}
OUT=${OUT:-/tmp/friend-run}
ORIGIN="http://127.0.0.1:$PORT"
PLAYER="$ART/bin/Player/debug/Player.dll"
SERVER="$ART/bin/Server/debug/Server.dll"
PASSED=0; FAILED=0; STEPN=0
declare -A FD PID
# A copy that ended must fail its step, not end this script.
trap '' PIPE

build()
{
    for p in stubs/Player/Player.csproj stubs/Server/Server.csproj; do
        (cd "$ROOT" && dotnet build "$p" --artifacts-path "$ART" 2>&1 | grep -qE "Build succeeded") \
            || { echo "build of $p failed"; exit 2; }
    done
}

server()
{
    dotnet "$SERVER" --urls "$ORIGIN" > "$OUT/server.log" 2>&1 &
    SERVER_PID=$!
    for _ in $(seq 50); do curl -s -o /dev/null "$ORIGIN/v4/me" && return 0; sleep 0.2; done
    echo "server did not start"; exit 2
}

# copy NAME [PROFILE [GAME ARGS...]]: starts a copy with its own data folder and saved-match profile.
copy()
{
    local name=$1 profile=${2:-$1}
    rm -f "$OUT/$name.in"; mkfifo "$OUT/$name.in"
    # The copy must not inherit the other copies' pipe ends, or they never see their input end.
    (for f in "${FD[@]}"; do eval "exec $f>&-"; done
     exec dotnet "$PLAYER" --data "$OUT/$name-data" --mm2-friend-profile "$OUT/$profile-profile" \
        --mm2-friend-service "$ORIGIN" "${@:3}" < "$OUT/$name.in" > "$OUT/$name.log" 2>&1) &
    PID[$name]=$!
    exec {fd}> "$OUT/$name.in"
    FD[$name]=$fd
}

# stop NAME: ends the copy's input (the Application.Quit path) and waits for it.
stop()
{
    local name=$1
    [ -n "${FD[$name]}" ] && eval "exec ${FD[$name]}>&-"
    unset "FD[$name]"
    wait "${PID[$name]}" 2>/dev/null
}

# send NAME FILE [KEY=VALUE...]: runs a command file (with @KEY@ replaced) on a copy and waits
# until the copy has run all of it. A failed `until` ends the copy, which fails the step.
send()
{
    local name=$1 file=$2; shift 2
    local text; text=$(cat "$HERE/$file")
    for kv in "$@"; do text=${text//@${kv%%=*}@/${kv#*=}}; done
    STEPN=$((STEPN + 1))
    local mark="frames 1 step-$STEPN"
    kill -0 "${PID[$name]}" 2>/dev/null && printf '%s\n%s\n' "$text" "$mark" >&"${FD[$name]}" 2>/dev/null \
        || { echo "  $name is not running for $file"; return 1; }
    for _ in $(seq 1200); do
        grep -qF "> $mark" "$OUT/$name.log" && { sleep 0.1; return 0; }
        kill -0 "${PID[$name]}" 2>/dev/null || { echo "  $name ended during $file"; return 1; }
        sleep 0.1
    done
    echo "  $name: $file timed out"; return 1
}

# line NAME: the newest log line of a copy matching a pattern.
line() { grep -aE "$2" "$OUT/$1.log" | tail -1; }

# job TEXT CONDITION...: runs the condition and records pass or fail.
job()
{
    local what=$1; shift
    if "$@"; then echo "PASS $what"; PASSED=$((PASSED + 1))
    else echo "FAIL $what"; FAILED=$((FAILED + 1)); fi
}

finish()
{
    for n in "${!FD[@]}"; do stop "$n"; done
    [ -n "$SERVER_PID" ] && kill "$SERVER_PID" 2>/dev/null
    echo "$PASSED passed, $FAILED failed (logs in $OUT)"
    [ "$FAILED" -eq 0 ]
}
