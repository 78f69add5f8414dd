#!/usr/bin/env bash
# Room jobs between copies of the game (headless players, each with its own --data) and the servers
# stand-in on a port of its own: the online lobby, join a listed room, the host starts, a networked
# turn, teams of four, reopen a room, leaving ends the other side, a room invite link, a saved pair
# from a room. Each copy reads the command files
# beside this script through a FIFO; the script waits for each file to finish, hands values from one
# copy to another (room alias, invite link) and compares the boards. Prints PASS/FAIL per job.
# Usage: scripts/rooms/run.sh [PORT]     (default 8791; logs and data under $OUT, default /tmp/mm2-rooms)
set -u
HERE=$(cd "$(dirname "$0")" && pwd)
ROOT=$(cd "$HERE/../.." && pwd)
PORT=${1:-8791}
URL=http://127.0.0.1:$PORT
OUT=${OUT:-/tmp/mm2-rooms}
RUN=$OUT/run
rm -rf "$RUN"; mkdir -p "$RUN"

echo "building into $OUT/build"
for p in stubs/Player/Player.csproj stubs/Server/Server.csproj; do
    dotnet build "$ROOT/$p" --artifacts-path "$OUT/build" -nologo -v q > "$RUN/build.log" 2>&1 || { cat "$RUN/build.log"; exit 1; }
done
PLAYER=$OUT/build/bin/Player/debug/Player.dll
SERVER=$OUT/build/bin/Server/debug/Server.dll

dotnet "$SERVER" --urls "$URL" > "$RUN/server.log" 2>&1 &
SERVER_PID=$!
for i in $(seq 100); do curl -sf "$URL/rooms/open" > /dev/null && break; sleep 0.2; done

declare -A PID FD MARK
ALIAS= LINK= PLAYERS= NOTE=

start() {
    local n=$1 fd
    shift
    mkfifo "$RUN/$n.fifo"
    dotnet "$PLAYER" --data "$RUN/$n.data" --mm2-friend-service "$URL" "$@" < "$RUN/$n.fifo" > "$RUN/$n.log" 2>&1 &
    PID[$n]=$!
    exec {fd}> "$RUN/$n.fifo"
    FD[$n]=$fd
    MARK[$n]=0
}

cleanup() {
    for n in "${!FD[@]}"; do eval "exec ${FD[$n]}>&-"; done
    for n in "${!PID[@]}"; do
        for i in $(seq 50); do kill -0 "${PID[$n]}" 2> /dev/null || break; sleep 0.1; done
        kill "${PID[$n]}" 2> /dev/null
    done
    kill "$SERVER_PID" 2> /dev/null
    wait 2> /dev/null
}

fail() {
    echo "FAIL $JOB: $*"
    for n in "${!PID[@]}"; do echo "--- $n (last lines of $RUN/$n.log)"; tail -n 15 "$RUN/$n.log"; done
    cleanup
    exit 1
}

# Sends a command file (with @ALIAS@, @LINK@, @PLAYERS@, @NOTE@ filled in) and a marker after it.
feed() {
    local n=$1 f=$2
    sed -e "s|@ALIAS@|$ALIAS|g" -e "s|@LINK@|$LINK|g" -e "s|@PLAYERS@|$PLAYERS|g" -e "s|@NOTE@|$NOTE|g" "$HERE/$f" >&"${FD[$n]}"
    echo "frames 1" >&"${FD[$n]}"
    MARK[$n]=$(( ${MARK[$n]} + 1 ))
}

# Waits until the copy has run everything fed so far; a failed `until` ends the copy.
finish() {
    local n
    for n in "$@"; do
        for i in $(seq 900); do
            [ "$(grep -cx '> frames 1' "$RUN/$n.log")" -ge "${MARK[$n]}" ] && continue 2
            kill -0 "${PID[$n]}" 2> /dev/null || fail "copy $n stopped"
            sleep 0.1
        done
        fail "copy $n timed out"
    done
}

step() { local n=$1 f; shift; for f in "$@"; do feed "$n" "$f"; done; finish "$n"; }

# The last value a copy printed for `get Type.Member`.
val() { grep "^$2 = " "$RUN/$1.log" | tail -n 1 | cut -d' ' -f3-; }

pass() { echo "PASS $JOB"; }

# a and b share one saved-match profile: two ticket holders who are different players would be
# handed a saved match instead, and these jobs play the room's live match.
start a --mm2-friend-profile "$RUN/ab.profile"

JOB="online lobby"
step a open.txt
ALIAS=$(grep -A1 'label "Your room · 1/4"' "$RUN/a.log" | tail -n 1 | grep -o 'label "[^"]*"' | cut -d'"' -f2)
[ -n "$ALIAS" ] || fail "no room alias"
pass

start b --mm2-friend-profile "$RUN/ab.profile"

JOB="join a listed room"
NOTE="Waiting for the host to start"
step b join-list.txt
pass

JOB="host starts"
PLAYERS=2
feed a start.txt
feed b playing.txt
finish a b
pass

JOB="networked turn"
step a owners.txt
echo "get MM2Duel.NetworkLocalTurn" >&"${FD[a]}"
step a board.txt
if [ "$(val a MM2Duel.NetworkLocalTurn)" = "True" ]; then X=a; Y=b; else X=b; Y=a; fi
step $X aim-walk.txt
sleep 1
feed $X board.txt; feed $Y board.txt; finish $X $Y
for m in AimDegrees Power MovesRemaining TurnNumber; do
    [ "$(val $X MM2Duel.$m)" = "$(val $Y MM2Duel.$m)" ] || fail "$m differs: $(val $X MM2Duel.$m) / $(val $Y MM2Duel.$m)"
done
step $X fire.txt
for i in $(seq 30); do
    feed a board.txt; feed b board.txt; finish a b
    [ "$(val a MM2Duel.TurnNumber)" = 2 ] && [ "$(val b MM2Duel.TurnNumber)" = 2 ] && break
    sleep 0.5
done
for m in TurnNumber ActivePlayer ShotsFired WindLevel FriendTerrainHash Winner NetworkEndReason; do
    [ "$(val a MM2Duel.$m)" = "$(val b MM2Duel.$m)" ] || fail "$m differs: $(val a MM2Duel.$m) / $(val b MM2Duel.$m)"
done
[ "$(val a MM2Duel.TurnNumber)" = 2 ] || fail "the turn did not pass"
[ "$(val a MM2Duel.NetworkEndReason)" = '""' ] || fail "match stopped: $(val a MM2Duel.NetworkEndReason)"
echo "  $X played turn 1; both boards at turn 2, shots $(val a MM2Duel.ShotsFired), terrain hash $(val a MM2Duel.FriendTerrainHash)"
pass

JOB="leaving ends the other side"
step b leave.txt
step a ended.txt
pass

JOB="reopen a room"
step a open.txt
ALIAS=$(grep -A1 'label "Your room · 1/4"' "$RUN/a.log" | tail -n 1 | grep -o 'label "[^"]*"' | cut -d'"' -f2)
step b join-list.txt
step a back.txt
step b reopen.txt
pass

JOB="room invite link"
step a open.txt
LINK=$(val a MM2OnlineSession.InviteLink | tr -d '"')
[ -n "$LINK" ] || fail "no invite link"
echo "  link $LINK"
step b link.txt
pass

JOB="teams of four"
start c
start d
PLAYERS=3; step c link.txt
PLAYERS=4; step d link.txt
step a teams.txt
for n in b c d; do feed $n owners.txt; done
finish b c d
for n in a b c d; do
    [ "$(val $n MM2OnlineSession.Owners)" = "[0, 2, 1, 3]" ] || fail "$n has owners $(val $n MM2OnlineSession.Owners)"
done
PLAYERS=4
feed a start.txt
for n in b c d; do feed $n playing.txt; done
finish a b c d
step a leave.txt
for n in b c d; do feed $n ended.txt; done
finish b c d
pass

JOB="saved pair from a room"
# c and d are different saved-match players: the room hands them a saved match, not a live one.
feed c open.txt
finish c
ALIAS=$(grep -A1 'label "Your room · 1/4"' "$RUN/c.log" | tail -n 1 | grep -o 'label "[^"]*"' | cut -d'"' -f2)
NOTE="Waiting for the host · saved match"
step d join-list.txt
feed c saved.txt
feed d saved-guest.txt
finish c d
pass

for n in a b c d; do echo quit >&"${FD[$n]}"; done
cleanup
echo "all room jobs passed (logs in $RUN)"
