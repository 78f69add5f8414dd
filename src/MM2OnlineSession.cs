/*
 * Keeps one client's place in an online room as a Unity component that polls its transports from
 * Update every frame. Creating a room opens the main link directly, while joining opens a separate
 * pending transport that PollJoin promotes to the link only once a lobby frame shows the local
 * seat ready. StartLink fetches a room ticket from the friend service first when the rooms URL has
 * the same origin as that service. Update drains the link, consuming saved-match frames in
 * SavedFrame and sending the rest to Handle, which checks welcome, lobby and start frames and ends
 * the session on a mismatch. Moves and turns go to the attached duel or wait in a bounded queue;
 * EndWith keeps the final message visible, while LeaveRoom resets everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Online play: quick play and private rooms use the same server. The
    /// server owns rules and crews. Aliases are display convenience only,
    /// never account identity.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2OnlineSession : MonoBehaviour
    {
        /// <summary>
        /// Seconds of real time StartWithTicket waits for the friend service's ticket before
        /// connecting without one.
        /// </summary>
        public const float TicketWait = 6f;
        /// <summary>
        /// Passed to the transport when it starts; together with WelcomeTimeout it sets the
        /// 16-second budget (8 + 8) that PollJoin and Update allow before a room must answer.
        /// </summary>
        public const float ConnectTimeout = 8f;
        public const float WelcomeTimeout = 8f;
        /// <summary>
        /// Seconds between pings on an open link, measured from lastPing.
        /// </summary>
        public const float PingInterval = 5f;
        /// <summary>
        /// Seconds with no frame received on an open link before Update drops it.
        /// </summary>
        public const float SilenceTimeout = 20f;
        /// <summary>
        /// Transports whose start is held back while a ticket is fetched; while a transport is in
        /// this set, its Closed state is not read as a lost connection.
        /// </summary>
        readonly HashSet<MM2OnlineTransport> deferred = new HashSet<MM2OnlineTransport>();
        /// <summary>
        /// Transports that connected with a ticket; SavedCapable is true only for a link found
        /// here.
        /// </summary>
        readonly HashSet<MM2OnlineTransport> ticketed = new HashSet<MM2OnlineTransport>();
        /// <summary>
        /// Last saved-mode answer per transport, stored by Remember as the player count, positive
        /// when the room saves and negative when it does not.
        /// </summary>
        readonly Dictionary<MM2OnlineTransport, int> modes = new Dictionary<MM2OnlineTransport, int>();

        /// <summary>
        /// JsonUtility target for both saved-mode answers and saved-match envelopes; the defaults
        /// stand for missing fields, so an absent seat or player count lands outside the ranges
        /// checked later.
        /// </summary>
        [Serializable] public sealed class SavedWire
        { public string t = ""; public bool saved; public string match = ""; public int seat = -1;
          public string code = ""; public int players = -1; }

        // Pure contract, no Unity dependency: the only accepted proof of a connection to this
        // player's own friends service is that exact host and port.
        public static bool SameOrigin(Uri rooms, Uri service)
            => rooms != null && service != null && OriginKey(rooms) == OriginKey(service);

        static string OriginKey(Uri u)
        {
            string s = u.Scheme == "wss" ? "https" : u.Scheme == "ws" ? "http" : u.Scheme;
            return s + "://" + u.Host.ToLowerInvariant() + ":" + u.Port;
        }

        /// <summary>
        /// True only for a non-null transport that is still waiting for its ticket.
        /// </summary>
        bool Deferred(MM2OnlineTransport t) => t != null && deferred.Contains(t);

        /// <summary>
        /// Drops ticket and mode records for every transport that is neither the current link nor
        /// the pending join, so stale rooms cannot lend their answers to new ones.
        /// </summary>
        void SavedReset()
        {
            ticketed.RemoveWhere(t => t != link && t != pending);
            // Keys are copied first because removing from a Dictionary while enumerating its Keys
            // throws.
            var stale = new List<MM2OnlineTransport>();
            foreach (MM2OnlineTransport t in modes.Keys)
                if (t != link && t != pending) stale.Add(t);
            foreach (MM2OnlineTransport t in stale) modes.Remove(t);
        }

        /// <summary>
        /// Rooms outside the friend service's origin start at once with no ticket; same-origin
        /// rooms are started later from a coroutine after asking for a ticket.
        /// </summary>
        void StartLink(MM2OnlineTransport t, Uri uri)
        {
            // A remembered answer for a dead room must not outlive it into the room that
            // replaces it.
            SavedReset();
            var svc = MM2FriendService.Ensure();
            if (!SameService(uri, svc)) { t.Start(uri, TimeSpan.FromSeconds(ConnectTimeout)); return; }
            // The transport is marked before the coroutine runs, so Update and PollJoin do not
            // treat the not-yet-started transport as closed.
            deferred.Add(t);
            StartCoroutine(StartWithTicket(t, uri, svc));
        }

        /// <summary>
        /// Waits one frame per loop until the ticket callback runs or TicketWait seconds of real
        /// time pass, then starts the transport either way.
        /// </summary>
        IEnumerator StartWithTicket(MM2OnlineTransport t, Uri uri, MM2FriendService svc)
        {
            bool done = false; string ticket = null;
            double began = Time.realtimeSinceStartup;
            // The callback only sets these locals; an answer that arrives after the wait changes
            // nothing that is read later.
            svc.RoomTicket(tk => { ticket = tk; done = true; });
            float until = (float)began + TicketWait;
            while (!done && Time.realtimeSinceStartup < until) yield return null;
            // Removed before any exit so that a dropped room's transport does not stay deferred.
            deferred.Remove(t);
            if (t != link && t != pending) yield break;   // that room was dropped while we waited
            float waited = (float)(Time.realtimeSinceStartup - began);
            // The wait is added to the start timestamps so that the welcome budget and the ping
            // schedule count from the real connect; for example, a 3-second wait on a join moves
            // pendingStarted 3 seconds later.
            if (t == pending) pendingStarted += waited; else { started += waited; lastPing += waited; }
            // Only a non-empty ticket is sent and counted; without one, the room is joined live
            // and the friend service logs whether the wait ran out.
            if (!string.IsNullOrEmpty(ticket))
            {
                ticketed.Add(t);
                TicketsPresented++;
                uri = WithTicket(uri, ticket);
            }
            else svc.Note("room without a ticket (live only)"
                + (done ? "" : ": ticket wait elapsed"));
            t.Start(uri, TimeSpan.FromSeconds(ConnectTimeout));
        }

        /// <summary>
        /// Keeps any existing query: UriBuilder.Query includes its leading '?', which Substring(1)
        /// strips, so "?room=AB" becomes "room=AB&amp;saved=" followed by the escaped ticket.
        /// </summary>
        public static Uri WithTicket(Uri uri, string ticket)
        {
            var b = new UriBuilder(uri);
            string q = b.Query.Length > 1 ? b.Query.Substring(1) + "&" : "";
            b.Query = q + "saved=" + Uri.EscapeDataString(ticket);
            return b.Uri;
        }

        // No configured service connection means there is no ticket to present:
        // a room served from outside this player's own base — or a service that
        // could not be found — joins without ticket and without a save.
        static bool SameService(Uri rooms, MM2FriendService svc)
            => svc != null && svc.Configured && SameOrigin(rooms, svc.Base);

        // Lenient: any well-formed marker answer counts, and a malformed one
        // means no saving (never an error) — captive portals answer with junk.
        public static SavedWire ParseSaved(string json)
        {
            // Cheap checks first: empty text, text over 4096 characters, or text with no quoted
            // saved marker is rejected before parsing, so ordinary duel frames never reach
            // JsonUtility.
            if (string.IsNullOrEmpty(json) || json.Length > 4096
                || json.IndexOf("\"saved", StringComparison.Ordinal) < 0) return null;
            SavedWire w;
            // A parse exception means no saving, not an error.
            try { w = JsonUtility.FromJson<SavedWire>(json); }
            catch (Exception) { return null; }
            // Only the two saved frame types pass; any other t value gives null.
            return w == null || (w.t != "savedmode" && w.t != "saved") ? null : w;
        }

        /// <summary>
        /// Used on pending joins: consumes only saved-mode answers, so a saved-match envelope on a
        /// pending transport returns false and reaches the normal parser.
        /// </summary>
        bool SavedHint(MM2OnlineTransport from, string json)
        {
            SavedWire w = ParseSaved(json);
            if (w == null || w.t != "savedmode") return false;
            Remember(from, w);
            return true;
        }

        /// <summary>
        /// Clamps players to 1..4 and stores the sign as the saved flag; players 2 with saved false
        /// stores -2, and a missing count (-1) clamps to 1.
        /// </summary>
        void Remember(MM2OnlineTransport from, SavedWire w)
        {
            if (from == null) return;
            int p = Mathf.Clamp(w.players, 1, 4);
            modes[from] = w.saved ? p : -p;
        }

        // Returns true if the frame proved it is a saved-match envelope (and was
        // consumed here); duel frames return false and flow on unchanged.
        bool SavedFrame(MM2OnlineTransport from, string json)
        {
            // Frames that are not saved frames return false here and continue to Handle unchanged.
            SavedWire w = ParseSaved(json);
            if (w == null) return false;
            if (w.t == "savedmode") { Remember(from, w); return true; }
            // Saved match: hand it off and leave this lobby cleanly.
            if (MatchReady || !MM2FriendLinks.ValidId(w.match) || (w.seat != 0 && w.seat != 1)) return true;
            // YourCode is captured here because LeaveRoom clears it on the next line.
            var start = new MM2OnlineSavedStart { MatchId = w.match, Seat = w.seat, Code = YourCode };
            MM2FriendService.Ensure().Note(
                "online room handed over saved match " + w.match + " seat " + w.seat);
            // LeaveRoom nulls the link, which makes Update stop draining; SavedStart is set
            // afterwards, and LeaveRoom does not reset it.
            LeaveRoom(); SavedStart = start;
            return true;
        }

        // The Play screen reads this to offer "Resume saved match".
        public MM2OnlineSavedStart SavedStart { get; private set; }

        /// <summary>
        /// Hands the saved start out once; a second call returns null until another handoff
        /// arrives.
        /// </summary>
        public MM2OnlineSavedStart TakeSavedStart()
        { MM2OnlineSavedStart s = SavedStart; SavedStart = null; return s; }

        /// <summary>Proof the current room backs its handoffs with saved matches.
        /// Only the ticket proof — a remembered saved-mode answer on its own
        /// does not count.</summary>
        public bool SavedCapable => link != null && ticketed.Contains(link);

        /// <summary>The answering room's committed size once any answer exists
        /// (0 = no answer).</summary>
        public int SavedPlayers
        {
            // Reports the size whether or not the room saves, since the saved flag is only the
            // sign of the stored value.
            get { int v; return link == null || !modes.TryGetValue(link, out v) ? 0 : Math.Abs(v); }
        }

        /// <summary>
        /// Only a positive stored answer counts, and only before a match is ready.
        /// </summary>
        public bool SavedMode => link != null && !MatchReady && modes.TryGetValue(link, out int v) && v > 0;

        /// <summary>Lifetime count of rooms this player presented a signed
        /// membership ticket to.</summary>
        public int TicketsPresented { get; private set; }
        /// <summary>
        /// Set by ApplyLobby and cleared only by EndWith and LeaveRoom.
        /// </summary>
        public bool Connected { get; private set; }
        /// <summary>
        /// Raised when a connect or join starts and lowered when a lobby is applied without a
        /// pending join, a join fails, a match starts, or the session ends.
        /// </summary>
        public bool Busy { get; private set; }
        public bool MatchReady { get; private set; }
        public bool Ended { get; private set; }
        /// <summary>
        /// The first unit slot owned by the local seat, divided by two: slots 0 and 1 are side 0
        /// and slots 2 and 3 are side 1, and the result is -1 when the seat owns no slot.
        /// </summary>
        public int LocalSide
        {
            get
            {
                for (int i = 0; i < Owners.Length; i++) if (Owners[i] == LocalSeat) return i / 2;
                return -1;
            }
        }
        public int LocalSeat { get; private set; } = -1;
        public int Players { get; private set; }
        public int LobbyRevision { get; private set; }
        /// <summary>
        /// Maps each of the four unit slots to a seat, with -1 for an empty slot; replaced
        /// wholesale from validated lobby frames.
        /// </summary>
        public int[] Owners { get; private set; } = { 0, 0, -1, -1 };
        public MM2OnlineParticipant[] Participants { get; private set; } = new MM2OnlineParticipant[0];
        public bool IsHost => LocalSeat == 0;
        public bool CanStart { get; private set; }
        public bool OwnRoomListed { get; private set; }
        public bool RoomListStale { get; set; }
        public CarrierKind[] CrewA { get; private set; }
        public CarrierKind[] CrewB { get; private set; }
        /// <summary>
        /// When LocalSide is -1 these two pick CrewB and CrewA respectively.
        /// </summary>
        public CarrierKind[] LocalCrew => LocalSide == 0 ? CrewA : CrewB;
        public CarrierKind[] RemoteCrew => LocalSide == 0 ? CrewB : CrewA;
        public string YourCode { get; private set; } = "";
        public MM2TerrainKind Terrain { get; private set; }
        public string ArenaId { get; private set; } = "";
        public string RematchAvoidArena { get; private set; } = "";
        public MM2TerrainKind RematchAvoidTerrain { get; private set; }
        public int Seed { get; private set; }
        public int LastAckedSeq { get; private set; }
        public int MatchNumber { get; private set; }
        public int FirstUnit { get; private set; }
        public int RematchBy { get; private set; } = -1;
        public bool RematchRequested { get; private set; }
        public string RematchStatus { get; private set; } = "";
        /// <summary>
        /// Requires that this client has already reported the current match as done.
        /// </summary>
        public bool CanRematchInRoom
            => MatchLive && MatchNumber > 0 && doneMatch == MatchNumber;

        public bool MatchLive
            => MatchReady && !Ended && link != null && link.State == MM2OnlineTransport.Phase.Open;
        /// <summary>A room frame is mid-flight (creating, follower join, host
        /// ticket). UI reads this instead of the link directly so it can never
        /// race the async hand-off itself.</summary>
        public bool JoiningRoom => pending != null;
        public string Status { get; private set; } = "";
        public string Error { get; private set; } = "";
        /// <summary>
        /// Returns -1 for an index outside the four slots.
        /// </summary>
        public int OwnerOfUnit(int unit) => unit >= 0 && unit < Owners.Length ? Owners[unit] : -1;
        public int CarrierCount(int seat)
        {
            int n = 0; foreach (int o in Owners) if (o == seat) n++; return n;
        }
        /// <summary>
        /// Aliases come from the room code and the seat only.
        /// </summary>
        public string Person(int seat) => MM2RoomAlias.ForSeat(YourCode, seat);
        /// <summary>
        /// Number of the last match this client reported as done; 0 means none.
        /// </summary>
        int doneMatch;
        /// <summary>
        /// Real-time seconds when the link started and when the last ping went out; StartWithTicket
        /// moves both forward by its wait.
        /// </summary>
        float started, lastPing;
        /// <summary>
        /// sendSeq is the last sequence sent successfully; each act carries sendSeq + 1.
        /// </summary>
        int sendSeq, pingCounter;
        bool welcomed, creating, listedJoin, startPending, rematchStartPending;
        /// <summary>
        /// link is the room this session is in; pending is a join in progress, kept apart so that
        /// the current room stays usable until the joined room confirms.
        /// </summary>
        MM2OnlineTransport link, pending;
        MM2Duel duel;
        string pendingCode;
        int pendingSeat = -1;
        float pendingStarted;
        /// <summary>
        /// Moves and turns that arrived with no duel attached or while a rematch is starting; Queue
        /// caps it at 256.
        /// </summary>
        readonly Queue<MM2OnlineWire> early = new Queue<MM2OnlineWire>();

        public void CreateRoom() => CreateRoom(true);

        /// <summary>
        /// Ignored while any link or pending join exists.
        /// </summary>
        public void CreateRoom(bool open)
        {
            if (link != null || pending != null) return;
            if (!MM2OnlineConfig.TryGetServiceUri(out Uri service, out string error))
            { Error = error; return; }
            creating = true;
            // The open flag goes into the rooms URI; OwnRoomListed then follows the welcome
            // frame's own open flag.
            Open(MM2OnlineConfig.Rooms(service, null, open));
            Status = "Opening your room…";
        }

        /// <summary>
        /// Resets welcome state and both timers before the new link is started, so the timeouts in
        /// Update count from here.
        /// </summary>
        void Open(Uri uri)
        {
            Error = "";
            Ended = false;
            Busy = true;
            welcomed = false;
            started = lastPing = Time.realtimeSinceStartup;
            link = new MM2OnlineTransport();
            StartLink(link, uri);
        }

        /// <summary>
        /// Checks run in order, so an active match, a bad code or the player's own code is reported
        /// or ignored before any busy state is checked.
        /// </summary>
        public void JoinRoom(string code)
        {
            if (MatchReady) { Error = "Leave the match before joining another room."; return; }
            string normal = MM2OnlineCode.Normalize(code);
            if (normal == null) { Error = "This invitation is not valid."; return; }
            // Joining the room the player is already in does nothing; the codes are compared in
            // normalized form.
            if (normal == MM2OnlineCode.Normalize(YourCode)) return;
            if (Busy || pending != null || startPending) return;
            if (!MM2OnlineConfig.TryGetServiceUri(out Uri service, out string error))
            { Error = error; return; }
            Error = "";
            Busy = true;
            // The link, if any, stays open while the pending transport connects alongside it.
            pendingCode = normal;
            pendingSeat = -1;
            pendingStarted = Time.realtimeSinceStartup;
            pending = new MM2OnlineTransport();
            StartLink(pending, MM2OnlineConfig.Rooms(service, normal));
            Status = "Joining room…";
        }

        /// <summary>
        /// Records whether the session is busy after the join attempt; ApplyLobby clears the flag.
        /// </summary>
        public void JoinListedRoom(string code)
        {
            JoinRoom(code);
            listedJoin = Busy;
        }

        public void SubmitCrew(CarrierKind[] crew)
        {
            Error = "Carriers are chosen by the room when the host starts.";
        }

        public void SetRematchAvoid(string arena, MM2TerrainKind terrain)
        {
            RematchAvoidArena = arena ?? "";
            RematchAvoidTerrain = terrain;
        }

        /// <summary>
        /// Sends the revision of the last applied lobby and the arena and terrain to avoid;
        /// startPending blocks repeats until a lobby or error frame clears it.
        /// </summary>
        public bool StartMatch()
        {
            if (!IsHost || !CanStart || Busy || startPending || link == null) return false;
            startPending = link.Send(MM2OnlineProtocol.StartMatch(
                LobbyRevision, RematchAvoidArena, RematchAvoidTerrain));
            return startPending;
        }

        /// <summary>
        /// Team changes are open only to the host of a full four-player lobby.
        /// </summary>
        public bool SetTeams(int[] owners)
        {
            if (!IsHost || Players != 4 || MatchReady || Busy || startPending || link == null)
                return false;
            return link.Send(MM2OnlineProtocol.Teams(owners));
        }

        /// <summary>
        /// Full reset to the no-room state; SavedStart, TicketsPresented and RoomListStale are not
        /// touched, so a handoff made just before leaving survives.
        /// </summary>
        public void LeaveRoom()
        {
            SavedReset();
            CancelJoin();
            Close();
            if (duel != null) { duel.NetworkDetach(); duel = null; }
            early.Clear();
            Status = Error = "";
            YourCode = "";
            LocalSeat = -1;
            LobbyRevision = sendSeq = LastAckedSeq = Players = 0;
            Owners = new[] { 0, 0, -1, -1 };
            Participants = new MM2OnlineParticipant[0];
            CrewA = CrewB = null;
            ArenaId = RematchAvoidArena = "";
            Connected = Busy = MatchReady = Ended = CanStart = startPending = listedJoin = OwnRoomListed = false;
            FirstUnit = doneMatch = MatchNumber = 0;
            rematchStartPending = false;
            RematchBy = -1;
            RematchRequested = false;
            RematchStatus = "";
        }

        /// <summary>Reports this client's duel finished to the room service. The room keeps
        /// the lobby open only while every human submits the same number, so a phone sleep or
        /// lost packet can only delay the rematch, never skip someone into the next match.</summary>
        internal void ReportDone()
        {
            if (!MatchLive || MatchNumber < 1 || doneMatch == MatchNumber) return;
            if (link.Send(MM2OnlineProtocol.Done(MatchNumber))) doneMatch = MatchNumber;
        }

        public bool RequestRematch()
        {
            if (!CanRematchInRoom) return false;
            // Returns true without sending when this client or another seat has already asked.
            if (RematchRequested || RematchBy >= 0) return true;
            // A failed send ends the session rather than leaving a request that was never sent.
            if (!link.Send(MM2OnlineProtocol.Rematch(MatchNumber)))
            {
                EndWith("Connection lost before the rematch request could be sent.");
                return false;
            }
            RematchRequested = true;
            RematchStatus = "Rematch requested. Starting as soon as everyone sees the result.";
            return true;
        }

        /// <summary>
        /// Sends a leave frame only while open, then closes and forgets the link; callers that need
        /// the old link must read it first.
        /// </summary>
        void Close()
        {
            if (link == null) return;
            if (link.State == MM2OnlineTransport.Phase.Open) link.Send("{\"t\":\"leave\"}");
            link.Close("leave");
            link = null;
        }

        /// <summary>
        /// Empty when the code does not normalize or routing gives no public link.
        /// </summary>
        public string InviteLink
        {
            get
            {
                string c = MM2OnlineCode.Normalize(YourCode);
                return c == null ? ""
                    : MM2InviteRouting.PublicLink(c) ?? "";
            }
        }

        public void CopyCode() => ShareCode();

        /// <summary>
        /// An exception from the share call is treated the same as the share failing.
        /// </summary>
        public void ShareCode()
        {
            if (InviteLink.Length == 0) return;
            bool shared = false;
            try { shared = MM2MacShare.ShareCode(InviteLink); }
            catch (Exception) { }
            if (!shared) Error = "Sharing is unavailable on this device.";
        }

        /// <summary>
        /// Sends leave on an open pending transport, closes it and clears its code and seat; the
        /// main link is left alone.
        /// </summary>
        void CancelJoin()
        {
            if (pending != null)
            {
                if (pending.State == MM2OnlineTransport.Phase.Open) pending.Send("{\"t\":\"leave\"}");
                pending.Close("leave");
                pending = null;
            }
            pendingCode = null;
            pendingSeat = -1;
        }

        /// <summary>
        /// Only the pending join is dropped; the status falls back to the room still held, if any.
        /// </summary>
        void JoinFailed(string reason)
        {
            CancelJoin();
            Busy = false;
            Error = string.IsNullOrEmpty(reason) ? "That room is no longer available." : reason;
            RoomListStale = true;
            Status = Connected ? (IsHost ? "Invite someone to join." : "Waiting for the host to start.")
                : "Room unavailable";
        }

        /// <summary>
        /// Drains the pending transport until it is promoted, fails or runs out of frames.
        /// </summary>
        void PollJoin()
        {
            // A local copy is used because JoinFailed and promotion both null pending.
            MM2OnlineTransport p = pending;
            if (p == null) return;
            while (p.TryReceive(out string json))
            {
                if (SavedHint(p, json)) continue;
                MM2OnlineWire m = MM2OnlineProtocol.Parse(json);
                if (m == null) continue;
                if (m.t == "welcome")
                {
                    // A joiner's welcome must give a seat from 1 to 3, never the host seat, and
                    // must echo the code that was asked for.
                    if (m.protocol != 3 || m.build != MM2OnlineProtocol.Build
                        || m.capacity != 4 || m.seat < 1 || m.seat > 3
                        || MM2OnlineCode.Normalize(m.code) != pendingCode)
                    { JoinFailed("This room needs a compatible Moon Mail service."); return; }
                    // The seat is remembered until a lobby frame shows it ready; hello answers the
                    // welcome.
                    pendingSeat = m.seat;
                    p.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
                    continue;
                }
                if (m.t == "lobby")
                {
                    // A lobby that arrives before the welcome, or one that does not place this
                    // seat, fails the join.
                    if (pendingSeat < 0 || !ValidLobby(m, pendingSeat))
                    { JoinFailed("This room sent invalid team assignments."); return; }
                    bool ready = false;
                    foreach (MM2OnlineParticipant participant in m.participants)
                        if (participant.seat == pendingSeat) ready = participant.ready;
                    // Keeps waiting for a later lobby until this seat is marked ready.
                    if (!ready) continue;
                    // Promotion: the old room is closed, the pending transport becomes the link,
                    // and sequence and queue state restart for the new room.
                    Close();
                    link = p;
                    pending = null;
                    creating = false;
                    welcomed = true;
                    Ended = false;
                    YourCode = MM2OnlineCode.Format(pendingCode);
                    LocalSeat = pendingSeat;
                    pendingCode = null;
                    pendingSeat = -1;
                    OwnRoomListed = false;
                    LastAckedSeq = sendSeq = 0;
                    early.Clear();
                    started = lastPing = Time.realtimeSinceStartup;
                    Error = "";
                    // ApplyLobby checks the frame again against the new LocalSeat; with pending
                    // now null it also lowers Busy.
                    ApplyLobby(m);
                    RoomListStale = true;
                    return;
                }
                // A start frame means the room began without this player, so the join fails too.
                if (m.t == "error" || m.t == "closed" || m.t == "start")
                { JoinFailed(m.t == "error" && !string.IsNullOrEmpty(m.message)
                    ? m.message : "That room is no longer available."); return; }
            }
            // A closed transport still waiting on its ticket is not a failure yet.
            if (p.State == MM2OnlineTransport.Phase.Closed && !Deferred(p))
            { JoinFailed("Couldn't join that room. It may be full or closed."); return; }
            // Allows 16 seconds from pendingStarted, which already includes any ticket wait.
            if (Time.realtimeSinceStartup - pendingStarted > ConnectTimeout + WelcomeTimeout)
                JoinFailed("The room did not answer. Try another room.");
        }

        /// <summary>
        /// Delivers queued frames in arrival order before any new frame can reach the duel.
        /// </summary>
        internal void AttachDuel(MM2Duel target)
        {
            duel = target;
            while (early.Count > 0) duel.NetworkReceive(early.Dequeue());
        }

        internal void DetachDuel(MM2Duel target) { if (duel == target) duel = null; }

        /// <summary>
        /// Returns false when no match is live, and ends the session when the send fails.
        /// </summary>
        internal bool SendAct(string kind, int turn,
            int[] f, int[] i, int next = 0, int side = 0, int over = -1, int unit = -1)
        {
            if (!MatchLive) return false;
            // With no unit given, the duel's active player is used, or 0 when no duel is attached.
            if (unit < 0) unit = duel != null ? duel.ActivePlayer : 0;
            bool messageSent = link.Send(MM2OnlineProtocol.Act(kind, sendSeq + 1, turn,
                f, i, next, side, over, unit, MatchNumber));
            // The sequence advances only after a successful send, so a failed act does not use up
            // a number.
            if (messageSent) { sendSeq++; return true; }
            EndWith("Connection lost before the move could be sent.");
            return false;
        }

        /// <summary>
        /// PollJoin runs first so that a join promoted this frame is drained as the link below.
        /// </summary>
        void Update()
        {
            PollJoin();
            // A local copy lets each step notice when a handoff or an ending has replaced or
            // cleared the link.
            MM2OnlineTransport transport = link;
            if (transport == null) return;
            while (transport.TryReceive(out string json))
            {
                if (SavedFrame(transport, json)) { if (link != transport) return; continue; }   // handoff; continue only mid-swap
                MM2OnlineWire message = MM2OnlineProtocol.Parse(json);
                if (message != null) Handle(message);
                if (link != transport) return;    // the room ended and restarted
            }
            float now = Time.realtimeSinceStartup;
            // A closed link that is not waiting on its ticket ends the session with the
            // transport's reason.
            if (transport.State == MM2OnlineTransport.Phase.Closed && !Deferred(transport)) { Lost(transport.CloseReason); return; }
            if (!welcomed && now - started > ConnectTimeout + WelcomeTimeout)
            { Lost("The service did not answer."); return; }
            // This can end the session, hence the link check right after it.
            TryStartRematch();
            if (link != transport) return;
            if (transport.State == MM2OnlineTransport.Phase.Open)
            {
                if (now - lastPing > PingInterval)
                { lastPing = now; transport.Send(MM2OnlineProtocol.Ping(++pingCounter)); }
                // Silence is measured in UTC wall-clock time against the transport's last receive
                // time.
                if ((DateTime.UtcNow - transport.LastReceiveUtc).TotalSeconds > SilenceTimeout)
                    Lost("The connection went quiet.");
            }
        }

        /// <summary>
        /// Routes one parsed frame from the main link; every check that fails ends the session
        /// instead of applying part of the frame.
        /// </summary>
        void Handle(MM2OnlineWire w)
        {
            switch (w.t)
            {
                case "welcome":
                    // Unlike a joiner's welcome, seat 0 is allowed here because this link may be
                    // the room the player created.
                    if (w.protocol != 3 || w.build != MM2OnlineProtocol.Build
                        || w.capacity != 4 || w.seat < 0 || w.seat > 3
                        || MM2OnlineCode.Normalize(w.code) == null)
                    { EndWith("This room needs a compatible Moon Mail service."); return; }
                    welcomed = true;
                    LocalSeat = w.seat;
                    YourCode = MM2OnlineCode.Format(w.code);
                    // Only rooms this client created can be listed as its own, and only when the
                    // welcome says the room is open.
                    OwnRoomListed = creating && w.open;
                    link.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
                    break;
                case "lobby": ApplyLobby(w); break;
                case "start": ReceiveMatchStart(w); break;
                case "act":
                    // Echoes of the local seat's own moves and frames for other match numbers are
                    // dropped.
                    if (!MatchReady || w.from == LocalSeat || w.match != MatchNumber) break;
                    Queue(w);
                    break;
                case "turn":
                    if (!MatchReady || w.match != MatchNumber) break;
                    Queue(w);
                    break;
                case "rematch":
                    // Accepted only during the current live match, from a seat 0 to 3.
                    if (!MatchReady || Ended || w.match != MatchNumber || w.by < 0 || w.by >= 4) break;
                    RematchBy = w.by;
                    RematchStatus = w.by == LocalSeat
                        ? "Rematch requested. Starting as soon as everyone sees the result."
                        : Person(w.by) + " asked for a rematch. Starting as soon as everyone sees the result.";
                    break;
                // Math.Max keeps a late, lower ack from moving the mark back.
                case "ack": LastAckedSeq = Math.Max(LastAckedSeq, w.seq); break;
                case "error":
                    // Once a match is ready, an error stops it; in a joined lobby the error is
                    // only shown; before any lobby it counts as losing the room.
                    startPending = false;
                    Error = string.IsNullOrEmpty(w.message)
                        ? "The room refused that action (" + w.code + ")." : w.message;
                    if (MatchReady) EndWith("The service rejected a move (" + w.code + "). Match stopped.");
                    else if (Connected) break;
                    else Lost(Error);
                    break;
                case "closed":
                    EndWith(w.reason == "expired" ? "The room expired."
                        : "The room closed (" + w.reason + ").");
                    break;
            }
        }

        void Queue(MM2OnlineWire w)
        {
            // While a rematch is starting, frames are buffered even with a duel attached; past 256
            // buffered frames the match ends.
            if (duel != null && !rematchStartPending) duel.NetworkReceive(w);
            else if (early.Count < 256) early.Enqueue(w);
            else EndWith("Too many pending moves. Match stopped.");
        }

        /// <summary>
        /// Checks a lobby frame on its own: 1 to 4 players, one participant per player with
        /// distinct seats 0 to 3 and teams 0 or 1, and both the host and the local seat present.
        /// </summary>
        public static bool ValidLobby(MM2OnlineWire w, int localSeat)
        {
            if (w == null || w.phase != "lobby" || w.capacity != 4 || w.players < 1 || w.players > 4
                || w.locked || w.participants == null || w.participants.Length != w.players
                || w.owners == null || w.owners.Length != 4) return false;
            var seats = new HashSet<int>();
            bool host = false, local = false;
            foreach (var p in w.participants)
            {
                if (p == null || p.seat < 0 || p.seat > 3 || !seats.Add(p.seat)
                    || p.team < 0 || p.team > 1) return false;
                host |= p.seat == 0;
                local |= p.seat == localSeat;
            }
            if (!host || !local) return false;
            // Each slot a participant owns must lie on its team's side, and the count is fixed:
            // the host owns 2 with fewer than 4 players, every seat owns 2 in a two-player room,
            // and every seat owns 1 in a four-player room.
            foreach (var p in w.participants)
            {
                int count = 0;
                for (int i = 0; i < 4; i++) if (w.owners[i] == p.seat)
                    { if (i / 2 != p.team) return false; count++; }
                if (count != (w.players < 4 && p.seat == 0 ? 2 : w.players == 2 ? 2 : 1)) return false;
            }
            // Every slot must belong to a listed seat, except that a one-player room must leave
            // slots 2 and 3 at -1; for example, 3 players with owners {0,0,1,2} pass.
            for (int i = 0; i < 4; i++)
                if (!seats.Contains(w.owners[i]) && (w.players != 1 || i < 2 || w.owners[i] != -1)) return false;
            // The host must hold slot 0, or slot 1 in a four-player room.
            return w.owners[0] == 0 || (w.players == 4 && w.owners[1] == 0);
        }

        void ApplyLobby(MM2OnlineWire w)
        {
            // A lobby frame once a match is ready, or one that fails validation, ends the session.
            if (MatchReady || !ValidLobby(w, LocalSeat) )
            { EndWith("Invalid room assignments. Reopen the room."); return; }
            Players = w.players;
            Owners = (int[])w.owners.Clone();
            Participants = w.participants;
            LobbyRevision = w.revision;
            Connected = true;
            // A follower joining over an already-welcomed host link (create-then-join)
            // must stay Busy until the joined room's lobby frame arrives.
            Busy = pending != null;
            // The server's canStart flag counts only with at least 2 players.
            CanStart = w.canStart && Players >= 2;
            startPending = false;
            listedJoin = false;
            Status = Busy ? "Joining room…"
                : (IsHost ? (CanStart ? "Start when everyone is ready." : "Invite someone to join.")
                    : "Waiting for the host to start.");
        }

        /// <summary>
        /// Accepts the first start only as match 1 and not a rematch, and a rematch only as the
        /// next match number after this client reported the current one done.
        /// </summary>
        void ReceiveMatchStart(MM2OnlineWire w)
        {
            // Starting abandons any join in progress.
            CancelJoin(); Busy = false;
            bool rematch = MatchReady;
            if ((rematch
                ? (!w.rematch || w.match != MatchNumber + 1 || Ended || doneMatch != MatchNumber)
                : (w.rematch || w.match != 1))
                || w.protocol != 3 || w.build != MM2OnlineProtocol.Build
                || w.players != Players || Players < 2 || Players > 4 || w.seed < 0
                || w.first < 0 || w.first > 3 || w.turn != 1 || w.unit != w.first
                || w.side != w.first / 2 || w.aliveMask != 15
                || !ValidCrew(w.crewA) || !ValidCrew(w.crewB)
                || w.owners == null || w.owners.Length != 4)
            { EndWith("The room sent an invalid match setup."); return; }
            // A rematch must keep both crews exactly.
            if (rematch
                && (CrewA[0] != (CarrierKind)w.crewA[0] || CrewA[1] != (CarrierKind)w.crewA[1]
                    || CrewB[0] != (CarrierKind)w.crewB[0] || CrewB[1] != (CarrierKind)w.crewB[1]))
            { EndWith("The room changed crews for the rematch."); return; }
            // The two crews together must hold four distinct carriers.
            var set = new HashSet<int>(w.crewA); set.UnionWith(w.crewB);
            for (int i = 0; i < 4; i++) if (w.owners[i] != Owners[i])
                { EndWith("The room changed teams while starting."); return; }
            // The first unit's owner must match the slot table, and the arena and terrain must
            // pass the same eligibility, support and spacing checks that PickCell uses.
            if (set.Count != 4 || w.owner != Owners[w.first]
                || !Enum.IsDefined(typeof(MM2TerrainKind), w.terrain)
                || !MM2TerrainSelection.OnlineEligible(w.arena, (MM2TerrainKind)w.terrain)
                || !MM2TerrainSelection.Supported(w.arena, (MM2TerrainKind)w.terrain)
                || !MM2Spacing.Fits(MM2TerrainSelection.CellId(w.arena, (MM2TerrainKind)w.terrain),
                    MM2SpacingOption.Uniform30))
            { EndWith("This match setup is not supported by this build."); return; }
            CrewA = new[] { (CarrierKind)w.crewA[0], (CarrierKind)w.crewA[1] };
            CrewB = new[] { (CarrierKind)w.crewB[0], (CarrierKind)w.crewB[1] };
            ArenaId = w.arena;
            Terrain = (MM2TerrainKind)w.terrain;
            Seed = w.seed;
            MatchReady = true;
            CanStart = false;
            OwnRoomListed = false;
            Status = "Starting match…";
            RematchAvoidArena = "";
            MatchNumber = w.match;
            FirstUnit = w.first;
            RematchBy = -1;
            RematchRequested = false;
            RematchStatus = "";
            // A first match is done here; a rematch clears the queue and waits for
            // TryStartRematch.
            if (!rematch) return;
            early.Clear();
            rematchStartPending = true;
        }

        /// <summary>
        /// Runs every Update; it waits until the match is live, ends the session if no duel is
        /// attached, and otherwise hands the restart to the duel once.
        /// </summary>
        void TryStartRematch()
        {
            if (!rematchStartPending || !MatchLive) return;
            if (duel == null) { rematchStartPending = false; EndWith("The rematch could not start: the match is not attached."); return; }
            if (!RematchAssetsReady()) return;
            rematchStartPending = false;
            if (!duel.NetworkRematchStart(out string reason))
                EndWith("The rematch could not start: " + reason);
        }

        bool RematchAssetsReady()
            => true;

        /// <summary>
        /// Like EndWith, but also marks the room list stale.
        /// </summary>
        void Lost(string reason) { EndWith(reason); RoomListStale = true; }

        /// <summary>
        /// Ends the session but keeps the room code and seat; the message goes to both Error and
        /// Status, and the duel hears of it before the link closes.
        /// </summary>
        void EndWith(string message)
        {
            CancelJoin();
            Ended = true;
            rematchStartPending = false;
            RematchRequested = false;
            RematchBy = -1;
            RematchStatus = "";
            CanStart = MatchReady = Busy = Connected = false;
            Error = Status = message;
            if (duel != null) duel.NetworkConnectionLost(message);
            Close();
            OwnRoomListed = false;
        }

        public static bool ValidCrew(CarrierKind[] crew)
            => MM2CrewSelection.ValidCrew(crew);

        /// <summary>
        /// Requires exactly two entries, cast to CarrierKind before the shared crew check.
        /// </summary>
        static bool ValidCrew(int[] crew)
            => crew != null && crew.Length == 2
                && ValidCrew(new[] { (CarrierKind)crew[0], (CarrierKind)crew[1] });


        /// <summary>
        /// Lists every public arena and terrain pair that passes the online checks and picks one
        /// uniformly; with none, it returns false with an empty arena and Standard terrain.
        /// </summary>
        public static bool PickCell(out string arena, out MM2TerrainKind terrain)
        {
            var eligible = new List<KeyValuePair<string, MM2TerrainKind>>();
            foreach (string a in MM2ArenaCatalog.PublicIds)
                foreach (MM2TerrainKind k in MM2TerrainSelection.PublicKinds)
                    if (MM2TerrainSelection.OnlineEligible(a, k)
                        && MM2TerrainSelection.Supported(a, k)
                        && MM2Spacing.Fits(MM2TerrainSelection.CellId(a, k),
                            MM2SpacingOption.Uniform30))
                        eligible.Add(new KeyValuePair<string, MM2TerrainKind>(a, k));
            arena = ""; terrain = MM2TerrainKind.Standard;
            if (eligible.Count == 0) return false;
            var choice = eligible[RandomInt(eligible.Count)];
            arena = choice.Key; terrain = choice.Value; return true;
        }

        /// <summary>
        /// exclusiveMax must be positive; PickCell returns before calling with a count of 0.
        /// </summary>
        static int RandomInt(int exclusiveMax)
        {
            var bytes = new byte[4];
            using (var rng = RandomNumberGenerator.Create())
            {
                // Largest multiple of the range below 2^32, so the remainder
                // carries no bias. The rejected tail is under a millionth of
                // the space for every range this game uses, so it rarely repeats.
                uint bound = uint.MaxValue - uint.MaxValue % (uint)exclusiveMax;
                uint value;
                do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); }
                while (value >= bound);
                // With exclusiveMax 3, bound is uint.MaxValue itself, since it divides by 3, so
                // only that one value is redrawn.
                return (int)(value % (uint)exclusiveMax);
            }
        }

        /// <summary>
        /// Leaving on destroy and on quit sends the leave frame while the link is still open.
        /// </summary>
        void OnDestroy() => LeaveRoom();
        void OnApplicationQuit() => LeaveRoom();
    }
}
