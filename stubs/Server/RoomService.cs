// Stand-in for the game's room service: live rooms of up to four
// players over WebSocket at /rooms (?open=1|0 creates, ?code=X joins), the open-room list at
// GET /rooms/open. The server owns lobby layout, crews, cell and the order of every act.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Moonmail2.Server
{
    public static class RoomService
    {
        const int Protocol = 3;
        const int Capacity = 4;
        // No frame from any member for this long and the room is closed as expired.
        static readonly TimeSpan IdleLimit = TimeSpan.FromSeconds(60);
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        enum Phase { Lobby, Match, Over }

        sealed class Member
        {
            public readonly WebSocket Socket;
            public readonly Channel<string> Out = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
            public Room Room;
            public int Seat = -1;
            public bool Ready;
            public int Done;
            // The saved-match player a room ticket proved, or null.
            public string Player;
            public Member(WebSocket socket) { Socket = socket; }
        }

        sealed class Room
        {
            public string Code;
            public bool Open;
            public readonly Member[] Seats = new Member[Capacity];
            public int[] Owners = { 0, 0, -1, -1 };
            public int Revision;
            public Phase Phase = Phase.Lobby;
            public int Match;
            public int[] CrewA, CrewB;
            public string Arena = "";
            public int Terrain;
            public MM2Teams Teams;
            public int RematchBy = -1;
            public DateTime LastHeard = DateTime.UtcNow;
            public int Players => Seats.Count(m => m != null);
        }

        // One lock guards every room; frames leave through each member's own queue, in order.
        static readonly object gate = new object();
        static readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
        static readonly Random rng = new Random();
        static Timer expiry;

        public static void Map(WebApplication app)
        {
            app.MapGet("/rooms/open", OpenRooms);
            app.Map("/rooms", Connect);
            expiry = new Timer(_ => Expire(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
        }

        static IResult OpenRooms()
        {
            var list = new JsonArray();
            lock (gate)
                foreach (Room r in rooms.Values)
                    if (r.Open && r.Phase == Phase.Lobby)
                        list.Add(new JsonObject { ["code"] = r.Code, ["players"] = r.Players, ["capacity"] = Capacity });
            return Results.Text(new JsonObject { ["rooms"] = list }.ToJsonString(), "application/json");
        }

        static async Task Connect(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            string code = context.Request.Query["code"];
            bool open = context.Request.Query["open"] != "0";
            using (WebSocket socket = await context.WebSockets.AcceptWebSocketAsync())
            {
                var member = new Member(socket) { Player = FriendService.RedeemRoomTicket(context.Request.Query["saved"]) };
                Task sending = Pump(member);
                lock (gate)
                {
                    if (code == null) Create(member, open);
                    else Join(member, code);
                }
                if (member.Room != null) await Receive(member);
                member.Out.Writer.TryComplete();
                await sending;
            }
        }

        static void Create(Member member, bool open)
        {
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => CodeAlphabet[rng.Next(CodeAlphabet.Length)]).ToArray());
            while (rooms.ContainsKey(code));
            var room = new Room { Code = code, Open = open };
            rooms[code] = room;
            Seat(room, member, 0);
            Welcome(room, member);
        }

        static void Join(Member member, string raw)
        {
            string code = MM2OnlineCode.Normalize(raw);
            Room room;
            if (code == null || !rooms.TryGetValue(code, out room))
            { Refuse(member, "not_found", "That room doesn't exist. Check the code."); return; }
            if (room.Phase != Phase.Lobby)
            { Refuse(member, "started", "That room has already started its match."); return; }
            if (room.Players >= Capacity)
            { Refuse(member, "full", "That room is full."); return; }
            int seat = 1;
            while (room.Seats[seat] != null) seat++;
            Seat(room, member, seat);
            Welcome(room, member);
            Changed(room);
        }

        static void Seat(Room room, Member member, int seat)
        {
            member.Room = room;
            member.Seat = seat;
            room.Seats[seat] = member;
            room.LastHeard = DateTime.UtcNow;
            room.Owners = Layout(room);
        }

        static void Welcome(Room room, Member member)
            => Send(member, new JsonObject
            {
                ["t"] = "welcome", ["protocol"] = Protocol, ["build"] = MM2OnlineProtocol.Build,
                ["capacity"] = Capacity, ["seat"] = member.Seat, ["code"] = room.Code, ["open"] = room.Open
            });

        static void Refuse(Member member, string code, string message)
        {
            Send(member, Error(code, message));
            member.Out.Writer.TryComplete();
        }

        // The seat layouts: the host holds both side-0 units below four players, a lone guest
        // holds side 1, two guests share it, and four players hold one unit each.
        static int[] Layout(Room room)
        {
            int[] guests = Enumerable.Range(1, 3).Where(s => room.Seats[s] != null).ToArray();
            switch (guests.Length)
            {
                case 0: return new[] { 0, 0, -1, -1 };
                case 1: return new[] { 0, 0, guests[0], guests[0] };
                case 2: return new[] { 0, 0, guests[0], guests[1] };
                default: return new[] { 0, guests[0], guests[1], guests[2] };
            }
        }

        static void Changed(Room room)
        {
            room.Revision++;
            int players = room.Players;
            var participants = new JsonArray();
            bool allReady = true;
            foreach (Member m in room.Seats)
            {
                if (m == null) continue;
                allReady &= m.Ready;
                participants.Add(new JsonObject
                {
                    ["seat"] = m.Seat, ["team"] = Array.IndexOf(room.Owners, m.Seat) / 2, ["ready"] = m.Ready
                });
            }
            var lobby = new JsonObject
            {
                ["t"] = "lobby", ["phase"] = "lobby", ["capacity"] = Capacity, ["players"] = players,
                ["locked"] = false, ["participants"] = participants, ["owners"] = Ints(room.Owners),
                ["revision"] = room.Revision, ["canStart"] = players >= 2 && allReady
            };
            var mode = new JsonObject { ["t"] = "savedmode", ["saved"] = Saved(room) != null, ["players"] = players };
            Broadcast(room, lobby);
            Broadcast(room, mode);
        }

        static async Task Receive(Member member)
        {
            var buffer = new byte[8192];
            var message = new List<byte>();
            try
            {
                while (member.Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult r = await member.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    message.AddRange(new ArraySegment<byte>(buffer, 0, r.Count));
                    if (!r.EndOfMessage) continue;
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message.Clear();
                    if (r.MessageType != WebSocketMessageType.Text) continue;
                    lock (gate) if (member.Room != null) Handle(member, text);
                    if (member.Room == null) break;
                }
            }
            catch (Exception) { }
            // A bare disconnect means the same as leave.
            lock (gate) if (member.Room != null) Leave(member);
        }

        static async Task Pump(Member member)
        {
            try
            {
                ChannelReader<string> reader = member.Out.Reader;
                while (await reader.WaitToReadAsync())
                    while (reader.TryRead(out string text))
                        await member.Socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)),
                            WebSocketMessageType.Text, true, CancellationToken.None);
                if (member.Socket.State == WebSocketState.Open || member.Socket.State == WebSocketState.CloseReceived)
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                        await member.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token);
            }
            catch (Exception) { }
        }

        static void Handle(Member member, string text)
        {
            JsonObject frame;
            try { frame = JsonNode.Parse(text) as JsonObject; }
            catch (Exception) { return; }
            if (frame == null) return;
            Room room = member.Room;
            room.LastHeard = DateTime.UtcNow;
            switch (Str(frame, "t"))
            {
                case "ping": Send(member, new JsonObject { ["t"] = "pong", ["n"] = Int(frame, "n", 0) }); break;
                case "hello": Hello(member, frame); break;
                case "teams": SetTeams(member, frame); break;
                case "start": Start(member, frame); break;
                case "act": Act(member, frame); break;
                case "done": Done(member, frame); break;
                case "rematch": Rematch(member, frame); break;
                case "leave": Leave(member); break;
            }
        }

        static void Hello(Member member, JsonObject frame)
        {
            if (Int(frame, "build", -1) != MM2OnlineProtocol.Build)
            {
                Send(member, Error("build", "This room needs the same Moon Mail version."));
                Leave(member);
                return;
            }
            if (member.Ready) return;
            member.Ready = true;
            if (member.Room.Phase == Phase.Lobby) Changed(member.Room);
        }

        static void SetTeams(Member member, JsonObject frame)
        {
            Room room = member.Room;
            int[] owners = Ints(frame, "owners");
            if (member.Seat != 0 || room.Phase != Phase.Lobby || room.Players != Capacity || owners == null
                || owners.Length != Capacity || owners.Distinct().Count() != Capacity
                || owners.Any(s => s < 0 || s >= Capacity || room.Seats[s] == null)
                || (owners[0] != 0 && owners[1] != 0))
            { Send(member, Error("teams", "Those teams can't be used.")); return; }
            room.Owners = owners;
            Changed(room);
        }

        static void Start(Member member, JsonObject frame)
        {
            Room room = member.Room;
            if (member.Seat != 0) { Send(member, Error("not_host", "Only the host can start.")); return; }
            if (room.Phase != Phase.Lobby) { Send(member, Error("started", "The match has already started.")); return; }
            if (Int(frame, "revision", -1) != room.Revision)
            { Send(member, Error("changed", "The room changed. Check the teams and start again.")); return; }
            if (room.Players < 2 || room.Seats.Any(m => m != null && !m.Ready))
            { Send(member, Error("not_ready", "Wait until everyone has joined.")); return; }
            // Two crews of the selectable cast, four kinds in all.
            CarrierKind[] a = MM2CrewSelection.RandomPair(rng, k => true);
            CarrierKind[] b = a == null ? null : MM2CrewSelection.RandomPair(rng, k => Array.IndexOf(a, k) < 0);
            string avoid = Str(frame, "avoidArena");
            if (b == null || !MM2CrewSelection.ValidCrew(a) || !MM2CrewSelection.ValidCrew(b)
                || !Deal(room, avoid, avoid.Length > 0 ? Int(frame, "avoidTerrain", -1) : -1))
            { Send(member, Error("setup", "The room could not deal a match.")); return; }
            // Two different ticket holders get a saved match instead of a live one.
            Member[] pair = Saved(room);
            string match = pair == null ? null : FriendService.CreateRoomMatch(pair[0].Player, pair[1].Player);
            if (match != null)
            {
                room.Open = false;
                for (int s = 0; s < 2; s++)
                    Send(pair[s], new JsonObject { ["t"] = "saved", ["match"] = match, ["seat"] = s, ["code"] = room.Code });
                return;
            }
            room.CrewA = a.Select(k => (int)k).ToArray();
            room.CrewB = b.Select(k => (int)k).ToArray();
            room.Match = 1;
            room.Open = false;
            Begin(room, false);
        }

        // Host first, then the guest, when the room is two players who each proved a different saved-match player.
        static Member[] Saved(Room room)
        {
            Member[] pair = room.Seats.Where(m => m != null).ToArray();
            return pair.Length == 2 && pair[0].Player != null && pair[1].Player != null && pair[0].Player != pair[1].Player
                ? pair : null;
        }

        // A cell every build can play online, other than the one asked to avoid when another exists.
        static bool Deal(Room room, string avoidArena, int avoidTerrain)
        {
            var cells = new List<KeyValuePair<string, MM2TerrainKind>>();
            foreach (string arena in MM2ArenaCatalog.PublicIds)
                foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
                    if (MM2TerrainSelection.OnlineEligible(arena, kind) && MM2TerrainSelection.Supported(arena, kind)
                        && MM2Spacing.Fits(MM2TerrainSelection.CellId(arena, kind), MM2SpacingOption.Uniform30))
                        cells.Add(new KeyValuePair<string, MM2TerrainKind>(arena, kind));
            var fresh = cells.Where(c => c.Key != avoidArena || (int)c.Value != avoidTerrain).ToList();
            if (fresh.Count > 0) cells = fresh;
            if (cells.Count == 0) return false;
            var cell = cells[rng.Next(cells.Count)];
            room.Arena = cell.Key;
            room.Terrain = (int)cell.Value;
            return true;
        }

        static void Begin(Room room, bool rematch)
        {
            int first = rng.Next(Capacity);
            room.Phase = Phase.Match;
            room.RematchBy = -1;
            room.Teams = new MM2Teams(2, room.Players);
            room.Teams.StartAt(first);
            Broadcast(room, new JsonObject
            {
                ["t"] = "start", ["protocol"] = Protocol, ["build"] = MM2OnlineProtocol.Build, ["rematch"] = rematch,
                ["match"] = room.Match, ["players"] = room.Players, ["seed"] = rng.Next(int.MaxValue),
                ["first"] = first, ["turn"] = 1, ["unit"] = first, ["side"] = first / 2, ["aliveMask"] = 15,
                ["crewA"] = Ints(room.CrewA), ["crewB"] = Ints(room.CrewB), ["owners"] = Ints(room.Owners),
                ["owner"] = room.Owners[first], ["arena"] = room.Arena, ["terrain"] = room.Terrain
            });
        }

        static void Act(Member member, JsonObject frame)
        {
            Room room = member.Room;
            string kind = Str(frame, "k");
            int unit = Int(frame, "unit", -1);
            if (room.Phase == Phase.Lobby || Int(frame, "match", -1) != room.Match)
            { Send(member, Error("match", "That move belongs to another match.")); return; }
            // A desync names the sender's active unit, which it may not own.
            if (kind != "desync" && (unit < 0 || unit >= Capacity || room.Owners[unit] != member.Seat))
            { Send(member, Error("seat", "That carrier belongs to another player.")); return; }
            JsonObject cursor = null;
            if (kind == "end" && (cursor = Cursor(room, frame)) == null)
            { Broadcast(room, Error("turn", "The turn order went wrong. Match stopped.")); return; }
            frame["from"] = member.Seat;
            Broadcast(room, frame);
            Send(member, new JsonObject { ["t"] = "ack", ["seq"] = Int(frame, "seq", 0) });
            if (kind == "desync") { Close(room, "desync"); return; }
            // The cursor follows its end in every member's queue, never ahead of it.
            if (cursor != null) Broadcast(room, cursor);
        }

        // Checks an end against the server's own turn queue and advances it; null when they disagree.
        static JsonObject Cursor(Room room, JsonObject frame)
        {
            MM2Teams teams = room.Teams;
            int[] ints = Ints(frame, "i");
            int over = Int(frame, "over", 0), next = Int(frame, "next", -1), side = Int(frame, "side", -1);
            if (room.Phase != Phase.Match || ints == null || ints.Length != 6 || Int(frame, "turn", -1) != teams.Turn
                || Int(frame, "unit", -1) != teams.ActiveUnit || ints[3] < 0 || ints[3] > 15) return null;
            for (int u = 0; u < Capacity; u++) if ((ints[3] & (1 << u)) == 0 && teams.Alive(u)) teams.KnockOut(u);
            if (over == 1) room.Phase = Phase.Over;
            else if (!teams.Advance() || teams.ActiveUnit != ints[0] || teams.Turn != next || teams.ActiveSide != side) return null;
            int unit = over == 1 ? ints[0] : teams.ActiveUnit;
            if (unit < 0 || unit >= Capacity) return null;
            return new JsonObject
            {
                ["t"] = "turn", ["match"] = room.Match, ["turn"] = next, ["unit"] = unit, ["side"] = side,
                ["owner"] = room.Owners[unit], ["aliveMask"] = ints[3], ["phase"] = over == 1 ? "over" : "match"
            };
        }

        static void Done(Member member, JsonObject frame)
        {
            Room room = member.Room;
            if (room.Phase == Phase.Lobby || Int(frame, "match", -1) != room.Match) return;
            member.Done = room.Match;
            TryRematch(room);
        }

        // One request is enough; the rematch starts once every present seat has reported done.
        static void Rematch(Member member, JsonObject frame)
        {
            Room room = member.Room;
            if (room.Phase == Phase.Lobby || Int(frame, "match", -1) != room.Match || member.Done != room.Match
                || room.RematchBy >= 0) return;
            room.RematchBy = member.Seat;
            Broadcast(room, new JsonObject { ["t"] = "rematch", ["match"] = room.Match, ["by"] = member.Seat });
            TryRematch(room);
        }

        static void TryRematch(Room room)
        {
            if (room.RematchBy < 0 || room.Seats.Any(m => m != null && m.Done != room.Match)) return;
            Deal(room, room.Arena, room.Terrain);
            room.Match++;
            Begin(room, true);
        }

        static void Leave(Member member)
        {
            Room room = member.Room;
            member.Room = null;
            member.Out.Writer.TryComplete();
            if (room == null || room.Seats[member.Seat] != member) return;
            room.Seats[member.Seat] = null;
            if (room.Phase != Phase.Lobby) { Close(room, "a player left"); return; }
            if (member.Seat == 0) { Close(room, "host left"); return; }
            room.Owners = Layout(room);
            Changed(room);
        }

        static void Close(Room room, string reason)
        {
            rooms.Remove(room.Code);
            Broadcast(room, new JsonObject { ["t"] = "closed", ["reason"] = reason });
            // The members hang up themselves once they have read why: a socket closed at once can
            // reach a game's match before the frame that explains it.
            for (int s = 0; s < Capacity; s++)
            {
                Member m = room.Seats[s];
                if (m == null) continue;
                room.Seats[s] = null;
                m.Room = null;
            }
        }

        static void Expire()
        {
            lock (gate)
                foreach (Room room in rooms.Values.ToList())
                    if (DateTime.UtcNow - room.LastHeard > IdleLimit) Close(room, "expired");
        }

        static JsonObject Error(string code, string message)
            => new JsonObject { ["t"] = "error", ["code"] = code, ["message"] = message };

        static void Broadcast(Room room, JsonObject frame)
        {
            string text = frame.ToJsonString();
            foreach (Member m in room.Seats) if (m != null) m.Out.Writer.TryWrite(text);
        }

        static void Send(Member member, JsonObject frame) => member.Out.Writer.TryWrite(frame.ToJsonString());

        static JsonArray Ints(int[] values) => new JsonArray(values.Select(v => (JsonNode)v).ToArray());

        static string Str(JsonObject o, string key)
        {
            try { return o[key]?.GetValue<string>() ?? ""; }
            catch (Exception) { return ""; }
        }

        static int Int(JsonObject o, string key, int fallback)
        {
            try { return o[key] is JsonValue v && v.TryGetValue(out int n) ? n : fallback; }
            catch (Exception) { return fallback; }
        }

        static int[] Ints(JsonObject o, string key)
        {
            if (!(o[key] is JsonArray a)) return null;
            var values = new int[a.Count];
            for (int n = 0; n < a.Count; n++)
                if (!(a[n] is JsonValue v) || !v.TryGetValue(out values[n])) return null;
            return values;
        }
    }
}
