// Stand-in for the game's saved-match service, on the rooms' origin:
// devices and their bearer tokens, invites, matches and their list, turns resolved by the game's
// own duel (FriendResolver), recaps, resign, rematch, seen, presence, room and live tickets, push
// targets (recorded, never delivered) and moving to another device. State lives in memory.
// JSON goes through the game's own reader and writer (MM2FriendJson), so both ends read alike.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Moonmail2.Friend;

namespace Moonmail2.Server
{
    public static class FriendService
    {
        const int MaxOpenInvites = 5;
        const long InviteLifeMs = 7L * 24 * 3600 * 1000;
        const long TransferLifeMs = 15L * 60 * 1000;
        const long TicketLifeMs = 60L * 1000;
        const long RoomTicketLifeMs = 10L * 60 * 1000;
        const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        const string CodeAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        sealed class Account
        {
            public string Id, Callsign, Device;
            public bool Visible;
            public long VisibleUntil;
            public Dictionary<string, object> Push;
        }

        sealed class Device
        {
            public string Id, Account, TokenHash;
            public bool Revoked;
        }

        sealed class Invite
        {
            public string Id, Host, Guest = "", Match = "", Status = "open";
            public long CreatedAt, ExpiresAt;
        }

        sealed class Receipt
        {
            public int Version;
            public object Outcome, Adoption;
        }

        sealed class Match
        {
            public string Id, Origin = "";
            public long Seq;
            public readonly string[] Seats = new string[2];
            public FriendSetup Setup;
            public object State;
            public Dictionary<string, object> Last;
            public int Version = 1;
            public bool Over;
            public int Winner = -1;
            public string EndReason = "";
            public readonly int[] Seen = new int[2];
            public readonly bool[] Want = new bool[2];
            public string Next = "";
            public long CreatedAt, UpdatedAt;
            public readonly Dictionary<string, Receipt> Receipts = new Dictionary<string, Receipt>();
            // Turns of one match are resolved one at a time.
            public readonly object Turning = new object();
            public int Seat(Account a) => a == null ? -1 : a.Id == Seats[0] ? 0 : a.Id == Seats[1] ? 1 : -1;
        }

        sealed class Transfer
        {
            public string Code, Account, TokenHash = "", Device = "";
            public long ExpiresAt;
        }

        sealed class Ticket
        {
            public string Owner;
            public long ExpiresAt;
        }

        struct Reply
        {
            public int Code;
            public object Body;
        }

        sealed class Call
        {
            public HttpContext Context;
            public Dictionary<string, object> Body;
            public string Id;
            public Account Me;
            public Device Device;
        }

        enum Access { None, Optional, Required }

        // One lock guards all state; a turn's resolution runs outside it, under its match's own lock.
        static readonly object Gate = new object();
        static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        static readonly Dictionary<string, Invite> invites = new Dictionary<string, Invite>();
        static readonly Dictionary<string, Match> matches = new Dictionary<string, Match>();
        static readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();
        static readonly Dictionary<string, Ticket> liveTickets = new Dictionary<string, Ticket>();
        static readonly Dictionary<string, Ticket> roomTickets = new Dictionary<string, Ticket>();
        static readonly HashSet<string> idHeads = new HashSet<string>();
        static readonly Random rng = new Random();
        static long seq;

        public static void Map(WebApplication app)
        {
            Add(app, "POST", "/v4/devices", Access.None, Register);
            Add(app, "POST", "/v4/devices/transfer", Access.None, Claim);
            Add(app, "POST", "/v4/me/transfer", Access.Required, MakeTransfer);
            Add(app, "GET", "/v4/me", Access.Required, Me);
            Add(app, "GET", "/v4/me/matches", Access.Required, MatchList);
            Add(app, "GET", "/v4/me/invites", Access.Required, InviteList);
            Add(app, "POST", "/v4/invites", Access.Required, CreateInvite);
            Add(app, "DELETE", "/v4/invites/{id}", Access.Required, RevokeInvite);
            Add(app, "GET", "/v4/invites/{id}", Access.Optional, GetInvite);
            Add(app, "POST", "/v4/invites/{id}/accept", Access.Required, Accept);
            Add(app, "GET", "/v4/matches/{id}", Access.Required, GetMatch);
            Add(app, "POST", "/v4/matches/{id}/turns", Access.Required, SubmitTurn, gate: false);
            Add(app, "POST", "/v4/matches/{id}/seen", Access.Required, Seen);
            Add(app, "POST", "/v4/matches/{id}/rematch", Access.Required, Rematch);
            Add(app, "POST", "/v4/matches/{id}/resign", Access.Required, Resign);
            Add(app, "POST", "/v4/me/room-ticket", Access.Required, RoomTicket);
            Add(app, "POST", "/v4/me/presence", Access.Required, Presence);
            Add(app, "POST", "/v4/me/live-ticket", Access.Required, LiveTicket);
            Add(app, "PUT", "/v4/me/push", Access.Required, PutPush);
            Add(app, "DELETE", "/v4/me/push", Access.Required, DeletePush);
            FriendLive.Map(app);
        }

        static void Add(WebApplication app, string method, string pattern, Access access, Func<Call, Reply> handler, bool gate = true)
        {
            app.MapMethods(pattern, new[] { method }, async context =>
            {
                string text;
                using (var reader = new StreamReader(context.Request.Body, Encoding.UTF8)) text = await reader.ReadToEndAsync();
                var call = new Call
                {
                    Context = context,
                    Body = MM2FriendJson.Object(text) ?? new Dictionary<string, object>(),
                    Id = context.Request.RouteValues["id"] as string ?? ""
                };
                Reply reply;
                if (gate) lock (Gate) reply = Authorize(call, access) ?? handler(call);
                else
                {
                    Reply? refused;
                    lock (Gate) refused = Authorize(call, access);
                    reply = refused ?? handler(call);
                }
                FriendLive.Flush();
                context.Response.StatusCode = reply.Code;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(MM2FriendJson.Write(reply.Body ?? new Dictionary<string, object>()));
            });
        }

        // --- replies -------------------------------------------------------

        static Reply Ok(Dictionary<string, object> body = null)
        {
            body = body ?? new Dictionary<string, object>();
            if (!body.ContainsKey("ok")) body["ok"] = true;
            return new Reply { Code = 200, Body = body };
        }

        static Reply Fail(int code, string error, Dictionary<string, object> more = null)
        {
            var body = more ?? new Dictionary<string, object>();
            body["ok"] = false;
            body["error"] = error;
            return new Reply { Code = code, Body = body };
        }

        static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        static object Tree(string json) => MM2FriendJson.Parse(json);

        static string Draw(string alphabet, int length)
        {
            var chars = new char[length];
            for (int i = 0; i < length; i++) chars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            return new string(chars);
        }

        // Invite and match ids: the first eight characters stay unique, as the proof names files by them.
        static string NewId()
        {
            string id;
            do id = Draw(IdAlphabet, 16);
            while (!idHeads.Add(id.Substring(0, 8)));
            return id;
        }

        // --- devices -------------------------------------------------------

        // Bearer "mm4.<deviceId>.<token>": the token's hash must be the device's. A device is
        // whoever presents it; 401 only for an unknown or revoked one (the client revokes itself).
        static Reply? Authorize(Call call, Access access)
        {
            if (access == Access.None) return null;
            string header = call.Context.Request.Headers.Authorization.ToString();
            Device device = null;
            if (header.StartsWith("Bearer mm4.", StringComparison.Ordinal))
            {
                string rest = header.Substring("Bearer mm4.".Length);
                int dot = rest.IndexOf('.');
                if (dot > 0 && devices.TryGetValue(rest.Substring(0, dot), out device)
                    && device.TokenHash != MM2FriendService.TokenHash(rest.Substring(dot + 1)))
                    device = null;
            }
            if (device != null && device.Revoked)
                return access == Access.Required ? Fail(401, "token_revoked") : (Reply?)null;
            if (device == null)
                return access == Access.Required ? Fail(401, "unauthorized") : (Reply?)null;
            call.Device = device;
            call.Me = accounts[device.Account];
            return null;
        }

        static Device NewDevice(Account account, string tokenHash)
        {
            var device = new Device { Id = "d" + Draw(IdAlphabet, 15), Account = account.Id, TokenHash = tokenHash };
            devices[device.Id] = device;
            account.Device = device.Id;
            return device;
        }

        static Reply Register(Call c)
        {
            var account = new Account { Id = "a" + Draw(IdAlphabet, 15), Callsign = "Courier " + Draw("0123456789", 4) };
            accounts[account.Id] = account;
            var raw = new byte[32];
            RandomNumberGenerator.Fill(raw);
            string token = MM2FriendService.Base64Url(raw);
            Device device = NewDevice(account, MM2FriendService.TokenHash(token));
            return Ok(new Dictionary<string, object> { ["deviceId"] = device.Id, ["token"] = token, ["callsign"] = account.Callsign });
        }

        static string NormalCode(string code)
        {
            var b = new StringBuilder();
            foreach (char ch in (code ?? "").ToUpperInvariant()) if (char.IsAsciiLetterOrDigit(ch)) b.Append(ch);
            return b.ToString();
        }

        static Reply MakeTransfer(Call c)
        {
            string code;
            do code = Draw(CodeAlphabet, 8);
            while (transfers.ContainsKey(code));
            var t = new Transfer { Code = code, Account = c.Me.Id, ExpiresAt = Now + TransferLifeMs };
            transfers[code] = t;
            return Ok(new Dictionary<string, object> { ["code"] = code.Substring(0, 4) + "-" + code.Substring(4), ["expiresAt"] = t.ExpiresAt });
        }

        // One outcome per code: the same tokenHash gets the same answer again, another gets transfer_used.
        static Reply Claim(Call c)
        {
            Transfer t;
            string hash = MM2FriendJson.Str(c.Body, "tokenHash");
            if (!transfers.TryGetValue(NormalCode(MM2FriendJson.Str(c.Body, "code")), out t) || hash.Length == 0)
                return Fail(404, "transfer_invalid");
            Account account = accounts[t.Account];
            if (t.TokenHash.Length > 0)
                return t.TokenHash == hash
                    ? Ok(new Dictionary<string, object> { ["deviceId"] = t.Device, ["callsign"] = account.Callsign })
                    : Fail(409, "transfer_used");
            if (Now > t.ExpiresAt) return Fail(410, "transfer_expired");
            devices[account.Device].Revoked = true;
            FriendLive.Drop(account.Device);
            t.TokenHash = hash;
            t.Device = NewDevice(account, hash).Id;
            return Ok(new Dictionary<string, object> { ["deviceId"] = t.Device, ["callsign"] = account.Callsign });
        }

        static Reply Me(Call c) => Ok(new Dictionary<string, object>
        {
            ["callsign"] = c.Me.Callsign, ["unreadInbox"] = Unread(c.Me)
        });

        static int Unread(Account a) => matches.Values.Count(m => m.Seat(a) >= 0 && m.Seen[m.Seat(a)] < m.Version);

        static Reply Presence(Call c)
        {
            long ttl = MM2FriendJson.Long(c.Body, "ttlMs");
            c.Me.Visible = MM2FriendJson.Bool(c.Body, "visible") && ttl > 0;
            c.Me.VisibleUntil = c.Me.Visible ? Now + ttl : 0;
            return Ok();
        }

        static Reply PutPush(Call c)
        {
            c.Me.Push = c.Body;
            return Ok();
        }

        static Reply DeletePush(Call c)
        {
            c.Me.Push = null;
            return Ok();
        }

        // --- tickets ------------------------------------------------------

        static string NewTicket(Dictionary<string, Ticket> into, string owner, long life)
        {
            string ticket = Draw(IdAlphabet, 32);
            into[ticket] = new Ticket { Owner = owner, ExpiresAt = Now + life };
            return ticket;
        }

        static string Redeem(Dictionary<string, Ticket> from, string ticket)
        {
            Ticket t;
            if (string.IsNullOrEmpty(ticket) || !from.TryGetValue(ticket, out t)) return null;
            from.Remove(ticket);
            return Now <= t.ExpiresAt ? t.Owner : null;
        }

        static Reply LiveTicket(Call c) => Ok(new Dictionary<string, object> { ["ticket"] = NewTicket(liveTickets, c.Device.Id, TicketLifeMs) });

        static Reply RoomTicket(Call c) => Ok(new Dictionary<string, object> { ["ticket"] = NewTicket(roomTickets, c.Me.Id, RoomTicketLifeMs) });

        /// <summary>The device a live ticket opens the socket for, or null; each ticket is good once.</summary>
        internal static string RedeemLiveTicket(string ticket)
        {
            lock (Gate)
            {
                string device = Redeem(liveTickets, ticket);
                return device != null && devices.TryGetValue(device, out Device d) && !d.Revoked ? device : null;
            }
        }

        internal static void SetVisible(string device, bool visible)
        {
            lock (Gate)
                if (devices.TryGetValue(device, out Device d))
                {
                    Account a = accounts[d.Account];
                    a.Visible = visible;
                    a.VisibleUntil = 0;
                }
        }

        /// <summary>The player a room ticket proves (POST /v4/me/room-ticket), or null; each ticket
        /// is good once.</summary>
        public static string RedeemRoomTicket(string ticket)
        {
            lock (Gate) return Redeem(roomTickets, ticket);
        }

        /// <summary>The saved match a room of two ticket holders hands over: the room's host takes
        /// seat 0, the row says "online". Null when the two are one player or unknown.</summary>
        public static string CreateRoomMatch(string hostPlayer, string guestPlayer)
        {
            string id;
            lock (Gate)
            {
                if (hostPlayer == guestPlayer || !accounts.ContainsKey(hostPlayer ?? "") || !accounts.ContainsKey(guestPlayer ?? "")) return null;
                id = NewMatch(hostPlayer, guestPlayer, "online").Id;
            }
            FriendLive.Flush();
            return id;
        }

        // --- invites ------------------------------------------------------

        static Dictionary<string, object> InviteJson(Invite i, HttpContext context)
        {
            string origin = context.Request.Scheme + "://" + context.Request.Host;
            return new Dictionary<string, object>
            {
                ["inviteId"] = i.Id, ["url"] = origin + "/f/" + i.Id, ["appUrl"] = MM2FriendLinks.AppLink(i.Id),
                ["status"] = i.Status, ["expiresAt"] = i.ExpiresAt, ["createdAt"] = i.CreatedAt
            };
        }

        static Invite FindInvite(string id)
        {
            Invite i;
            if (!invites.TryGetValue(id, out i)) return null;
            if (i.Status == "open" && Now > i.ExpiresAt) i.Status = "expired";
            return i;
        }

        static Reply InviteList(Call c)
        {
            var list = new List<object>();
            foreach (Invite i in invites.Values.ToList())
                if (i.Host == c.Me.Id && FindInvite(i.Id).Status == "open") list.Add(InviteJson(i, c.Context));
            return Ok(new Dictionary<string, object> { ["invites"] = list });
        }

        static Reply CreateInvite(Call c)
        {
            int open = invites.Values.ToList().Count(i => i.Host == c.Me.Id && FindInvite(i.Id).Status == "open");
            if (open >= MaxOpenInvites) return Fail(409, "invite_limit");
            var invite = new Invite { Id = NewId(), Host = c.Me.Id, CreatedAt = Now };
            invite.ExpiresAt = invite.CreatedAt + InviteLifeMs;
            invites[invite.Id] = invite;
            return Ok(InviteJson(invite, c.Context));
        }

        static Reply RevokeInvite(Call c)
        {
            Invite i = FindInvite(c.Id);
            if (i == null || i.Host != c.Me.Id) return Fail(404, "not_found");
            if (i.Status == "accepted") return Fail(409, "invite_claimed");
            if (i.Status == "open") i.Status = "revoked";
            return Ok();
        }

        static Reply GetInvite(Call c)
        {
            Invite i = FindInvite(c.Id);
            if (i == null) return Fail(404, "not_found");
            string you = c.Me == null ? "" : c.Me.Id == i.Host ? "host" : c.Me.Id == i.Guest ? "guest" : "";
            var body = InviteJson(i, c.Context);
            body["host"] = new Dictionary<string, object> { ["callsign"] = accounts[i.Host].Callsign };
            body["you"] = you;
            body["matchId"] = you.Length > 0 ? i.Match : "";
            return Ok(body);
        }

        static Reply Accept(Call c)
        {
            Invite i = FindInvite(c.Id);
            if (i == null) return Fail(404, "invite_unavailable");
            if (i.Host == c.Me.Id) return Fail(409, "own_invite");
            if (i.Status == "accepted")
                return i.Guest == c.Me.Id ? Ok(new Dictionary<string, object> { ["matchId"] = i.Match }) : Fail(409, "invite_claimed");
            if (i.Status != "open") return Fail(410, "invite_unavailable");
            i.Match = NewMatch(i.Host, c.Me.Id, "").Id;
            i.Guest = c.Me.Id;
            i.Status = "accepted";
            return Ok(new Dictionary<string, object> { ["matchId"] = i.Match });
        }

        // --- matches ------------------------------------------------------

        // The service deals what the build offers: a cell every device can restore, two crews.
        static FriendSetup Deal()
        {
            var cells = MM2CrewSelection.OfferedCells(null).FindAll(k =>
                MM2TerrainSelection.OnlineEligible(k.Key, k.Value) && MM2TerrainSelection.Supported(k.Key, k.Value));
            string arena;
            MM2TerrainKind terrain;
            if (!MM2CrewSelection.PickCell(rng, cells, out arena, out terrain))
                throw new InvalidOperationException("this build offers no cell for saved matches");
            CarrierKind[] a = MM2CrewSelection.RandomPair(rng, MM2Roster.Available);
            CarrierKind[] b = MM2CrewSelection.RandomPair(rng, k => MM2Roster.Available(k) && Array.IndexOf(a, k) < 0);
            return new FriendSetup
            {
                arena = arena, terrain = (int)terrain, seed = rng.Next(), first = rng.Next(4),
                crewA = new[] { (int)a[0], (int)a[1] }, crewB = new[] { (int)b[0], (int)b[1] }
            };
        }

        static Match NewMatch(string seat0, string seat1, string origin)
        {
            FriendSetup setup = Deal();
            var m = new Match
            {
                Id = NewId(), Origin = origin, Seq = ++seq, Setup = setup,
                State = Tree(FriendResolver.Initial(setup).ToJson()), CreatedAt = Now
            };
            m.Seats[0] = seat0;
            m.Seats[1] = seat1;
            m.UpdatedAt = m.CreatedAt;
            matches[m.Id] = m;
            Notify(m);
            return m;
        }

        static int StateInt(Match m, string key) => MM2FriendJson.Int(m.State, key);
        static int Unit(Match m) => StateInt(m, "unit");
        static int Owner(Match m) => m.Setup.owners[Unit(m)];
        static bool YourTurn(Match m, int seat) => !m.Over && Owner(m) == seat;
        static string Phase(Match m) => m.Over ? "over" : "play";

        static Dictionary<string, object> View(Match m, int seat)
        {
            var setup = new FriendJsonWriter(256);
            m.Setup.Write(setup);
            return new Dictionary<string, object>
            {
                ["id"] = m.Id, ["rules"] = MM2FriendService.ResolverVersion, ["resolver"] = MM2FriendService.ResolverVersion,
                ["phase"] = Phase(m), ["you"] = seat, ["version"] = m.Version,
                ["turn"] = StateInt(m, "turn"), ["unit"] = Unit(m), ["side"] = Unit(m) / 2, ["owner"] = Owner(m),
                ["yourTurn"] = YourTurn(m, seat), ["winner"] = m.Winner, ["endReason"] = m.EndReason,
                ["players"] = new List<object>
                {
                    new Dictionary<string, object> { ["seat"] = 0, ["callsign"] = accounts[m.Seats[0]].Callsign },
                    new Dictionary<string, object> { ["seat"] = 1, ["callsign"] = accounts[m.Seats[1]].Callsign }
                },
                ["setup"] = Tree(setup.ToString()),
                ["seen"] = new Dictionary<string, object> { ["you"] = m.Seen[seat], ["opponent"] = m.Seen[1 - seat] },
                ["rematch"] = new Dictionary<string, object> { ["you"] = m.Want[seat], ["opponent"] = m.Want[1 - seat], ["next"] = m.Next },
                ["state"] = m.State, ["last"] = m.Last,
                ["createdAt"] = m.CreatedAt, ["updatedAt"] = m.UpdatedAt
            };
        }

        static Dictionary<string, object> Row(Match m, int seat) => new Dictionary<string, object>
        {
            ["id"] = m.Id, ["opponent"] = new Dictionary<string, object> { ["callsign"] = accounts[m.Seats[1 - seat]].Callsign },
            ["phase"] = Phase(m), ["yourTurn"] = YourTurn(m, seat), ["turn"] = StateInt(m, "turn"), ["version"] = m.Version,
            ["updatedAt"] = m.UpdatedAt, ["winner"] = m.Winner, ["you"] = seat, ["next"] = m.Next, ["origin"] = m.Origin,
            ["unseen"] = m.Seen[seat] < m.Version
        };

        // Every player of the match hears of it on their live socket at once.
        static void Notify(Match m)
        {
            for (int seat = 0; seat < 2; seat++)
            {
                Account a = accounts[m.Seats[seat]];
                FriendLive.Queue(a.Device, MM2FriendJson.Write(new Dictionary<string, object>
                {
                    ["t"] = "match", ["id"] = m.Id, ["version"] = m.Version, ["yourTurn"] = YourTurn(m, seat), ["phase"] = Phase(m),
                    ["winner"] = m.Winner
                }));
                FriendLive.Queue(a.Device, MM2FriendJson.Write(new Dictionary<string, object> { ["t"] = "inbox", ["unread"] = Unread(a) }));
            }
        }

        static Match Mine(Call c, out int seat)
        {
            Match m;
            seat = matches.TryGetValue(c.Id, out m) ? m.Seat(c.Me) : -1;
            return seat < 0 ? null : m;
        }

        static Reply MatchList(Call c)
        {
            int limit;
            if (!int.TryParse(c.Context.Request.Query["limit"], out limit) || limit < 1 || limit > 100) limit = 100;
            long cursor;
            if (!long.TryParse(c.Context.Request.Query["cursor"], out cursor)) cursor = long.MaxValue;
            // Newest first; the cursor is the last sequence number sent, so pages never overlap.
            var mine = matches.Values.Where(m => m.Seat(c.Me) >= 0 && m.Seq < cursor).OrderByDescending(m => m.Seq).ToList();
            var page = mine.Take(limit).ToList();
            return Ok(new Dictionary<string, object>
            {
                ["items"] = page.Select(m => (object)Row(m, m.Seat(c.Me))).ToList(),
                ["next"] = mine.Count > limit ? page[page.Count - 1].Seq.ToString() : ""
            });
        }

        static Reply GetMatch(Call c)
        {
            int seat;
            Match m = Mine(c, out seat);
            if (m == null) return Fail(404, "not_found");
            return Ok(new Dictionary<string, object> { ["match"] = View(m, seat) });
        }

        static Reply Seen(Call c)
        {
            int seat;
            Match m = Mine(c, out seat);
            if (m == null) return Fail(404, "not_found");
            m.Seen[seat] = Math.Max(m.Seen[seat], Math.Min(m.Version, MM2FriendJson.Int(c.Body, "version")));
            return Ok();
        }

        static Reply Resign(Call c)
        {
            int seat;
            Match m = Mine(c, out seat);
            if (m == null) return Fail(404, "not_found");
            if (m.Over) return Fail(409, "match_over", new Dictionary<string, object> { ["match"] = View(m, seat) });
            // No command in the last turn, so no device replays a stale recap.
            m.Last = new Dictionary<string, object>
            {
                ["turn"] = StateInt(m, "turn"), ["unit"] = Unit(m), ["seat"] = seat,
                ["fromVersion"] = m.Version, ["toVersion"] = m.Version + 1, ["commandId"] = ""
            };
            m.Over = true;
            m.Winner = 1 - seat;
            m.EndReason = "resign";
            m.Version++;
            m.UpdatedAt = Now;
            Notify(m);
            return Ok(new Dictionary<string, object> { ["match"] = View(m, seat) });
        }

        static Reply Rematch(Call c)
        {
            int seat;
            Match m = Mine(c, out seat);
            if (m == null) return Fail(404, "not_found");
            if (!m.Over) return Fail(409, "match_not_over");
            m.Want[seat] = MM2FriendJson.Bool(c.Body, "want", true);
            if (m.Want[0] && m.Want[1] && m.Next.Length == 0)
            {
                m.Next = NewMatch(m.Seats[0], m.Seats[1], m.Origin).Id;
                m.UpdatedAt = Now;
            }
            return Ok(new Dictionary<string, object> { ["next"] = m.Next });
        }

        // --- turns --------------------------------------------------------

        static Reply SubmitTurn(Call c)
        {
            string commandId = MM2FriendJson.Str(c.Body, "commandId");
            int baseVersion = MM2FriendJson.Int(c.Body, "baseVersion", -1);
            object command = MM2FriendJson.Obj(c.Body, "command");
            Match m;
            int seat;
            lock (Gate) m = Mine(c, out seat);
            if (m == null) return Fail(404, "not_found");
            lock (m.Turning)
            {
                FriendSetup setup;
                object before;
                lock (Gate)
                {
                    Reply? answered = Answered(m, seat, commandId, baseVersion);
                    if (answered != null) return answered.Value;
                    if (commandId.Length == 0 || command == null)
                        return Refused(new FriendRejection("malformed", "a turn needs a commandId and a command"));
                    if (MM2FriendJson.Int(c.Body, "turn", -1) != StateInt(m, "turn") || MM2FriendJson.Int(c.Body, "unit", -1) != Unit(m))
                        return Refused(new FriendRejection("wrong_turn", "the turn or unit is not the match's"));
                    setup = m.Setup;
                    before = m.State;
                }
                FriendResolver.Result result;
                try { result = FriendResolver.Resolve(setup, before, command); }
                catch (FormatException e) { return Refused(new FriendRejection("malformed", e.Message)); }
                catch (FriendRejection e) { return Refused(e); }
                catch (Exception e)
                {
                    Console.Error.WriteLine("saved-match resolver failed on " + m.Id + ": " + e);
                    return Fail(500, "resolver_failed");
                }
                lock (Gate)
                {
                    // A resign may have landed while the board was played.
                    Reply? answered = Answered(m, seat, commandId, baseVersion);
                    if (answered != null) return answered.Value;
                    object outcome = Tree(result.Outcome.ToJson()), adoption = Tree(result.Adoption.ToJson());
                    m.Last = new Dictionary<string, object>
                    {
                        ["turn"] = StateInt(m, "turn"), ["unit"] = Unit(m), ["seat"] = seat,
                        ["fromVersion"] = m.Version, ["toVersion"] = m.Version + 1, ["commandId"] = commandId,
                        ["command"] = command, ["before"] = before, ["outcome"] = outcome
                    };
                    m.State = Tree(result.State.ToJson());
                    m.Version++;
                    m.UpdatedAt = Now;
                    m.Receipts[commandId] = new Receipt { Version = m.Version, Outcome = outcome, Adoption = adoption };
                    if (result.State.over)
                    {
                        m.Over = true;
                        m.Winner = result.State.winner;
                        m.EndReason = m.Winner < 0 ? "draw" : "knockout";
                    }
                    Notify(m);
                    return Ok(new Dictionary<string, object>
                    {
                        ["duplicate"] = false, ["version"] = m.Version, ["outcome"] = outcome,
                        ["adoption"] = adoption, ["match"] = View(m, seat)
                    });
                }
            }
        }

        // A known commandId gets its first answer again whatever the version; then the refusals
        // that leave the match as it is.
        static Reply? Answered(Match m, int seat, string commandId, int baseVersion)
        {
            Receipt r;
            if (commandId.Length > 0 && m.Receipts.TryGetValue(commandId, out r))
                return Ok(new Dictionary<string, object>
                {
                    ["duplicate"] = true, ["version"] = r.Version, ["outcome"] = r.Outcome, ["adoption"] = r.Adoption,
                    ["match"] = View(m, seat)
                });
            var current = new Dictionary<string, object> { ["version"] = m.Version, ["match"] = View(m, seat) };
            if (m.Over) return Fail(409, "match_over", current);
            if (baseVersion != m.Version) return Fail(409, "stale_version", current);
            if (Owner(m) != seat) return Fail(409, "not_your_turn", current);
            return null;
        }

        static Reply Refused(FriendRejection rejection) =>
            new Reply { Code = 422, Body = Tree(rejection.ToJson()) };
    }
}
