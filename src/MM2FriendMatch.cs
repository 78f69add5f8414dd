/*
 * Turns server payloads, already decoded into string-keyed dictionaries, into plain match objects,
 * and formats timestamps into short labels for display. Each class has a static From that returns
 * null when the input is not a dictionary, and most also return null when a required field is
 * missing or malformed. MM2FriendMatch.From builds a snapshot and a last turn from nested objects,
 * and the last turn in turn holds a command and a before-snapshot. Callers should run Problem on a
 * parsed match before CrewKinds, because CrewKinds assumes the crews that Problem validates.
 * MM2FriendTime accepts stamps in either seconds or milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Moonmail2 {

    /// <summary>Compact post-resolution image of a match.</summary>
    public sealed class MM2FriendSnapshot {
        /// <summary>
        /// Fixed unit count that sizes every per-unit array; From rejects a snapshot whose units
        /// array has any other length.
        /// </summary>
        public const int Units = 4;
        /// <summary>
        /// AliveMask holds one bit per unit index, and Alive tests bit 1 &lt;&lt; unit; for
        /// example, a mask of 5 means units 0 and 2 are alive.
        /// </summary>
        public int Turn, Unit, AliveMask;
        public readonly int[] XBits = new int[Units], YBits = new int[Units], HpBits = new int[Units], Floor = new int[Units];
        public readonly int[] AngleBits = new int[Units], PowerBits = new int[Units], DragSpeedBits = new int[Units];
        public int WindLevel;
        public int WindBits;
        /// <summary>
        /// Both stay -1 unless the payload's cursor array has exactly two entries.
        /// </summary>
        public int Cursor0 = -1, Cursor1 = -1;
        public int Shots;
        public bool Over;
        /// <summary>
        /// -1 when the payload has no winner, because it is read with that default.
        /// </summary>
        public int Winner = -1;
        public int Columns, Rows, TerrainHash;
        public string TerrainEnc = "", TerrainRuns = "";
        /// <summary>
        /// Keeps the source dictionary as parsed, including keys this class does not read.
        /// </summary>
        public Dictionary<string, object> Raw;

        public bool Alive(int unit) { return (AliveMask & (1 << unit)) != 0; }

        /// <summary>
        /// Returns null for a non-dictionary, a schema other than "mm2s1", a units array that is
        /// missing or not four long, or a missing terrain object; a missing or wrongly sized aim
        /// array is tolerated.
        /// </summary>
        public static MM2FriendSnapshot From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null || MM2FriendJson.Str(d, "schema", "") != "mm2s1") return null;
            var s = new MM2FriendSnapshot { Raw = d };
            s.Turn = MM2FriendJson.Int(d, "turn"); s.Unit = MM2FriendJson.Int(d, "unit"); s.AliveMask = MM2FriendJson.Int(d, "aliveMask");
            var c = MM2FriendJson.IntArray(d, "cursor");
            if (c != null && c.Length == 2) { s.Cursor0 = c[0]; s.Cursor1 = c[1]; }
            s.WindLevel = MM2FriendJson.Int(d, "windLevel"); s.WindBits = MM2FriendJson.Bits(d, "windBits");
            s.Shots = MM2FriendJson.Int(d, "shots"); s.Over = MM2FriendJson.Bool(d, "over");
            s.Winner = MM2FriendJson.Int(d, "winner", -1);
            var units = MM2FriendJson.Arr(d, "units");
            var aim = MM2FriendJson.Arr(d, "aim");
            if (units == null || units.Count != Units) return null;
            for (int u = 0; u < Units; u++) {
                s.XBits[u] = MM2FriendJson.Bits(units[u], "xBits");
                s.YBits[u] = MM2FriendJson.Bits(units[u], "yBits");
                s.HpBits[u] = MM2FriendJson.Bits(units[u], "hpBits");
                s.Floor[u] = MM2FriendJson.Int(units[u], "floor", -1);
                // The aim defaults are written before the aim lookup, so without a usable aim
                // array every unit gets angle 45, power 80 and drag speed -1 in bit form.
                s.AngleBits[u] = MM2OnlineBits.Of(45f);
                s.PowerBits[u] = MM2OnlineBits.Of(80f);
                s.DragSpeedBits[u] = MM2OnlineBits.Of(-1f);
                if (aim != null && aim.Count == Units) {
                    s.AngleBits[u] = MM2FriendJson.Bits(aim[u], "angleBits", s.AngleBits[u]);
                    s.PowerBits[u] = MM2FriendJson.Bits(aim[u], "powerBits", s.PowerBits[u]);
                    // Uses a presence check rather than a default argument, so a missing
                    // dragSpeedBits key always becomes the bit form of -1.
                    s.DragSpeedBits[u] = MM2FriendJson.Has(aim[u], "dragSpeedBits") ? MM2FriendJson.Bits(aim[u], "dragSpeedBits") : MM2OnlineBits.Of(-1f);
                }
            }
            // Terrain is checked only after the units loop, so a snapshot can fill its unit arrays
            // and still be rejected here.
            var t = MM2FriendJson.Obj(d, "terrain");
            if (t == null) return null;
            s.Columns = MM2FriendJson.Int(t, "columns"); s.Rows = MM2FriendJson.Int(t, "rows");
            s.TerrainEnc = MM2FriendJson.Str(t, "enc", ""); s.TerrainRuns = MM2FriendJson.Str(t, "runs", "");
            s.TerrainHash = MM2FriendJson.Bits(t, "hash");
            return s;
        }
    }

    /// <summary>The authored part of one turn.</summary>
    public sealed class MM2FriendCommand {
        public readonly List<int> MovesBits = new List<int>();
        public int XBits, YBits, AngleBits, PowerBits, DragSpeedBits;
        public int OriginXBits, OriginYBits, VelocityXBits, VelocityYBits;
        public int WindBits;

        /// <summary>
        /// Writes the same keys that From reads; origin and velocity go out as two-element arrays,
        /// which From requires when it parses them back.
        /// </summary>
        public Dictionary<string, object> ToJson() {
            var d = new Dictionary<string, object>();
            d["movesBits"] = MovesBits.ToArray();
            d["xBits"] = XBits; d["yBits"] = YBits; d["angleBits"] = AngleBits; d["powerBits"] = PowerBits; d["dragSpeedBits"] = DragSpeedBits;
            d["originBits"] = new[] { OriginXBits, OriginYBits };
            d["velocityBits"] = new[] { VelocityXBits, VelocityYBits };
            d["windBits"] = WindBits;
            return d;
        }

        /// <summary>
        /// Returns null unless originBits and velocityBits are both present with exactly two
        /// entries each; movesBits is optional and leaves the list empty, and a missing
        /// dragSpeedBits becomes the bit form of -1.
        /// </summary>
        public static MM2FriendCommand From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            var c = new MM2FriendCommand();
            var moves = MM2FriendJson.IntArray(d, "movesBits");
            if (moves != null) c.MovesBits.AddRange(moves);
            c.XBits = MM2FriendJson.Bits(d, "xBits"); c.YBits = MM2FriendJson.Bits(d, "yBits");
            c.AngleBits = MM2FriendJson.Bits(d, "angleBits"); c.PowerBits = MM2FriendJson.Bits(d, "powerBits");
            c.DragSpeedBits = MM2FriendJson.Has(d, "dragSpeedBits") ? MM2FriendJson.Bits(d, "dragSpeedBits") : MM2OnlineBits.Of(-1f);
            var origin = MM2FriendJson.IntArray(d, "originBits"); var v = MM2FriendJson.IntArray(d, "velocityBits");
            if (origin == null || origin.Length != 2 || v == null || v.Length != 2) return null;
            c.OriginXBits = origin[0]; c.OriginYBits = origin[1]; c.VelocityXBits = v[0]; c.VelocityYBits = v[1];
            c.WindBits = MM2FriendJson.Bits(d, "windBits");
            return c;
        }
    }

    /// <summary>The last completed turn: command, before-snapshot and its outcome.</summary>
    public sealed class MM2FriendLastTurn {
        /// <summary>
        /// Seat is -1 when absent; the other ints use the reader's plain default.
        /// </summary>
        public int Turn, Unit, Seat, FromVersion, ToVersion;
        public string CommandId = "";
        public MM2FriendCommand Command;
        public MM2FriendSnapshot Before;
        public Dictionary<string, object> Outcome;

        /// <summary>
        /// Reports a shot when there is no outcome at all, or when the outcome omits fired, since
        /// the default is true; it is false only when the outcome says so.
        /// </summary>
        public bool Fired { get { return Outcome == null || MM2FriendJson.Bool(Outcome, "fired", true); } }

        /// <summary>
        /// Never rejects a dictionary, so Command or Before can be null here when their nested
        /// objects fail their own From checks.
        /// </summary>
        public static MM2FriendLastTurn From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            return new MM2FriendLastTurn {
                Turn = MM2FriendJson.Int(d, "turn"), Unit = MM2FriendJson.Int(d, "unit"), Seat = MM2FriendJson.Int(d, "seat", -1),
                FromVersion = MM2FriendJson.Int(d, "fromVersion"), ToVersion = MM2FriendJson.Int(d, "toVersion"),
                CommandId = MM2FriendJson.Str(d, "commandId", ""), Command = MM2FriendCommand.From(MM2FriendJson.Obj(d, "command")),
                Before = MM2FriendSnapshot.From(MM2FriendJson.Obj(d, "before")), Outcome = MM2FriendJson.Obj(d, "outcome"),
            };
        }
    }

    /// <summary>One authoritative live match state, optionally including my private setup.</summary>
    public sealed class MM2FriendMatch {
        /// <summary>
        /// Arena is filled only from the setup object, so it stays empty when a match carries no
        /// setup.
        /// </summary>
        public string Id = "", Rules = "", Resolver = "", Phase = "", Arena = "";
        public long CreatedAt, UpdatedAt;
        /// <summary>
        /// You is this device's seat, 0 or 1, and -1 when absent; Problem rejects any other value.
        /// </summary>
        public int You = -1, Version, Turn, Unit, Side, Owner;
        public int Terrain, Seed, First;
        /// <summary>
        /// Stay empty until a setup object supplies them; Problem requires exactly two entries in
        /// each.
        /// </summary>
        public int[] CrewA = new int[0], CrewB = new int[0];
        /// <summary>
        /// Default seat map gives units 0 and 1 to seat 0 and units 2 and 3 to seat 1; Problem
        /// accepts only this exact layout.
        /// </summary>
        public int[] Owners = new[] { 0, 0, 1, 1 };
        /// <summary>
        /// Indexed by seat and filled from the players array; an empty entry makes Opponent show
        /// the generic name.
        /// </summary>
        public string[] Callsigns = { "", "" };
        public int SeenYou, SeenOpponent;
        public bool YourTurn, RematchYou, RematchOpponent;
        public string RematchNext = "";
        public int Winner = -1;
        public string EndReason = "";
        public MM2FriendSnapshot State;
        public MM2FriendLastTurn Last;

        public bool Over { get { return Phase == "over"; } }
        /// <summary>
        /// Any You other than 0, including -1, yields seat 0.
        /// </summary>
        public int OpponentSeat { get { return You == 0 ? 1 : 0; } }
        public string Opponent {
            get { var c = Callsigns[OpponentSeat]; return string.IsNullOrEmpty(c) ? "Your friend" : c; }
        }
        /// <summary>
        /// Returns an empty string when this device holds no seat, rather than indexing with -1.
        /// </summary>
        public string Yours { get { return You == 0 || You == 1 ? Callsigns[You] : ""; } }

        /// <summary>
        /// Returns null without an id. Last is null both when "last" is explicitly null and when
        /// its parse fails. Player entries whose seat is not 0 or 1 are skipped, and a setup
        /// without owners keeps the default seat map.
        /// </summary>
        public static MM2FriendMatch From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            var m = new MM2FriendMatch {
                Id = MM2FriendJson.Str(d, "id", ""), Rules = MM2FriendJson.Str(d, "rules", ""), Resolver = MM2FriendJson.Str(d, "resolver", ""), Phase = MM2FriendJson.Str(d, "phase", ""), CreatedAt = MM2FriendJson.Long(d, "createdAt"), UpdatedAt = MM2FriendJson.Long(d, "updatedAt"),
                You = MM2FriendJson.Int(d, "you", -1), Version = MM2FriendJson.Int(d, "version"), Turn = MM2FriendJson.Int(d, "turn"), Unit = MM2FriendJson.Int(d, "unit"), Side = MM2FriendJson.Int(d, "side"), Owner = MM2FriendJson.Int(d, "owner"),
                YourTurn = MM2FriendJson.Bool(d, "yourTurn"), Winner = MM2FriendJson.Int(d, "winner", -1), EndReason = MM2FriendJson.Str(d, "endReason", ""),
                State = MM2FriendSnapshot.From(MM2FriendJson.Obj(d, "state")),
                Last = MM2FriendJson.IsNull(d, "last") ? null : MM2FriendLastTurn.From(MM2FriendJson.Obj(d, "last")),
            };
            var players = MM2FriendJson.Arr(d, "players");
            if (players != null)
                foreach (var pp in players) {
                    int seat = MM2FriendJson.Int(pp, "seat", -1);
                    if (seat == 0 || seat == 1) m.Callsigns[seat] = MM2FriendJson.Str(pp, "callsign", "");
                }
            var setup = MM2FriendJson.Obj(d, "setup");
            if (setup != null) {
                m.Arena = MM2FriendJson.Str(setup, "arena", ""); m.Terrain = MM2FriendJson.Int(setup, "terrain"); m.Seed = MM2FriendJson.Int(setup, "seed"); m.First = MM2FriendJson.Int(setup, "first");
                m.CrewA = MM2FriendJson.IntArray(setup, "crewA") ?? new int[0]; m.CrewB = MM2FriendJson.IntArray(setup, "crewB") ?? new int[0];
                m.Owners = MM2FriendJson.IntArray(setup, "owners") ?? m.Owners;
            }
            var seen = MM2FriendJson.Obj(d, "seen");
            if (seen != null) { m.SeenYou = MM2FriendJson.Int(seen, "you"); m.SeenOpponent = MM2FriendJson.Int(seen, "opponent"); }
            var rematch = MM2FriendJson.Obj(d, "rematch");
            if (rematch != null) { m.RematchYou = MM2FriendJson.Bool(rematch, "you"); m.RematchOpponent = MM2FriendJson.Bool(rematch, "opponent"); m.RematchNext = MM2FriendJson.Str(rematch, "next", ""); }
            return string.IsNullOrEmpty(m.Id) ? null : m;
        }

        /// <summary>Nonblank when this device cannot safely present/play the match; the text
        /// is ready to show to the player.</summary>
        public string Problem() {
            // Checks run in order and the first failure wins. The crew length check comes before
            // the index reads, and the enum checks come before the casts, so each later check only
            // sees values the earlier ones accepted.
            if (You != 0 && You != 1) return "This match does not include this device.";
            if (State == null) return "The saved match state is missing.";
            if (CrewA.Length != 2 || CrewB.Length != 2)
                return "The match crews are invalid.";
            // An undefined carrier number gets its own message here, before the pair-level
            // ValidCrew check can report the crew as invalid.
            foreach (var k in CrewA) if (!Enum.IsDefined(typeof(CarrierKind), k)) return "This match uses a carrier this build does not have.";
            foreach (var k in CrewB) if (!Enum.IsDefined(typeof(CarrierKind), k)) return "This match uses a carrier this build does not have.";
            if (!MM2CrewSelection.ValidCrew(new[] { (CarrierKind)CrewA[0], (CarrierKind)CrewA[1] }) ||
                !MM2CrewSelection.ValidCrew(new[] { (CarrierKind)CrewB[0], (CarrierKind)CrewB[1] }))
                return "The match crews are invalid.";
            // Short-circuit order makes sure the two selection calls only ever receive a defined
            // terrain value.
            if (!Enum.IsDefined(typeof(MM2TerrainKind), Terrain) ||
                !MM2TerrainSelection.OnlineEligible(Arena, (MM2TerrainKind)Terrain) ||
                !MM2TerrainSelection.Supported(Arena, (MM2TerrainKind)Terrain))
                return "This match uses an arena this build does not have. Update Moon Mail to play it.";
            if (Owners == null || Owners.Length != 4 || Owners[0] != 0 || Owners[1] != 0 ||
                Owners[2] != 1 || Owners[3] != 1)
                return "The match seats are invalid.";
            // The opening carrier is a unit index and must fall within the four units.
            if (First < 0 || First > 3) return "The opening carrier is invalid.";
            // An empty resolver is accepted; any non-empty value other than "mm2r-1" asks the
            // player to update.
            if (!string.IsNullOrEmpty(Resolver) && Resolver != "mm2r-1")
                return "This match needs a newer Moon Mail. Update to keep playing.";
            return null;
        }

        /// <summary>
        /// Side 0 selects CrewA and every other value selects CrewB; both are read as two-entry
        /// arrays, so this throws if Problem has not first confirmed their lengths.
        /// </summary>
        public CarrierKind[] CrewKinds(int side) {
            var s = side == 0 ? CrewA : CrewB;
            return new[] { (CarrierKind)s[0], (CarrierKind)s[1] };
        }
    }

    /// <summary>Lightweight list entry for a match.</summary>
    public sealed class MM2FriendMatchSummary {
        /// <summary>
        /// Unseen is derived in From rather than read directly, because the payload may send it as
        /// a flag or as a count.
        /// </summary>
        public bool YourTurn, Unseen;
        public int Turn, Version;
        public long UpdatedAt;
        public bool Online { get { return Origin == "online"; } }
        private string openAction, quitAction;
        /// <summary>
        /// Both action strings are built on first read and then cached, so changing Id afterwards
        /// does not change them.
        /// </summary>
        public string OpenAction { get { return openAction ?? (openAction = "match:" + Id); } }
        public string QuitAction { get { return quitAction ?? (quitAction = "quit:" + Id); } }

        public string Id = "", Opponent = "", Phase = "", Next = "", Origin = "";
        public int Winner = -1, You = -1;

        public bool Over { get { return Phase == "over"; } }
        /// <summary>Your turn is group 0; waiting 1; over 2.</summary>
        public int Group { get { return Over ? 2 : (YourTurn ? 0 : 1); } }

        /// <summary>
        /// Returns null without an id; a missing opponent object or callsign falls back to "Your
        /// friend".
        /// </summary>
        public static MM2FriendMatchSummary From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            var m = new MM2FriendMatchSummary {
                Id = MM2FriendJson.Str(d, "id", ""), Opponent = MM2FriendJson.Str(MM2FriendJson.Obj(d, "opponent"), "callsign", ""), Phase = MM2FriendJson.Str(d, "phase", ""),
                YourTurn = MM2FriendJson.Bool(d, "yourTurn"), Turn = MM2FriendJson.Int(d, "turn"), Version = MM2FriendJson.Int(d, "version"),
                UpdatedAt = MM2FriendJson.Long(d, "updatedAt"), Winner = MM2FriendJson.Int(d, "winner", -1), You = MM2FriendJson.Int(d, "you", -1),
                Next = MM2FriendJson.Str(d, "next", ""), Origin = MM2FriendJson.Str(d, "origin", ""),
            };
            // The key must be present, and then it counts as unseen if it reads as true or as a
            // number above zero, covering both payload forms.
            m.Unseen = MM2FriendJson.Has(d, "unseen") && (MM2FriendJson.Bool(d, "unseen") || MM2FriendJson.Long(d, "unseen") > 0);
            if (string.IsNullOrEmpty(m.Opponent)) m.Opponent = "Your friend";
            return string.IsNullOrEmpty(m.Id) ? null : m;
        }
    }

    /// <summary>
    /// Parsed invite record; the id prefers inviteId and falls back to id.
    /// </summary>
    public sealed class MM2FriendInvite {
        public string Id = "", Url = "", AppUrl = "";
        /// <summary>
        /// Defaults to "open" both here and when the payload omits status.
        /// </summary>
        public string Status = "open";
        public long ExpiresAt, CreatedAt;

        public static MM2FriendInvite From(object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            var i = new MM2FriendInvite {
                Id = MM2FriendJson.Str(d, "inviteId", MM2FriendJson.Str(d, "id", "")), Url = MM2FriendJson.Str(d, "url", ""), AppUrl = MM2FriendJson.Str(d, "appUrl", ""),
                Status = MM2FriendJson.Str(d, "status", "open"), ExpiresAt = MM2FriendJson.Long(d, "expiresAt"), CreatedAt = MM2FriendJson.Long(d, "createdAt"),
            };
            // The whole invite is discarded unless its id passes the link id check.
            return MM2FriendLinks.ValidId(i.Id) ? i : null;
        }
    }

    /// <summary>Everything the invite page may show about a link someone is about to open.</summary>
    public sealed class MM2FriendInviteInfo {
        public string Id = "";
        public string Status = "";
        public string Host = "";
        public string You = "";
        public string MatchId = "";

        public bool Open { get { return Status == "open"; } }

        /// <summary>
        /// The id comes from the caller, not the payload, and a dictionary is never rejected, so
        /// every other field may be empty.
        /// </summary>
        public static MM2FriendInviteInfo From(string id, object o) {
            var d = o as Dictionary<string, object>;
            if (d == null) return null;
            return new MM2FriendInviteInfo {
                Id = id, Status = MM2FriendJson.Str(d, "status", ""),
                Host = MM2FriendJson.Str(MM2FriendJson.Obj(d, "host"), "callsign", ""),
                You = MM2FriendJson.Str(d, "you", ""), MatchId = MM2FriendJson.Str(d, "matchId", ""),
            };
        }
    }

    /// <summary>Display-only time words.</summary>
    public static class MM2FriendTime {
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, computed from the current clock.
        /// </summary>
        public static long NowMs { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; } }

        /// <summary>
        /// Values below 100000000000 are taken as seconds and scaled to milliseconds, so 5000
        /// becomes 5000000; zero or negative values map to 0, which callers treat as unknown.
        /// </summary>
        public static long ToMs(long stamp) { return stamp <= 0 ? 0L : (stamp < 100000000000L ? stamp * 1000L : stamp); }

        /// <summary>
        /// A future stamp is clamped to zero elapsed seconds and reads as "just now". For example,
        /// 7200 seconds ago gives 7200 / 3600 = 2, so "2 hours ago"; minutes are never pluralised
        /// and always read "min ago".
        /// </summary>
        public static string Ago(long stamp, long nowMs) {
            long ms = ToMs(stamp);
            if (ms <= 0) return "";
            long sec = Math.Max(0L, (nowMs - ms) / 1000L);
            if (sec < 60) return "just now";
            if (sec < 3600) return (sec / 60).ToString() + " min ago";
            if (sec < 86400) { long h = sec / 3600; return h.ToString() + (h == 1 ? " hour ago" : " hours ago"); }
            long d = sec / 86400; return d.ToString() + (d == 1 ? " day ago" : " days ago");
        }

        /// <summary>
        /// A stamp at or before now reads "expired". Under an hour, the minute count is raised to
        /// at least 1, so 30 seconds left gives "expires in 1 min"; 90000 seconds left gives 90000
        /// / 86400 = 1, so "expires in 1 day".
        /// </summary>
        public static string Until(long stamp, long nowMs) {
            long ms = ToMs(stamp);
            if (ms <= 0) return "";
            long sec = (ms - nowMs) / 1000L;
            if (sec <= 0) return "expired";
            if (sec < 3600) return "expires in " + Math.Max(1L, sec / 60).ToString() + " min";
            if (sec < 86400) { long h = sec / 3600; return "expires in " + h.ToString() + (h == 1 ? " hour" : " hours"); }
            long d = sec / 86400; return "expires in " + d.ToString() + (d == 1 ? " day" : " days");
        }

        /// <summary>
        /// Formats with the invariant culture, so the digits do not change with the device's locale
        /// settings.
        /// </summary>
        public static string Invariant(long v) { return v.ToString(CultureInfo.InvariantCulture); }
    }
}
