#!/usr/bin/env bash
# Saved matches between two copies of the game on this machine: make an invite and copy its link,
# cancel an invite, paste a link, accept, the invite states, an invite link at launch, Your Matches
# and Resume, turns with the recap and Skip, quit a match (from the match, from a row), a saved pair
# from a room, move to another device, the moved-away device starts fresh, turn alerts, the your-turn
# banner, and a rematch. Starts the servers stand-in on PORT and headless
# copies, each with its own --data and --mm2-friend-profile, drives them with the command files beside this
# script and prints pass/fail.
# Usage: scripts/friend/run.sh   (env: PORT default 18797, OUT logs default /tmp/friend-run, ART build
# folder default /tmp/art-friend-scripts). Copies run at the player's default 1280x720, which the few
# clicks by position assume (the header's Back arrow, the paste field, an empty spot of sky).
source "$(dirname "$0")/lib.sh"
rm -rf "$OUT"; mkdir -p "$OUT"
build; server
trap 'finish; exit $?' EXIT

link_ids() { grep -ao "$ORIGIN/f/[A-Za-z0-9_-]*" "$OUT/host.log" | awk '!seen[$0]++'; }
# Text the copy drew or printed (its echoed commands left out), after line $3 of its log if given.
seen() { tail -n +"$((${3:-0} + 1))" "$OUT/$1.log" | grep -av "^> " 2>/dev/null | grep -qF "$2"; }
at() { wc -l < "$OUT/$1.log"; }
state() { line "$1" "^MM2FriendPlay.State = " | sed 's/.* = //'; }
match_id() { line "$1" "^MM2FriendPlay.MatchId = " | sed 's/.* = //; s/"//g'; }
# Both copies adopted the same terrain hash at every version both reached.
same_boards()
{
    local v h n=0
    while read -r v h; do
        grep -aq "adopt $v .*$h\$" "$OUT/guest.log" || { echo "  $v differs"; return 1; }
        n=$((n + 1))
    done < <(grep -aoE "adopt v[0-9]+ [A-Za-z]+ hash=-?[0-9]+" "$OUT/host.log" | awk '{print $2, $4}' | sort -u)
    [ "$n" -ge "$1" ]
}

copy host
send host host-invite.txt || exit 1
LINK1=$(link_ids | head -1); LINK2=$(link_ids | tail -1); ID2=${LINK2##*/}
job "make an invite and copy its link" eval 'seen host "Link copied. Paste it to your friend." && [ "$LINK1" != "$LINK2" ]'
job "cancel an invite" seen host "No open invites"

copy guest
send guest guest-launch.txt APPLINK="moonmail://friend/$ID2"
job "an invite link at launch opens the invitation" seen guest "invited you"
send guest guest-paste.txt LINK1="$LINK1" LINK2="$LINK2"
job "paste a link (and a wrong text) on the other copy" eval 'seen guest "That doesn'"'"'t look like" && seen guest "invited you"'
job "accept" eval '[ -n "$(state guest)" ] && seen guest "SAVED MATCH WITH"'
send host host-own.txt LINK2="$LINK2"
copy lost lost --mm2-friend-service http://127.0.0.1:9
send lost lost-link.txt APPLINK="moonmail://friend/$ID2"; stop lost
send guest guest-reopen.txt LINK2="$LINK2"
job "invite states" eval 'seen guest "No longer available" && seen host "This is your invite" && seen lost "couldn'"'"'t be opened" && seen guest "You'"'"'re in this match"'

send host host-matches.txt
job "Your Matches lists the match and Resume opens it" eval '[ "$(match_id host)" = "$(match_id guest)" ] && seen host "Resume"'
MATCH=$(match_id host)

# Turns on both sides, the recap twice, then Skip.
mover() { [ "$(state guest)" = "Ready" ] && echo guest || echo host; }
other() { [ "$1" = host ] && echo guest || echo host; }
ok=1
for how in recap recap skip; do
    a=$(mover); b=$(other "$a")
    send "$a" turn.txt && send "$b" "$how.txt" && send "$a" state.txt && send "$b" state.txt || { ok=0; break; }
done
job "turns on both sides with the recap and Skip, same boards" \
    eval '[ $ok = 1 ] && same_boards 4 && grep -aq "RecapsSkipped = 1" "$OUT/$b.log"'

# The waiting side turns alerts on and waits in the lobby; the other side's turn
# brings the banner.
a=$(mover); b=$(other "$a")
send "$b" alerts.txt
job "the alert opt-in row" seen "$b" "Turn alerts are on for this device."
send "$a" turn.txt && send "$b" banner.txt
job "the your-turn banner from a live update" eval 'seen "$b" "It'"'"'s your turn in a saved match" && [ "$(state "$b")" = Ready ]'

# Quitting from the match, then a rematch.
send "$b" quit-match.txt && send "$a" won.txt
job "quit a match from the match" eval 'seen "$b" "wins the route" && seen "$a" "wins the route"'
send "$a" rematch-ask.txt && send "$b" rematch-open.txt CLICK='click "Rematch"' && send "$a" rematch-open.txt CLICK=
job "a rematch opens the next match on both sides" \
    eval 'NEXT=$(match_id host); [ -n "$NEXT" ] && [ "$NEXT" != "$MATCH" ] && [ "$NEXT" = "$(match_id guest)" ]'

# Quitting from a row: the host quits the rematch on Your Matches.
g=$(at guest)
send host row-quit.txt && send guest won.txt
job "quit a match from a row" eval 'seen host "You quit the match with" && seen guest "wins the route" $g'

# The host moves to a new device; the old one starts fresh.
send host transfer-code.txt
CODE=$(grep -aoE "Code [A-Z0-9]{4}-[A-Z0-9]{4}" "$OUT/host.log" | tail -1 | cut -c6-)
copy host2
send host2 transfer-claim.txt CODE="$CODE"
job "move to another device" eval '[ -n "$CODE" ] && seen host2 "FINISHED · 2"'
send host revoked.txt
job "the moved-away device starts fresh" eval 'seen host "Start fresh" && seen host "No saved matches yet"'

# The moved host and the guest meet in a room; Start hands them a saved match.
send host2 room-host.txt
ALIAS=$(grep -aA1 'label "Your room · 1/4"' "$OUT/host2.log" | tail -1 | grep -o 'label "[^"]*"' | cut -d'"' -f2)
send guest room-join.txt ALIAS="$ALIAS" && send host2 room-start.txt && send guest room-saved.txt
job "a saved pair from a room" \
    eval 'ROOM=$(match_id host2); [ -n "$ROOM" ] && [ "$ROOM" != "$NEXT" ] && [ "$ROOM" = "$(match_id guest)" ]'
