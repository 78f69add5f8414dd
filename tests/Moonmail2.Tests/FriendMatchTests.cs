using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Moonmail2;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // Saved-match jobs against the stand-in: the booted game (its menu, MM2FriendService, MM2FriendPlay
    // and duel) is one player; the other is a device that speaks the service's HTTP with the game's own
    // JSON and match types, and takes its shots from the board the game shows.
    [Collection("Engine")]
    public class FriendMatchTests : IClassFixture<ServerProcess>
    {
        readonly ServerProcess server;

        public FriendMatchTests(ServerProcess server) => this.server = server;

        internal sealed class Peer
        {
            static readonly HttpClient http = new HttpClient();
            readonly string origin;
            public string Device, Token, Callsign;

            public Peer(string origin, bool register = true)
            {
                this.origin = origin;
                if (!register) return;
                var r = Call("POST", "/v4/devices", new Dictionary<string, object> { ["platform"] = "mac", ["build"] = 93, ["resolver"] = "mm2r-1" }, false);
                Device = MM2FriendJson.Str(r.Json, "deviceId");
                Token = MM2FriendJson.Str(r.Json, "token");
                Callsign = MM2FriendJson.Str(r.Json, "callsign");
            }

            public (int Code, Dictionary<string, object> Json) Call(string method, string path, object body = null, bool auth = true)
            {
                var request = new HttpRequestMessage(new HttpMethod(method), origin + path);
                if (auth) request.Headers.TryAddWithoutValidation("Authorization", "Bearer mm4." + Device + "." + Token);
                if (body != null) request.Content = new StringContent(MM2FriendJson.Write(body), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = http.Send(request))
                    return ((int)response.StatusCode, MM2FriendJson.Object(response.Content.ReadAsStringAsync().Result));
            }

            public MM2FriendMatch Match(string id) => MM2FriendMatch.From(MM2FriendJson.Obj(Call("GET", "/v4/matches/" + id).Json, "match"));

            // A turn without a walk, aimed as the board shows the active carrier: its launch is the
            // board's own, as a device's fire would send it.
            public (int Code, Dictionary<string, object> Json) Shoot(MM2Duel board, MM2FriendMatch m, string commandId, int baseVersion) =>
                Call("POST", "/v4/matches/" + m.Id + "/turns", Turn(board, m, commandId, baseVersion));

            // The turn's body alone, to be sent once the board has moved on.
            public Dictionary<string, object> Turn(MM2Duel board, MM2FriendMatch m, string commandId, int baseVersion)
            {
                Vector3 feet = board.CarrierPosition(m.Unit), origin = board.MuzzlePosition;
                Vector2 velocity = board.LaunchVelocity;
                var c = new MM2FriendCommand
                {
                    XBits = MM2OnlineBits.Of(feet.x), YBits = MM2OnlineBits.Of(feet.y),
                    AngleBits = m.State.AngleBits[m.Unit], PowerBits = m.State.PowerBits[m.Unit], DragSpeedBits = m.State.DragSpeedBits[m.Unit],
                    OriginXBits = MM2OnlineBits.Of(origin.x), OriginYBits = MM2OnlineBits.Of(origin.y),
                    VelocityXBits = MM2OnlineBits.Of(velocity.x), VelocityYBits = MM2OnlineBits.Of(velocity.y),
                    WindBits = MM2OnlineBits.Of(board.Wind)
                };
                return new Dictionary<string, object>
                {
                    ["commandId"] = commandId, ["baseVersion"] = baseVersion, ["turn"] = m.Turn, ["unit"] = m.Unit, ["command"] = c.ToJson()
                };
            }
        }

        sealed class Game
        {
            public MM2Menu Menu;
            public MM2FriendService Svc;
            public MM2Duel Duel;
            public MM2FriendPlay Play;
            public Peer Peer;
            public string MatchId;
        }

        Game Boot()
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            string dir = Path.Combine(Path.GetTempPath(), "mm2-friend-match-" + Guid.NewGuid().ToString("N"));
            FriendConfigTests.Launch("--mm2-friend-service", server.Origin, "--mm2-friend-profile", Path.Combine(dir, "profile"));
            typeof(MM2FriendService).GetField("instance", flags).SetValue(null, null);
            typeof(MM2FriendPush).GetField("preference", flags).SetValue(null, null);
            typeof(MM2FriendHost).GetField("instance", flags).SetValue(null, null);
            MM2FriendNotify.ClearBanner();
            EngineHost.Boot(typeof(MM2Duel).Assembly, Path.Combine(dir, "data"));
            EngineHost.Frames(2);
            var menu = UnityEngine.Object.FindFirstObjectByType<MM2Menu>();
            return new Game { Menu = menu, Duel = menu.GetComponent<MM2Duel>(), Svc = MM2FriendService.Ensure() };
        }

        static bool WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < end) EngineHost.Frame();
            return done();
        }

        static T Await<T>(Action<Action<T>> call, float seconds = 15f)
        {
            T got = default;
            bool done = false;
            call(x => { got = x; done = true; });
            Assert.True(WaitFor(() => done, seconds), "no answer");
            return got;
        }

        // The text is on the game's screen within the time.
        static bool Shows(string text, float seconds) => WaitFor(() => EngineHost.FindText(text) != null, seconds);

        static bool Settled(MM2FriendPlay p) => p.State == MM2FriendPlay.Phase.Ready || p.State == MM2FriendPlay.Phase.Waiting || p.State == MM2FriendPlay.Phase.Over;

        // The game invites, the peer accepts, the game opens the match.
        Game Opened()
        {
            Game g = Boot();
            MM2FriendInvite invite = Await<(MM2FriendInvite, string)>(cb => g.Svc.CreateInvite((i, e) => cb((i, e)))).Item1;
            Assert.NotNull(invite);
            Assert.Equal(invite.Id, MM2FriendLinks.Parse(invite.Url, g.Svc.ServiceOrigin));
            Assert.Equal(invite.Id, MM2FriendLinks.Parse(invite.AppUrl, null));
            g.Peer = new Peer(server.Origin);
            g.MatchId = MM2FriendJson.Str(g.Peer.Call("POST", "/v4/invites/" + invite.Id + "/accept", new Dictionary<string, object> { ["accept"] = true }).Json, "matchId");
            g.Menu.OpenFriendMatch(g.MatchId);
            g.Play = g.Menu.GetComponent<MM2FriendPlay>();
            Assert.True(WaitFor(() => Settled(g.Play), 15f), g.Play.State + " " + g.Play.Error);
            return g;
        }

        // One turn by whichever side has it; returns the new version.
        static int PlayTurn(Game g, bool skip = false)
        {
            int version = g.Play.Match.Version;
            if (g.Play.State == MM2FriendPlay.Phase.Ready)
            {
                Assert.True(WaitFor(() => g.Duel.CanAct, 10f), g.Duel.Phase);
                Assert.True(g.Duel.FriendFireLocal(50f, 70f));
                Assert.True(WaitFor(() => Settled(g.Play) && g.Play.Match.Version == version + 1, 30f), g.Play.State + " " + g.Play.LastTurnError);
            }
            else
            {
                var r = g.Peer.Shoot(g.Duel, g.Peer.Match(g.MatchId), Guid.NewGuid().ToString("N"), version);
                Assert.True(r.Code == 200, MM2FriendJson.Write(r.Json));
                // The live socket tells the game; it replays the turn (or skips it) and adopts the result.
                if (skip && WaitFor(() => g.Play.State == MM2FriendPlay.Phase.Recap, 10f)) g.Play.SkipRecap();
                Assert.True(WaitFor(() => Settled(g.Play) && g.Play.Match.Version == version + 1, 30f), g.Play.State.ToString());
            }
            return version + 1;
        }

        [Fact]
        public void InviteAcceptedOpensTheSameBoardOnTheGame()
        {
            Game g = Opened();
            MM2FriendMatch seen = g.Peer.Match(g.MatchId);
            Assert.Equal(0, g.Play.Match.You);
            Assert.Equal(seen.State.TerrainHash, g.Duel.FriendTerrainHash);
            Assert.Equal(g.Play.Match.YourTurn, !seen.YourTurn);
            Await<bool>(cb => g.Svc.RefreshMatches(cb));
            Assert.Contains(g.Svc.Matches, m => m.Id == g.MatchId);
        }

        [Fact]
        public void TurnsOfBothSidesAdoptTheSavedBoardExactly()
        {
            Game g = Opened();
            for (int i = 0; i < 2; i++)
            {
                PlayTurn(g);
                // The game's board after its own shot or the other's replay is the service's.
                Assert.Equal(g.Peer.Match(g.MatchId).State.TerrainHash, g.Duel.FriendTerrainHash);
            }
            Assert.Equal(1, g.Play.RecapsShown);
            Assert.Equal(2, g.Duel.AdoptRecords);
            Assert.Equal(2, g.Duel.AdoptExact);
        }

        [Fact]
        public void ResignEndsTheMatchForBothAndRematchOpensTheNext()
        {
            Game g = Opened();
            g.Play.AskResign();
            g.Play.ConfirmResign();
            Assert.True(WaitFor(() => g.Play.State == MM2FriendPlay.Phase.Over, 15f), g.Play.State.ToString());
            Assert.True(g.Duel.IsFinished);
            MM2FriendMatch theirs = g.Peer.Match(g.MatchId);
            Assert.Equal((true, 1), (theirs.Over, theirs.Winner));
            // The peer asks first; the game's wish then creates the next match, which it opens at once.
            g.Peer.Call("POST", "/v4/matches/" + g.MatchId + "/rematch", new Dictionary<string, object> { ["want"] = true });
            Assert.True(g.Play.RequestRematch());
            Assert.True(WaitFor(() => g.Play.MatchId != g.MatchId && Settled(g.Play), 20f), g.Play.MatchId);
            string next = g.Play.MatchId;
            Assert.Equal(next, g.Peer.Match(g.MatchId).RematchNext);
            Assert.True(WaitFor(() => g.Play.MatchId == next && Settled(g.Play), 20f), g.Play.MatchId);
            // The friend quits the next one: the live frame alone turns the game's row into its win.
            Await<bool>(cb => g.Svc.RefreshMatches(cb));
            MM2FriendMatchSummary Row() => g.Svc.Matches.Find(m => m.Id == next);
            Assert.False(Row().Over);
            Assert.Equal(200, g.Peer.Call("POST", "/v4/matches/" + next + "/resign", new Dictionary<string, object> { ["confirm"] = true }).Code);
            Assert.True(WaitFor(() => Row().Over, 15f));
            Assert.Equal(Row().You, Row().Winner);
        }

        [Fact]
        public void MovingToTheGameTakesTheMatchesOfTheOtherDevice()
        {
            Game g = Opened();
            // The peer moves its account onto the game's device with the game's own claim.
            string code = MM2FriendJson.Str(g.Peer.Call("POST", "/v4/me/transfer", new Dictionary<string, object>()).Json, "code");
            Assert.Equal(code, MM2FriendService.NormalizeTransferCode(code.ToLowerInvariant().Replace("-", "")));
            (bool ok, string error) = Await<(bool, string)>(cb => g.Svc.ClaimTransfer(code, (o, e) => cb((o, e))));
            Assert.True(ok, error);
            Assert.Equal(g.Peer.Callsign, g.Svc.Callsign);
            // A list load still in flight from before the claim is followed by one as the new player.
            Assert.True(WaitFor(() => g.Svc.Matches.Find(m => m.Id == g.MatchId)?.You == 1, 15f));
        }

        [Fact]
        public void MovingAwayRevokesTheGameForGoodUntilItStartsFresh()
        {
            Game g = Opened();
            (string code, long _, string error) = Await<(string, long, string)>(cb => g.Svc.RequestTransferCode((c, e, x) => cb((c, e, x))));
            Assert.NotNull(code);
            var raw = new byte[32];
            raw[0] = 7;
            string token = MM2FriendService.Base64Url(raw);
            var moved = new Peer(server.Origin, false);
            var claim = moved.Call("POST", "/v4/devices/transfer", new Dictionary<string, object>
            {
                ["code"] = code, ["tokenHash"] = MM2FriendService.TokenHash(token), ["platform"] = "mac", ["build"] = 93, ["resolver"] = "mm2r-1"
            }, false);
            moved.Device = MM2FriendJson.Str(claim.Json, "deviceId");
            // Any 401 revokes the game's device; only Start fresh makes it a new player.
            Await<bool>(cb => g.Svc.RefreshMatches(cb));
            Assert.True(g.Svc.Revoked);
            Assert.True(Await<bool>(cb => g.Svc.StartFresh(cb)));
            Assert.False(g.Svc.Revoked);
            Assert.NotEqual(moved.Device, MM2FriendStore.LoadCredentials().DeviceId);
            Await<bool>(cb => g.Svc.RefreshMatches(cb));
            Assert.Empty(g.Svc.Matches);
        }

        [Fact]
        public void PastedLinkOpensTheInvitationAndAcceptOpensTheMatch()
        {
            Game g = Boot();
            g.Peer = new Peer(server.Origin);
            var invite = g.Peer.Call("POST", "/v4/invites", new Dictionary<string, object> { ["consent"] = true }).Json;
            // The game's own menu: Online, Play a Friend, then a wrong text in the paste field.
            DuelTests.Click("Online");
            DuelTests.Click("Play a Friend");
            Assert.True(Shows("Have a link from a friend?", 15f));
            DuelTests.Click("Paste invite link");
            foreach (char c in "no link") EngineHost.TypeChar(c);
            DuelTests.Click("Open");
            Assert.True(Shows("That doesn't look like a Moon Mail invite link.", 5f));
            // The wrong text stays for correcting: erased, the peer's link typed in its place.
            DuelTests.Click("no link");
            foreach (char _ in "no link") { EngineHost.KeyDown(KeyCode.Backspace); EngineHost.KeyUp(KeyCode.Backspace); }
            foreach (char c in MM2FriendJson.Str(invite, "url")) EngineHost.TypeChar(c);
            DuelTests.Click("Open");
            Assert.True(Shows(g.Peer.Callsign + " invited you", 15f));
            DuelTests.Click("Accept");
            Assert.True(Shows("SAVED MATCH WITH", 20f));
            g.Play = g.Menu.GetComponent<MM2FriendPlay>();
            Assert.True(WaitFor(() => Settled(g.Play), 15f), g.Play.State + " " + g.Play.Error);
            g.MatchId = MM2FriendJson.Str(g.Peer.Call("GET", "/v4/invites/" + MM2FriendJson.Str(invite, "inviteId")).Json, "matchId");
            Assert.Equal((g.MatchId, 1), (g.Play.MatchId, g.Play.Match.You));
            // Your Matches lists it under the peer's name.
            DuelTests.Click("Your Matches");
            Assert.True(Shows(g.Peer.Callsign, 15f));
            Assert.Contains(g.Svc.Matches, m => m.Id == g.MatchId);
        }

        [Fact]
        public void TurnOnInYourMatchesKeepsTurnAlertsOnForTheDevice()
        {
            Game g = Opened();
            if (g.Play.State == MM2FriendPlay.Phase.Ready) PlayTurn(g);
            // Waiting for the friend: Your Matches offers the alert row.
            DuelTests.Click("Your Matches");
            Assert.True(Shows("Get an alert when it's your turn.", 15f));
            DuelTests.Click("Turn on");
            Assert.True(Shows("Turn alerts are on for this device.", 5f));
            Assert.DoesNotContain(EngineHost.LastRepaint, d => d.Text == "Turn on");
            // The choice is kept in the device's profile.
            Assert.Equal("on", MM2FriendJson.Str(MM2FriendStore.LoadPrefs(), "turnAlerts"));
        }

        [Fact]
        public void LiveTurnShowsTheBannerOverTheLobbyAndOpenResumesTheMatch()
        {
            Game g = Opened();
            if (g.Play.State == MM2FriendPlay.Phase.Ready) PlayTurn(g);
            int version = g.Play.Match.Version;
            // The peer aims from the board the game shows; the game leaves for Your Matches, then Back
            // (Escape) to the lobby.
            var turn = g.Peer.Turn(g.Duel, g.Peer.Match(g.MatchId), Guid.NewGuid().ToString("N"), version);
            DuelTests.Click("Your Matches");
            Assert.True(Shows("WAITING · 1", 15f));
            DuelTests.Hold(KeyCode.Escape, 0.05f);
            Assert.True(WaitFor(() => g.Menu.FriendPage == MM2Menu.FriendView.None, 5f));
            Assert.Equal((MM2Menu.Page.Online, MM2FriendPlay.Phase.Idle), (g.Menu.Current, g.Play.State));
            // The peer's turn reaches the game on the live socket: the banner over the lobby opens it.
            var r = g.Peer.Call("POST", "/v4/matches/" + g.MatchId + "/turns", turn);
            Assert.True(r.Code == 200, MM2FriendJson.Write(r.Json));
            Assert.True(Shows("It's your turn in a saved match", 20f), g.Svc.LiveStatus + " " + g.Svc.LastFrame);
            Assert.Equal(g.MatchId, MM2FriendNotify.BannerMatch);
            DuelTests.Click("Open");
            Assert.True(WaitFor(() => g.Play.MatchId == g.MatchId && g.Play.State == MM2FriendPlay.Phase.Ready, 30f), g.Play.State + " " + g.Play.Error);
            Assert.Equal(version + 1, g.Play.Match.Version);
            Assert.True(Shows("SAVED MATCH WITH", 5f));
        }
    }
}
