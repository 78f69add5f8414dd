#!/usr/bin/env bash
# Plays the saved-match proof (--mm2-friend-proof, src/MM2FriendProof.cs) between headless copies of
# the game and the servers stand-in, then prints the result files and whether they pass.
#
#   scripts/proof/run.sh [saved|start|resume|online|stop] [WORKDIR]
#
#   saved   start, then resume (the default)
#   start   host and guest from a fresh start; the guest kills itself at its 2nd turn with the turn
#           journaled. The host (and a server this script started) keep running for `resume`.
#   resume  relaunches every role whose copy is gone in phase resume, and waits until all finish.
#   online  the Online-room scenario: phases start, resume, many, final (host, then guest), trio.
#   stop    ends the copies and the server this script started.
#
# WORKDIR (default /tmp/moonmail-proof) holds ROLE/{data,profile,out}, the rendezvous folder, logs and
# pids. Env: PROOF_PORT (8795; a server already answering there is used), PROOF_ARTIFACTS (build
# folder), PROOF_TIMEOUT (seconds per phase, 700), PROOF_ARGS (more proof options for every copy,
# e.g. "--mm2-friend-stale-tap --mm2-friend-notify off").
set -u
ROOT=$(cd "$(dirname "$0")/../.." && pwd)
PHASE=${1:-saved}
WORK=$(realpath -m "${2:-/tmp/moonmail-proof}")
PORT=${PROOF_PORT:-8795}
ORIGIN="http://127.0.0.1:$PORT"
ART=${PROOF_ARTIFACTS:-$WORK/../moonmail-proof-build}
TIMEOUT=${PROOF_TIMEOUT:-700}
PLAYER="$ART/bin/Player/debug/Player.dll"
SERVER="$ART/bin/Server/debug/Server.dll"
FAILED=0

build()
{
    for p in stubs/Player/Player.csproj stubs/Server/Server.csproj; do
        (cd "$ROOT" && dotnet build "$p" --artifacts-path "$ART" 2>&1 | grep -qE "Build succeeded") \
            || { echo "build of $p failed"; exit 2; }
    done
}

alive() { [ -f "$WORK/$1.pid" ] && kill -0 "$(cat "$WORK/$1.pid")" 2>/dev/null; }

server()
{
    if curl -s -o /dev/null "$ORIGIN/v4/me"; then echo "using the server at $ORIGIN"; return; fi
    dotnet "$SERVER" --urls "$ORIGIN" > "$WORK/server.log" 2>&1 &
    echo $! > "$WORK/server.pid"
    disown
    for _ in $(seq 100); do curl -s -o /dev/null "$ORIGIN/v4/me" && { echo "server started at $ORIGIN"; return; }; sleep 0.2; done
    echo "server did not start (see $WORK/server.log)"; exit 2
}

stop()
{
    for n in host guest guest2 server; do
        alive "$n" && kill "$(cat "$WORK/$n.pid")"
        rm -f "$WORK/$n.pid"
    done
}

# play ROLE PHASE [SCENARIO]: starts one copy with its own data folder and saved-match profile.
play()
{
    local role=$1 phase=$2 scenario=${3:-1}
    mkdir -p "$WORK/$role"
    dotnet "$PLAYER" --data "$WORK/$role/data" --script "$ROOT/scripts/proof/hold.txt" -- \
        --mm2-friend-proof "$scenario" --mm2-friend-role "$role" --mm2-friend-phase "$phase" \
        --mm2-friend-rendezvous "$WORK/rendezvous" --mm2-friend-out "$WORK/$role/out" \
        --mm2-friend-profile "$WORK/$role/profile" --mm2-friend-service "$ORIGIN" --mm2-friend-exit ${PROOF_ARGS:-} \
        > "$WORK/$role/$scenario-$phase.log" 2>&1 &
    echo $! > "$WORK/$role.pid"
    disown
    echo "$role: phase $phase (scenario $scenario), log $WORK/$role/$scenario-$phase.log"
}

complete() { grep -qs '"complete": true' "$1"; }

# await FILE...: until every result file is complete, or its copy is gone, or the time is up.
await()
{
    local until=$((SECONDS + TIMEOUT)) f role pending
    while [ $SECONDS -lt $until ]; do
        pending=0
        for f in "$@"; do
            role=$(basename "$f" .json); role=${role#RESULT-FRIEND-}; role=${role%%-*}
            complete "$f" || ! alive "$role" || pending=1
        done
        [ $pending = 0 ] && return
        sleep 1
    done
    echo "timed out after $TIMEOUT s"
}

# show FILE...: one line per result file, then the failing checks and the error, if any.
show()
{
    local f
    for f in "$@"; do
        if [ ! -f "$f" ]; then echo "MISSING $f"; FAILED=1; continue; fi
        if grep -q '"passed": true' "$f"; then echo "PASS    $f"
        elif complete "$f"; then echo "FAIL    $f"; FAILED=1
        else echo "PARTIAL $f (not complete)"; FAILED=1
        fi
        awk '/"name":/ { n = $0; sub(/^ *"name": /, "", n) } /"pass": false/ { print "        failed check " n }
             /^    "error": "[^"]/ { print "        " $0 }' "$f"
    done
}

R() { echo "$WORK/$1/out/RESULT-FRIEND-$2.json"; }

start()
{
    stop
    rm -rf "$WORK"; mkdir -p "$WORK"
    build; server
    play host start; play guest start
    await "$(R guest guest)"
    show "$(R guest guest)"
}

resume()
{
    build; server
    local files=() role
    for role in host guest; do
        if alive "$role"; then
            # Still in its start phase: that phase ends with the match and the rematch.
            files+=("$(R $role $role)")
        else
            play "$role" resume; files+=("$(R $role $role-resume)")
        fi
    done
    await "${files[@]}"
    show "${files[@]}"
    stop
}

# online PHASE ROLE...: the Online-room scenario, one phase with the given roles at once.
online()
{
    local phase=$1 role files=(); shift
    for role in "$@"; do play "$role" "$phase" online; files+=("$(R $role $role-online-$phase)"); done
    await "${files[@]}"
    show "${files[@]}"
}

mkdir -p "$WORK"
case "$PHASE" in
    start) start; echo "the host is still waiting for the guest: run $0 resume $WORK" ;;
    resume) resume ;;
    saved) start; resume ;;
    online)
        stop
        rm -rf "$WORK"; mkdir -p "$WORK"
        build; server
        online start host guest
        online resume host guest
        online many host guest
        online final host
        online final guest
        online trio host guest guest2
        stop ;;
    stop) stop ;;
    *) echo "usage: $0 [saved|start|resume|online|stop] [WORKDIR]"; exit 2 ;;
esac
echo "results: $WORK/<role>/out (RESULT-FRIEND-*.json and screenshots); logs: $WORK/<role>/*.log"
exit $FAILED
