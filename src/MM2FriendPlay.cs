/*
 * Runs one saved two-player match inside a running duel. Begin loads the match from the service,
 * and Update then starts the duel on a later frame. On each new server version the opponent's last
 * turn is replayed as a recap, or the final snapshot is adopted directly. When the local player
 * fires, LocalCommand journals an entry under a fresh commandId and submits it. OnTurnResult
 * reconciles the answer: it parks the answer in pendingResult while the local walk still animates,
 * schedules doubling retries on network or server errors, and reloads on rejections. OnGUI draws
 * the status plate and records its screen rects so InputAllowed can keep aiming off them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Your Matches seen from inside MM2: load the saved match, take one
    /// settled strike at a time, keep a recovery copy, and reconcile everything here.</summary>
    [DefaultExecutionOrder(-150)]
    public sealed class MM2FriendPlay : MonoBehaviour
    {
        /// <summary>
        /// Only Begin leaves Idle and only End returns to it. Sending lasts from journaling a
        /// command until a final, non-retryable server answer. Failed is set only by Fail.
        /// </summary>
        public enum Phase { Idle, Loading, Recap, Ready, Sending, Waiting, Over, Failed }
        public const int MaxMoves = 512;

        private MM2Duel duel;
        private MM2Menu menu;
        private MM2FriendService svc;
        /// <summary>
        /// Set by the load callback; Update then calls StartDuelNow on the main loop once the match
        /// is present.
        /// </summary>
        private bool startPending;
        /// <summary>
        /// True once the local walk has finished animating; until then a server answer is held in
        /// pendingResult instead of being presented.
        /// </summary>
        private bool localSettled;
        /// <summary>
        /// Lets only one GetMatch run at a time; its callback clears this flag before any other
        /// check.
        /// </summary>
        private bool reloading;
        /// <summary>
        /// float.MaxValue means the notice stays until ClearNotice or the next SetNotice replaces
        /// it.
        /// </summary>
        private float noticeUntil;
        /// <summary>
        /// Zero means no resend is scheduled; Update resends PendingEntry once unscaled time
        /// reaches this value.
        /// </summary>
        private float retryAt;
        private float nextPoll;
        private float nextRematchPoll;

        /// <summary>
        /// Static hooks used by Submit. ProofHoldSends journals but never sends. ProofAfterSubmit
        /// runs after each send is started. ProofLoseResponse discards exactly one answer and
        /// stores its code in ProofLostCode. ProofAnsweredAtMs stamps the arrival of every answer.
        /// </summary>
        public static bool ProofHoldSends;
        public static Action ProofAfterSubmit;
        public static bool ProofLoseResponse;
        public static int ProofLostCode;
        public static long ProofAnsweredAtMs;

        public Phase State { get; private set; } = Phase.Idle;
        public string MatchId { get; private set; } = "";
        public string Notice { get; private set; } = "";
        public string Error { get; private set; } = "";
        public MM2FriendMatch Match { get; private set; }
        /// <summary>
        /// -1 while no match is loaded, so it never equals a real seat.
        /// </summary>
        public int LocalSide => Match == null ? -1 : Match.You;
        /// <summary>First-walk unit for the local seat.</summary>
        public int FirstUnit => Match == null ? 0 : Match.First;
        public bool LocalTurnOpen { get; private set; }
        public int TurnUnit { get; private set; }
        /// <summary>The turn number when the local walk BEGAN, for an honest recovery key.</summary>
        public int TurnNumberAtStart { get; private set; }
        public bool RematchRequested { get; private set; }
        public bool ResignConfirm { get; private set; }
        /// <summary>
        /// Counters bumped by Present (recaps shown), SkipRecap (recaps skipped), ApplyFinal (every
        /// adopted snapshot) and OnTurnResult (every retryable send failure).
        /// </summary>
        public int RecapsShown { get; private set; }
        public int RecapsSkipped { get; private set; }
        public int Adoptions { get; private set; }
        public int SendFailures { get; private set; }
        public bool LastTurnDuplicate { get; private set; }
        public string LastTurnError { get; private set; } = "";
        public string LastTurnReason { get; private set; } = "";
        public Dictionary<string, object> LastOutcome { get; private set; }
        /// <summary>
        /// Set when a command is journaled and kept across retryable failures, so each resend
        /// reuses the same commandId; cleared by any final answer.
        /// </summary>
        public Dictionary<string, object> PendingEntry { get; private set; }
        public Dictionary<string, object> LastSentEntry { get; private set; }
        /// <summary>
        /// The version last adopted. Present never recaps that version again; -1 lets the first
        /// qualifying version recap.
        /// </summary>
        private int recappedVersion = -1;
        /// <summary>
        /// Seconds until the next resend. It doubles after each retryable failure and is capped at
        /// 30, giving 2, 4, 8, 16, 30, 30; LocalCommand resets it to 2.
        /// </summary>
        private float retryBackoff = 2f;

        private bool presentedLocally;           // the turn was already shown locally
        private MM2FriendMatch pendingResult;    // server answer arrived before the local walk settled
        private MM2FriendMatch recapTarget;

        /// <summary>
        /// Board-related work in Update, Reload and OnGUI runs only while the duel's FriendPlay
        /// points back at this component.
        /// </summary>
        public bool Attached => duel != null && duel.FriendPlay == this;
        /// <summary>True only when local input may aim and fire.</summary>
        public bool InputAllowed => State == Phase.Ready && Match != null && !Match.Over
            && Match.YourTurn && duel != null && duel.SideOf(duel.ActivePlayer) == LocalSide
            && !ResignConfirm && (duel.PointerAimHeld || !PointerOverPlate());

        /// <summary>
        /// Reuses the component already on the menu's object and adds one only the first time, so
        /// callers share one instance per menu.
        /// </summary>
        public static MM2FriendPlay For(MM2Menu menu)
        {
            var existing = menu.GetComponent<MM2FriendPlay>();
            return existing != null ? existing : menu.gameObject.AddComponent<MM2FriendPlay>();
        }

        // ---------------------------------------------------------------- lifecycle

        public void Begin(MM2Duel targetDuel, MM2Menu owner, string matchId)
        {
            // Every piece of per-match state is reset before the request, so nothing from a
            // previous match leaks into the new one.
            duel = targetDuel;
            menu = owner;
            svc = MM2FriendService.Ensure();
            MatchId = matchId ?? "";
            Match = null;
            State = Phase.Loading;
            Notice = Error = "";
            LocalTurnOpen = false;
            RematchRequested = false;
            ResignConfirm = false;
            pendingResult = recapTarget = null;
            PendingEntry = null;
            recappedVersion = -1;
            startPending = false;
            localSettled = false;
            reloading = false;
            svc.Note("open match " + MatchId);
            svc.GetMatch(MatchId, (m, r) =>
            {
                // The answer is dropped if End, Fail or another Begin has changed the state or
                // match id in the meantime.
                if (State != Phase.Loading || MatchId != matchId) return;
                if (m == null) { Fail(MM2FriendService.Explain(r, "Couldn't open that match.")); return; }
                var problem = m.Problem();
                if (problem != null) { Fail(problem); return; }
                Match = m;
                // Only stores the match here; the duel itself is started from Update via
                // StartDuelNow.
                startPending = true;
            });
        }

        public void End()
        {
            // Restores the rematch wording and clears the push target that StartDuelNow set. The
            // duel is detached only if it still points here, so another instance's board is left
            // alone.
            MM2MatchResult.OnlineRematchNote = "Any player can start a rematch.";
            MM2FriendPush.SetVisibleMatch(null);
            if (duel != null && duel.FriendPlay == this) duel.FriendDetach();
            State = Phase.Idle; Match = null; MatchId = ""; startPending = false;
            ResignConfirm = false; LocalTurnOpen = false;
            pendingResult = recapTarget = null; PendingEntry = null;
        }

        private void Fail(string message)
        {
            // Clearing startPending stops Update from trying to start a duel for a match that
            // failed to load.
            Error = message; State = Phase.Failed; startPending = false;
            if (svc != null) svc.Note("match failed: " + message);
            if (menu != null) menu.FriendMatchFailed(message);
        }

        private void StartDuelNow()
        {
            // Cleared first so Update never calls this twice, even when starting fails.
            startPending = false;
            string error;
            if (!duel.StartFriendMatch(this, out error)) { Fail(error); return; }
            MM2MatchResult.OnlineRematchNote = "Rematch starts when you both choose it.";
            MM2FriendPush.SetVisibleMatch(MatchId);
            menu.FriendMatchStarted(this);
            // A journal entry means a command was fired but never finally answered, for example
            // across a restart.
            var journaled = svc.JournalEntry(MatchId);
            if (journaled != null)
            {
                // Our fire is already in the Journal: replay only that pending command so
                // recovery never risks a second, unsettled strike under the one commandId.
                svc.Note("resume journaled turn base=" + MM2FriendJson.Int(journaled, "baseVersion", 0)
                         + " server=" + Match.Version);
                // The board takes the server's current state, and localSettled is set because no
                // walk will animate. The answer therefore goes straight to Present, and
                // presentedLocally false keeps it from being tagged "local".
                if (!duel.ApplyFriendSnapshot(Match.State, out error)) { Fail(error); return; }
                TurnUnit = Match.Unit; TurnNumberAtStart = Match.Turn;
                State = Phase.Sending; localSettled = true; presentedLocally = false;
                LocalTurnOpen = false; PendingEntry = journaled;
                SetNotice("Delivering your last shot…", 6f);
                Submit(journaled);
                return;
            }
            // With nothing journaled, the loaded match goes through the normal recap-or-adopt
            // path.
            Present(Match);
        }

        private void Present(MM2FriendMatch m, string presented = null)
        {
            Match = m;
            var last = m.Last;
            string error;
            // A recap needs all of these: the last turn belongs to the opponent, it has a
            // before-state and a command, this seat has not seen this version, and it was not
            // already recapped. Example: SeenYou 6 and Version 7 recaps, while SeenYou 7 adopts
            // directly. If either duel call fails, the code falls through to ApplyFinal.
            if (last != null && last.Seat != m.You && last.Before != null && last.Command != null
                && m.SeenYou < m.Version && recappedVersion != m.Version
                && duel.ApplyFriendSnapshot(last.Before, out error)
                && duel.BeginFriendRecap(last.Command, last.Fired, out error))
            {
                // Holds the final match; RecapSettled or SkipRecap adopts it when the replay ends.
                recapTarget = m;
                State = Phase.Recap;
                LocalTurnOpen = false;
                RecapsShown++;
                svc.Note("recap v" + m.Version + " turn " + last.Turn + (last.Fired ? "" : " (walk ended)"));
                return;
            }
            ApplyFinal(m, presented);
        }

        private void ApplyFinal(MM2FriendMatch m, string presented = null)
        {
            recapTarget = null;
            string error;
            // The presented tag ("local", "recap", "skip" or null), Over and Winner go to the duel
            // with the snapshot; if the duel rejects the snapshot, the match fails.
            if (!duel.ApplyFriendSnapshot(m.State, out error, presented, m.Over, m.Winner))
            {
                Fail(error); return;
            }
            Match = m;
            recappedVersion = m.Version;
            Adoptions++;
            TurnUnit = m.Unit;
            TurnNumberAtStart = m.Turn;
            // Example: an unfinished match where YourTurn is true becomes Ready and opens
            // LocalTurnOpen; if YourTurn is false it becomes Waiting.
            State = m.Over ? Phase.Over : m.YourTurn ? Phase.Ready : Phase.Waiting;
            LocalTurnOpen = State == Phase.Ready;
            // The rematch flag is taken from the server only when the match is over; otherwise the
            // local value stays.
            if (State == Phase.Over) RematchRequested = m.RematchYou;
            // Reports the adopted version as seen to the service.
            svc.Seen(m.Id, m.Version);
            svc.Note("adopt v" + m.Version + " " + State + " hash=" + duel.FriendTerrainHash);
        }

        /// <summary>Recap walk ended naturally (bomb fell / reset / parked).</summary>
        public void RecapSettled()
        {
            // Does nothing when no recap is pending, so a settle that arrives after SkipRecap or a
            // reload changes nothing.
            if (recapTarget != null) ApplyFinal(recapTarget, "recap");
        }

        public void SkipRecap()
        {
            if (State != Phase.Recap || recapTarget == null) return;
            RecapsSkipped++;
            // The duel's replay is stopped before the final state is applied over it.
            duel.SkipFriendRecap();
            ApplyFinal(recapTarget, "skip");
        }

        // ---------------------------------------------------------------- my turn

        /// <summary>Called once the local walk has produced its final snapshot.</summary>
        public void LocalCommand(MM2FriendCommand c, int turn, int unit, bool walkEnded)
        {
            // Accepted only in Ready. Input closes at once, so a second fire in the same turn
            // cannot build a second entry.
            if (State != Phase.Ready || Match == null) return;
            LocalTurnOpen = false;
            // baseVersion, turn and unit come from the server's match. The local turn and unit
            // passed in are used only to log a mismatch.
            var entry = new Dictionary<string, object>
            {
                { "commandId", Guid.NewGuid().ToString("N") },
                { "baseVersion", Match.Version },
                // Server truth, not a local count.
                { "turn", Match.Turn },
                { "unit", Match.Unit },
                { "command", c.ToJson() },
                { "at", MM2FriendTime.NowMs },
                { "walkEnded", walkEnded },
            };
            if (turn != Match.Turn || unit != Match.Unit)
                svc.Note("local turn " + turn + "/" + unit + " differs from server "
                         + Match.Turn + "/" + Match.Unit + "; server values sent");
            // The entry is journaled before sending, so StartDuelNow can resume this exact command
            // after a restart.
            svc.Journal(MatchId, entry);
            PendingEntry = entry;
            // localSettled false parks any early answer until LocalSettled. presentedLocally true
            // tags the resulting board "local", because the player already watched this walk.
            State = Phase.Sending; localSettled = false; presentedLocally = true; pendingResult = null;
            retryBackoff = 2f;
            Submit(entry);
        }

        public void LocalSettled()
        {
            localSettled = true;
            if (pendingResult != null)
            {
                var m = pendingResult; pendingResult = null;
                // An answer that arrived while the walk animated is presented now, with the same
                // local tag.
                Present(m, presentedLocally ? "local" : null);
            }
        }

        private void Submit(Dictionary<string, object> entry)
        {
            // While held, PendingEntry stays set but retryAt is not touched, so Update never
            // resends it either.
            if (ProofHoldSends) { svc.Note("proof: turn journaled, send held"); return; }
            // The match id is captured so an answer for a match that is no longer open is ignored
            // after the hooks run.
            var id = MatchId;
            LastSentEntry = entry;
            svc.SubmitTurn(id, entry, t =>
            {
                ProofAnsweredAtMs = MM2FriendTime.NowMs;
                if (ProofLoseResponse)
                {
                    ProofLoseResponse = false;
                    ProofLostCode = t.Code;
                    svc.Note("proof: turn answer dropped (" + t.Code + ")");
                    return;
                }
                // The journal entry of a match that has been left is not resolved here; it stays
                // for StartDuelNow to resume.
                if (id != MatchId) return;
                OnTurnResult(entry, t);
            });
            ProofAfterSubmit?.Invoke();
        }

        private void OnTurnResult(Dictionary<string, object> entry, MM2FriendService.TurnResult t)
        {
            LastTurnError = t.Ok ? "" : t.Error;
            LastTurnReason = t.Reason;
            LastTurnDuplicate = t.Duplicate;
            // Retryable: network failure, any 5xx, or code 0. The journal and PendingEntry are
            // kept and a resend is scheduled. Example: three failures in a row wait 2, 4 and 8 s,
            // leaving the backoff at 16.
            if (t.Network || t.Code >= 500 || t.Code == 0)
            {
                SendFailures++;
                retryAt = Time.unscaledTime + retryBackoff;
                retryBackoff = Mathf.Min(30f, retryBackoff * 2f);
                // Zero seconds keeps this notice up until a later answer clears or replaces it.
                SetNotice("Saved on this device. Sending when Moon Mail is reachable…", 0f);
                return;
            }
            // Every other answer is final. Resolving the journal and clearing PendingEntry stops
            // further resends.
            svc.ResolveJournal(MatchId, entry, t);
            PendingEntry = null;
            if (t.Ok)
            {
                LastOutcome = t.Outcome;
                if (t.Match != null)
                {
                    // Same parking rule as LocalSettled: present only after the walk has finished.
                    if (localSettled) Present(t.Match, presentedLocally ? "local" : null);
                    else pendingResult = t.Match;
                }
                else Reload(true);
                if (t.Duplicate) svc.Note("turn already delivered earlier (duplicate)");
                ClearNotice();
                return;
            }
            switch (t.Error)
            {
                case "stale_version":
                {
                    // current is true when the server's last command carries our commandId, so our
                    // shot already landed; only a foreign command gets the "moved on" notice.
                    var current = t.Match != null && t.Match.Last != null
                                  && t.Match.Last.CommandId == MM2FriendJson.Str(entry, "commandId", "");
                    if (!current) SetNotice("The board moved on while you were away. Here it is now.", 6f);
                    // A board that arrives while the local walk still animates is parked as above.
                    if (t.Match != null && !localSettled) { presentedLocally = false; pendingResult = t.Match; }
                    else if (t.Match != null) Present(t.Match);
                    else Reload(true);
                    break;
                }
                case "illegal_command":
                    // Both mismatch reasons get the realignment notice; any other reason gets a
                    // generic one. Either way the board reloads.
                    if (t.Reason == "feet_mismatch" || t.Reason == "launch_mismatch")
                        SetNotice("We lined your carrier up with the saved board. Take your shot again.", 8f);
                    else SetNotice("That shot couldn't be saved. The board was refreshed.", 8f);
                    Reload(true);
                    break;
                default:
                    // 404 says the match is gone; any other code just reports a refresh.
                    SetNotice(t.Code == 404 ? "That match isn't available any more."
                                            : "The board was refreshed.", 6f);
                    Reload(true);
                    break;
            }
        }

        // ---------------------------------------------------------------- polling

        public void Reload(bool force)
        {
            // At most one request at a time, and none without a match id.
            if (reloading || string.IsNullOrEmpty(MatchId)) return;
            reloading = true;
            var id = MatchId;
            svc.GetMatch(id, (m, r) =>
            {
                reloading = false;
                if (id != MatchId || !Attached) return;
                // Only a 404 fails the match; any other failed load keeps the current board until
                // the next poll.
                if (m == null) { if (r != null && r.Code == 404) Fail("That match isn't available on this device."); return; }
                // same compares version, phase and both rematch fields; an unforced reload adopts
                // nothing when all four match.
                var same = Match != null && m.Version == Match.Version && m.Phase == Match.Phase
                           && m.RematchNext == Match.RematchNext && m.RematchOpponent == Match.RematchOpponent;
                // Once over, a rematch id is followed if either this device or the server says
                // this seat asked for it.
                if (State == Phase.Over && !string.IsNullOrEmpty(m.RematchNext)
                    && (RematchRequested || m.RematchYou)) { Match = m; OpenNext(m.RematchNext); return; }
                // For a finished match with no new version, only the stored fields such as rematch
                // flags are refreshed, with no re-presenting.
                if (State == Phase.Over && m.Version == Match.Version) { Match = m; return; }
                if (!force && same) return;
                // A newer board replaces any recap or in-flight walk, so the duel's replay is
                // stopped first.
                if (State == Phase.Sending || State == Phase.Recap) duel.SkipFriendRecap();
                Present(m);
            });
        }

        public bool RequestRematch()
        {
            // Returns false outside Over; true only means the request was sent, not that it
            // succeeded.
            if (State != Phase.Over || Match == null) return false;
            var id = MatchId;
            svc.Rematch(id, true, r =>
            {
                if (id != MatchId) return;
                if (!r.Ok) { SetNotice(MM2FriendService.Explain(r, "Couldn't ask for a rematch."), 6f); return; }
                RematchRequested = true;
                // A "next" id in the reply means both sides agreed and the new match opens at
                // once; otherwise the notice stays until it is replaced.
                var next = MM2FriendJson.Str(r.Json, "next", "");
                if (!string.IsNullOrEmpty(next)) OpenNext(next);
                else SetNotice("Rematch requested. It starts when " + Match.Opponent + " says yes.", 0f);
            });
            return true;
        }

        private void OpenNext(string nextId)
        {
            svc.Note("rematch opens " + nextId);
            // The menu opens the next match.
            menu.OpenFriendMatch(nextId);
        }

        // ---------------------------------------------------------------- resign

        public void AskResign() { if (Match != null && !Match.Over && State != Phase.Loading) ResignConfirm = true; }
        /// <summary>
        /// Quitting is offered only for a loaded, unfinished match that is not loading; DrawPlate
        /// also greys the button while Sending.
        /// </summary>
        public void CancelResign() { ResignConfirm = false; }

        public void ConfirmResign()
        {
            // The flag is cleared before the request, so a second press cannot send a second
            // resign.
            if (!ResignConfirm) return;
            ResignConfirm = false;
            var id = MatchId;
            svc.Resign(id, r =>
            {
                if (id != MatchId) return;
                // match_over only reports the end and reloads, so the finished board is adopted.
                if (!r.Ok && r.Error == "match_over")
                {
                    // Not an error: the match ended under us, which is what reconciles.
                    SetNotice("This match had already ended.", 6f);
                    Reload(true);
                    return;
                }
                if (!r.Ok) { SetNotice(MM2FriendService.Explain(r, "Couldn't quit just now. Try again."), 6f); return; }

                var m = MM2FriendMatch.From(MM2FriendJson.Obj(r.Json, "match"));
                // A match in the reply is adopted directly with any recap stopped, so the quit is
                // never replayed.
                if (m != null) { duel.SkipFriendRecap(); ApplyFinal(m); return; }
                Reload(true);
            });
        }

        public void Leave()
        {
            if (menu != null) menu.FriendLeaveToMatches();
        }

        // ---------------------------------------------------------------- tick + input

        private void SetNotice(string text, float seconds)
        {
            Notice = text;
            // Zero or negative seconds means no expiry. Example: SetNotice(text, 6) at time 100 is
            // cleared by Update after 106.
            noticeUntil = seconds > 0f ? Time.unscaledTime + seconds : float.MaxValue;
        }

        private void ClearNotice() { Notice = ""; noticeUntil = 0f; }

        private void Update()
        {
            // Nothing runs before Begin has fetched the service or after End.
            if (State == Phase.Idle || svc == null) return;
            if (Notice.Length > 0 && Time.unscaledTime > noticeUntil) Notice = "";
            // The duel starts on the first frame after the match has loaded.
            if (startPending && Match != null && AssetsReady(Match)) StartDuelNow();
            if (!Attached) return;                  // the board is not running yet
            svc.MarkSurfaceVisible();

            var now = Time.unscaledTime;
            // Resends only while Sending with a pending entry once the scheduled time has passed.
            // retryAt is zeroed first, so each schedule gives a single resend.
            if (State == Phase.Sending && PendingEntry != null && retryAt > 0f && now >= retryAt)
            {
                retryAt = 0f;
                Submit(PendingEntry);
            }
            if (State == Phase.Waiting || State == Phase.Over || State == Phase.Ready)
            {
                // A service-advertised version newer than ours triggers a reload. Without a live
                // connection, Waiting and Over poll every 8 s; Ready never polls on this timer.
                if (Match != null && svc.Advertised(MatchId) > Match.Version) Reload(false);
                else if (!svc.LiveConnected && now >= nextPoll && State != Phase.Ready)
                {
                    nextPoll = now + 8f;
                    Reload(false);
                }
            }
            if (State == Phase.Over)
            {
                // Follows the rematch as soon as the stored match carries its id and this side
                // asked for it.
                if (!string.IsNullOrEmpty(Match?.RematchNext) && RematchRequested)
                    OpenNext(Match.RematchNext);
            }
            if (State == Phase.Over && now >= nextRematchPoll)
            {
                // A finished match polls every 3 s after asking for a rematch and every 8 s
                // otherwise; Reload's guard keeps polls from overlapping.
                nextRematchPoll = now + (RematchRequested ? 3f : 8f);
                Reload(false);
            }
        }

        private static bool AssetsReady(MM2FriendMatch m) => true;

        // ---------------------------------------------------------------- plate

        private bool PointerOverPlate()
        {
            // With nothing drawn there is nothing to block. A pressed touch wins over the mouse,
            // and with neither device the check returns false.
            if (plateRects.Count == 0) return false;
            Vector2 pos;
            var ts = UnityEngine.InputSystem.Touchscreen.current;
            if (ts != null && ts.primaryTouch.press.isPressed) pos = ts.primaryTouch.position.ReadValue();
            else
            {
                var mouse = UnityEngine.InputSystem.Mouse.current;
                if (mouse == null) return false;
                pos = mouse.position.ReadValue();
            }
            // Input positions count from the bottom of the screen and GUI rects from the top.
            // Example: height 900 and pointer y 100 give GUI y 800.
            var gui = new Vector2(pos.x, Screen.height - pos.y);
            foreach (var r in plateRects) if (r.Contains(gui)) return true;
            return false;
        }

        private string StatusLine()
        {
            // With no match loaded, only Failed shows its error; anything else reads as still
            // opening.
            if (Match == null) return State == Phase.Failed ? Error : "Opening your match…";
            switch (State)
            {
                case Phase.Loading: return "Opening your match…";
                case Phase.Recap: return "Replaying " + Match.Opponent + "'s turn";
                case Phase.Ready: return "Your turn";
                // "In flight" while the local walk still animates, "Delivering…" once it has
                // settled and only the answer is awaited.
                case Phase.Sending: return localSettled ? "Delivering…" : "In flight";
                case Phase.Waiting: return "Waiting for " + Match.Opponent;
                case Phase.Over:
                    // For a resignation the winner decides who quit; otherwise a negative winner
                    // is a draw.
                    if (Match.EndReason.StartsWith("resign", StringComparison.Ordinal))
                        return Match.Winner == Match.You ? Match.Opponent + " quit · you won" : "You quit · " + Match.Opponent + " won";
                    return Match.Winner < 0 ? "Match over · draw" :
                           Match.Winner == Match.You ? "Match over · you won" : "Match over · " + Match.Opponent + " won";
                case Phase.Failed: return Error;
            }
            return "";
        }

        // ---------------------------------------------------------------- drawing

        private readonly List<Rect> plateRects = new();

        private void OnGUI()
        {
            // Rects are rebuilt on each GUI pass and cleared before the early return, so a hidden
            // plate blocks no input.
            plateRects.Clear();
            if (!Attached || menu == null || menu.Current != MM2Menu.Page.Playing || duel.MenuOpen) return;
            GUI.depth = -20;
            // Matrix, color and enabled state are saved and restored in finally, so other GUI code
            // is untouched even if drawing throws.
            var previous = GUI.matrix;
            var prevColor = GUI.color;
            var prevEnabled = GUI.enabled;
            float layoutW, layoutH, scale;
            Vector2 origin;
            if (MM2TouchProfile.Active)
            {
                MM2TouchProfile.MenuFrame(out scale, out origin, out layoutW, out layoutH, out _);
            }
            else
            {
                // Fits a 1440×900 layout. Example: 2880×1800 gives scale 2; 1920×900 gives
                // min(1.333, 1) = 1 and a layout of 1920×900.
                scale = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
                origin = Vector2.zero;
                layoutW = Screen.width / scale;
                layoutH = Screen.height / scale;
            }
            GUI.matrix = Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0f), Quaternion.identity,
                                       new Vector3(scale, scale, 1f));
            try { DrawPlate(layoutW, layoutH, scale, origin); }
            finally { GUI.matrix = previous; GUI.color = prevColor; GUI.enabled = prevEnabled; }
        }

        /// <summary>
        /// Maps a layout rect to screen pixels with the same scale and origin as GUI.matrix and
        /// adds 6 units below it. Example: scale 2, origin zero turns (24, 18, 470, 132) into (48,
        /// 36, 940, 276).
        /// </summary>
        private void Track(Rect r, float scale, Vector2 origin)
            => plateRects.Add(new Rect(origin.x + r.x * scale, origin.y + r.y * scale, r.width * scale, (r.height + 6f) * scale));

        private void DrawPlate(float w, float h, float scale, Vector2 origin)
        {
            var finished = State == Phase.Over;
            var opponent = Match != null ? Match.Opponent : "Your friend";

            // ---- finished board: only the way back and the rematch line ----
            if (finished && duel.IsFinished)
            {
                // Shown only once both the match and the duel are finished. The button sits 24
                // from the bottom with 6 spare, at y = h − 82.
                var back = new Rect(24, h - 24 - 52 - 6, 250, 52);
                Track(back, scale, origin);
                if (MM2MenuWidgets.Button(back, "Your Matches", 22, MM2MenuWidgets.Tone.Cream, false, true, false)) Leave();
                var finalLine = Match == null ? ""
                    : RematchRequested ? "Rematch requested · starts when " + opponent + " says yes"
                    : Match.RematchOpponent ? opponent + " wants a rematch" : "";
                // A current notice takes the place of the rematch line.
                if (Notice.Length > 0) finalLine = Notice;
                if (finalLine.Length > 0) Hint(new Rect(24, back.y - 58, Mathf.Min(760f, w - 48f), 44), finalLine);
                // A confirmation left open when the match ended is dropped.
                if (ResignConfirm) ResignConfirm = false;
                return;
            }

            // ---- left column: status card, then two actions ----
            var colW = Mathf.Min(470f, w * 0.31f);
            var card = new Rect(24, 18, colW, 132);
            MM2MenuWidgets.Surface(card, 22f, 0.9f);
            Track(card, scale, origin);
            MM2MenuArt.Label(new Rect(card.x + 22, card.y + 12, card.width - 44, 24), "SAVED MATCH WITH",
                               MM2MenuArt.Text(17, TextAnchor.MiddleLeft, false),
                               new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.7f));
            // Names longer than 18 characters use 24 instead of 28.
            var nameStyle = MM2MenuArt.Text(opponent.Length > 18 ? 24 : 28, TextAnchor.MiddleLeft, false);
            MM2MenuArt.Label(new Rect(card.x + 22, card.y + 34, card.width - 44, 38), opponent, nameStyle, MM2MenuArt.Cream);
            var status = StatusLine();
            var yourTurn = State == Phase.Ready;
            var showRecap = State == Phase.Recap;
            // 128 units are kept free for the Skip button during a recap.
            var statusW = card.width - 44 - (showRecap ? 128 : 0);
            var fontSize = 19;
            var statusStyle = MM2MenuArt.Text(fontSize, TextAnchor.MiddleCenter, false);
            // Shrinks the font from 19 toward 13 until the text plus 30 padding fits. If it is
            // still too wide during a recap, a shorter status text is used.
            while (fontSize > 13 && statusStyle.CalcSize(new GUIContent(status)).x + 30 > statusW)
                statusStyle = MM2MenuArt.Text(--fontSize, TextAnchor.MiddleCenter, false);
            if (statusStyle.CalcSize(new GUIContent(status)).x + 30 > statusW && showRecap)
                status = "Replaying their turn";
            // The pill hugs the text but never exceeds the space left.
            var pillW = Mathf.Min(statusW, statusStyle.CalcSize(new GUIContent(status)).x + 30);
            var pill = new Rect(card.x + 22, card.y + 80, pillW, 36);
            MM2MenuArt.Round(pill, yourTurn ? MM2MenuArt.Orange : new Color(MM2MenuArt.TealDeep.r, MM2MenuArt.TealDeep.g, MM2MenuArt.TealDeep.b, 0.95f), 18, 0);
            MM2MenuArt.Label(pill, status, statusStyle, yourTurn ? MM2MenuArt.Ink : MM2MenuArt.Cream);
            if (showRecap)
            {
                var skip = new Rect(card.xMax - 22 - 116, card.y + 72, 116, 46);
                Track(skip, scale, origin);
                if (MM2MenuWidgets.Button(skip, "Skip", 24, MM2MenuWidgets.Tone.Orange, false, true, false)) SkipRecap();
            }

            var belowCard = card.yMax + 14;
            var rowH = 52f; var gap = 12f;
            var showQuit = !finished && Match != null && State != Phase.Loading && State != Phase.Failed;
            // With Quit shown, the back button takes 58% of the row. Example: colW 470 and gap 12
            // give 265.64 and 192.36.
            var leftW = showQuit ? (colW - gap) * 0.58f : colW;
            var leftRow = new Rect(24, belowCard, leftW, rowH);
            Track(leftRow, scale, origin);
            if (MM2MenuWidgets.Button(leftRow, "Your Matches", 22, MM2MenuWidgets.Tone.Cream, false, true, false)) Leave();
            if (showQuit)
            {
                var resign = new Rect(24 + leftW + gap, belowCard, colW - leftW - gap, rowH);
                Track(resign, scale, origin);
                // Disabled while Sending, so no resign can start while a shot is being delivered.
                if (MM2MenuWidgets.Button(resign, "Quit Match", 22, MM2MenuWidgets.Tone.Quiet, false,
                    State != Phase.Sending, false)) AskResign();
            }

            // Notices start 6 + 14 below the button row; a rematch line pushes them down 56 more.
            var noticeY = belowCard + rowH + 6f + 14f;
            if (finished && Match != null)
            {
                if (RematchRequested || Match.RematchOpponent)
                {
                    var line = RematchRequested
                        ? "Rematch requested · starts when " + opponent + " says yes"
                        : opponent + " wants a rematch · press Rematch";
                    Hint(new Rect(24, noticeY, Mathf.Min(760f, w - 48f), 44), line);
                    noticeY += 56;
                }
            }
            if (Notice.Length > 0) Hint(new Rect(24, noticeY, Mathf.Min(760f, w - 48f), 44), Notice);

            // Drawn last so it lies over the plate.
            if (ResignConfirm) DrawResignCard(w, h, scale, origin, opponent);
        }

        private void Hint(Rect r, string text)
        {
            var style = MM2MenuArt.Text(20, TextAnchor.MiddleLeft, false);
            // Width fits the text plus 40 padding, capped at the given rect.
            var width = Mathf.Min(r.width, style.CalcSize(new GUIContent(text)).x + 40f);
            var hint = new Rect(r.x, r.y, width, r.height);
            MM2MenuArt.Round(hint, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.86f), r.height * 0.5f, 0f);
            MM2MenuArt.Label(new Rect(hint.x + 20, hint.y, hint.width - 30, hint.height), text, style, MM2MenuArt.Cream);
        }

        private void DrawResignCard(float w, float h, float scale, Vector2 origin, string opponent)
        {
            // Dims the whole layout, with 4 units of overlap on each edge.
            MM2MenuArt.Fill(new Rect(-4, -4, w + 8, h + 8), new Color(0f, 0.05f, 0.07f, 0.55f));
            var card = new Rect((w - 640f) * 0.5f, (h - 300f) * 0.5f, 640f, 300f);
            // Tracking the full screen makes PointerOverPlate true everywhere while the card is
            // open.
            Track(new Rect(0, 0, w, h), scale, origin);
            MM2MenuWidgets.Surface(card, 28f, 0.97f);
            MM2MenuArt.Label(new Rect(card.x + 40, card.y + 30, card.width - 80, 56), "Quit this match?",
                               MM2MenuArt.Text(42, TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(card.x + 40, card.y + 92, card.width - 80, 64),
                               opponent + " wins. This can't be undone.",
                               MM2MenuArt.Text(24, TextAnchor.UpperLeft, true),
                               new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.88f));
            // Two equal buttons with 40 margins and a 20 gap: (640 − 100) / 2 = 270 each.
            var buttonW = (card.width - 100f) * 0.5f;
            if (MM2MenuWidgets.Button(new Rect(card.x + 40, card.yMax - 104, buttonW, 70), "Keep playing",
                                    28, MM2MenuWidgets.Tone.Cream, false, true, false)) CancelResign();
            if (MM2MenuWidgets.Button(new Rect(card.x + 60 + buttonW, card.yMax - 104, buttonW, 70), "Quit Match",
                                    28, MM2MenuWidgets.Tone.Orange, false, true, false)) ConfirmResign();
        }
    }
}
