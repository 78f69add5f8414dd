using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Moonmail2;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // Room jobs between two games in one engine: the booted game (its menu, session and duel) hosts,
    // and a second game object with its own scene, duel, session and room list joins.
    [Collection("Engine")]
    public class RoomTests
    {
        sealed class Guest
        {
            public MM2Duel Duel;
            public MM2OnlineSession Session;
            public MM2RoomDirectory Directory;
        }

        static MM2Menu Boot(ServerProcess server, string launchUrl = "")
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
            typeof(MM2LaunchArgs).GetField("all", flags).SetValue(null, new[] { "--mm2-friend-service", server.Origin });
            typeof(MM2FriendStore).GetField("profile", flags).SetValue(null, null);
            typeof(MM2FriendStore).GetField("profileResolved", flags).SetValue(null, false);
            typeof(MM2FriendService).GetField("instance", flags).SetValue(null, null);
            MM2FriendConfig.Reset();
            EngineHost.Boot(typeof(MM2Duel).Assembly, Path.Combine(Path.GetTempPath(), "mm2-room-" + Guid.NewGuid().ToString("N")), 1280, 720, launchUrl);
            EngineHost.Frames(2);
            return UnityEngine.Object.FindFirstObjectByType<MM2Menu>();
        }

        static Guest AddGuest(string name)
        {
            var go = new GameObject(name);
            var scene = go.AddComponent<MM2Scene>();
            var guest = new Guest
            {
                Duel = go.AddComponent<MM2Duel>(),
                Session = go.AddComponent<MM2OnlineSession>(),
                Directory = go.AddComponent<MM2RoomDirectory>()
            };
            guest.Duel.Initialize(scene, false);
            return guest;
        }

        // The host's room as the guest's own room list shows it, joined from that row.
        static void JoinFromList(Guest guest, MM2OnlineSession host)
        {
            guest.Directory.Begin();
            MM2OpenRoom row = null;
            Assert.True(DuelTests.WaitFor(() => (row = (guest.Directory.State == MM2RoomDirectory.Phase.Ready ? guest.Directory.Rooms : null)?
                .FirstOrDefault(r => MM2OnlineCode.Normalize(r.code) == MM2OnlineCode.Normalize(host.YourCode))) != null, 10f),
                "the room is not listed");
            guest.Session.JoinListedRoom(row.code);
            Assert.True(DuelTests.WaitFor(() => guest.Session.Connected && !guest.Session.Busy, 10f), guest.Session.Error);
            guest.Directory.End();
        }

        static MM2Menu OpenHostRoom(ServerProcess server)
        {
            MM2Menu menu = Boot(server);
            DuelTests.Click("Online");
            Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 1/4") != null, 10f), menu.Online?.Error);
            return menu;
        }

        // Aim at the nearest opponent as the computer player plans it, and fire through the duel.
        static void PlayTurn(MM2Duel duel)
        {
            int me = duel.ActivePlayer, target = duel.NearestOpponent(me);
            Vector3 feet = duel.CarrierPosition(me), goal = duel.CarrierPosition(target);
            int facing = goal.x >= feet.x ? 1 : -1;
            float best = float.MaxValue, bestDegrees = 45f, bestPower = 70f;
            for (float degrees = 20f; degrees <= 75f; degrees += 5f)
                for (float power = 20f; power <= 100f; power += 2f)
                {
                    Vector2 origin = duel.ClampLayeredMuzzle(feet,
                        feet + (Vector3)MM2BodyGeometry.MuzzleOffset(facing, MM2Ballistics.Direction(degrees, facing)));
                    Vector2 velocity = MM2Ballistics.Launch(degrees, power, facing), from = origin;
                    for (float t = 1f / 60f; t < 6f; t += 1f / 60f)
                    {
                        Vector2 to = MM2Ballistics.Position(origin, velocity, t, duel.Wind);
                        float fraction, miss = float.MaxValue;
                        if (MM2BodyGeometry.SweepShot(from, to, goal, false, out fraction)) miss = 0f;
                        else if (duel.SweepGround(from, to, out fraction))
                            miss = Vector2.Distance(Vector2.Lerp(from, to, fraction), MM2BodyGeometry.Center(goal));
                        else { from = to; continue; }
                        if (miss < best) { best = miss; bestDegrees = degrees; bestPower = power; }
                        break;
                    }
                }
            duel.SetAim(bestDegrees, bestPower);
            Assert.True(duel.Fire(), duel.Status);
        }

        // Both boards after a verified turn: same turn, carrier, wind, shots, health and terrain.
        static void AssertAgree(MM2Duel a, MM2Duel b)
        {
            Assert.Equal((a.TurnNumber, a.ActivePlayer, a.WindLevel, a.ShotsFired, a.FriendTerrainHash, a.Winner),
                (b.TurnNumber, b.ActivePlayer, b.WindLevel, b.ShotsFired, b.FriendTerrainHash, b.Winner));
            for (int u = 0; u < 4; u++) Assert.Equal(a.HealthOf(u), b.HealthOf(u));
            Assert.Equal(0, a.NetworkCorrections + b.NetworkCorrections);
        }

        static bool Settled(MM2Duel a, MM2Duel b)
            => a.IsFinished && b.IsFinished || a.NetworkLocalTurn && a.CanAct || b.NetworkLocalTurn && b.CanAct;

        // One seat spoken from the test through the game's own transport and frame builders.
        sealed class Wire : IDisposable
        {
            readonly MM2OnlineTransport link = new MM2OnlineTransport();
            public int Seat = -1;
            public string Code;
            public MM2OnlineWire Lobby;

            public Wire(ServerProcess server, string code)
            {
                link.Start(MM2OnlineConfig.Rooms(new Uri(server.Origin), code), TimeSpan.FromSeconds(5));
                MM2OnlineWire welcome = Next("welcome", "error");
                if (welcome.t != "welcome") { Lobby = welcome; return; }
                Seat = welcome.seat;
                Code = welcome.code;
                Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
            }

            public void Send(string frame) => Assert.True(link.Send(frame));

            // The next frame of one of the given types; every lobby on the way must pass the client's rules.
            public MM2OnlineWire Next(params string[] types)
            {
                var end = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < end)
                {
                    if (!link.TryReceive(out string json)) { System.Threading.Thread.Sleep(5); continue; }
                    MM2OnlineWire w = MM2OnlineProtocol.Parse(json);
                    if (w == null) continue;
                    if (w.t == "lobby")
                    {
                        Assert.True(MM2OnlineSession.ValidLobby(w, Seat), json);
                        Lobby = w;
                    }
                    if (types.Contains(w.t)) return w;
                }
                throw new TimeoutException("no " + string.Join("/", types) + " for seat " + Seat);
            }

            // The lobby once it shows the given players, all ready.
            public MM2OnlineWire Settled(int players)
            {
                while (Lobby == null || Lobby.players != players || Lobby.participants.Any(p => !p.ready)) Next("lobby");
                return Lobby;
            }

            public void Dispose() { if (link.State == MM2OnlineTransport.Phase.Open) link.Send("{\"t\":\"leave\"}"); link.Close("leave"); }
        }

        [Fact]
        public void LobbyRulesSeatsTeamsStartAndAFullRoom()
        {
            using (var server = new ServerProcess())
            using (var host = new Wire(server, null))
            {
                Assert.Equal(0, host.Seat);
                Assert.Equal(new[] { 0, 0, -1, -1 }, host.Settled(1).owners);
                Assert.False(host.Lobby.canStart);
                var guests = new List<Wire>();
                try
                {
                    // Joiners take the lowest free seat; the layouts follow the player count.
                    guests.Add(new Wire(server, host.Code));
                    Assert.Equal(1, guests[0].Seat);
                    Assert.Equal(new[] { 0, 0, 1, 1 }, host.Settled(2).owners);
                    Assert.True(host.Lobby.canStart);
                    // Only the host starts, and only on the lobby it has seen.
                    guests[0].Send(MM2OnlineProtocol.StartMatch(host.Lobby.revision, "", MM2TerrainKind.Standard));
                    Assert.Equal("not_host", guests[0].Next("error").code);
                    host.Send(MM2OnlineProtocol.StartMatch(host.Lobby.revision - 1, "", MM2TerrainKind.Standard));
                    Assert.Equal("changed", host.Next("error").code);

                    guests.Add(new Wire(server, host.Code));
                    Assert.Equal(new[] { 0, 0, 1, 2 }, host.Settled(3).owners);
                    guests.Add(new Wire(server, host.Code));
                    Assert.Equal(new[] { 0, 1, 2, 3 }, host.Settled(4).owners);
                    Assert.Equal(new[] { 0, 0, 1, 1 }, host.Lobby.participants.OrderBy(p => p.seat).Select(p => p.team));

                    // A fifth is refused with a readable reason.
                    using (var fifth = new Wire(server, host.Code))
                        Assert.Equal(("full", "That room is full."), (fifth.Lobby.code, fifth.Lobby.message));

                    // Teams: only the host, and the host stays on unit 0 or 1.
                    guests[0].Send(MM2OnlineProtocol.Teams(new[] { 0, 2, 1, 3 }));
                    Assert.Equal("teams", guests[0].Next("error").code);
                    host.Send(MM2OnlineProtocol.Teams(new[] { 1, 2, 0, 3 }));
                    Assert.Equal("teams", host.Next("error").code);
                    int revision = host.Lobby.revision;
                    host.Send(MM2OnlineProtocol.Teams(new[] { 2, 0, 1, 3 }));
                    Assert.Equal(new[] { 2, 0, 1, 3 }, host.Next("lobby").owners);
                    Assert.True(host.Lobby.revision > revision);
                    Assert.Equal(0, host.Lobby.participants.Single(p => p.seat == 2).team);

                    // A guest leaving frees its seat for the next joiner; the host leaving closes the room.
                    guests[0].Dispose();
                    Assert.Equal(new[] { 0, 0, 2, 3 }, host.Settled(3).owners);
                    guests[0] = new Wire(server, host.Code);
                    Assert.Equal(1, guests[0].Seat);
                    host.Settled(4);
                    host.Dispose();
                    Assert.Equal("host left", guests[1].Next("closed").reason);
                }
                finally { foreach (Wire g in guests) g.Dispose(); }
            }
        }

        [Fact]
        public void AnInviteLinkJoinsWithoutAnOwnRoomAndAClosedRoomReopens()
        {
            using (var server = new ServerProcess())
            {
                MM2Menu menu = Boot(server);
                Guest host = AddGuest("Moon Mail host");
                host.Session.CreateRoom(true);
                Assert.True(DuelTests.WaitFor(() => host.Session.Connected, 10f), host.Session.Error);

                // The room's public link, opened on the main menu, ends in the lobby as seat 1.
                EngineHost.Link(host.Session.InviteLink);
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Joined room · 2/4") != null, 10f), menu.Online?.Error);
                Assert.Equal((MM2Menu.Page.Online, 1), (menu.Current, menu.Online.LocalSeat));

                // The host goes; the guest's lobby says why and opens a room of its own.
                host.Session.LeaveRoom();
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("The room closed (host left).") != null, 10f));
                DuelTests.Click("Open a room");
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 1/4") != null, 10f), menu.Online.Error);

                // A game launched with a room's link joins it once its menu exists.
                using (var wire = new Wire(server, null))
                {
                    menu = Boot(server, MM2InviteRouting.PublicLink(wire.Code));
                    Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Joined room · 2/4") != null, 10f), menu.Online?.Error);
                    Assert.Equal((MM2Menu.Page.Online, 1), (menu.Current, menu.Online.LocalSeat));
                }
            }
        }

        [Fact]
        public void TheHostOfFourMovesAGuestToTeamOneAndStarts()
        {
            using (var server = new ServerProcess())
            {
                MM2Menu menu = OpenHostRoom(server);
                var guests = Enumerable.Range(1, 3).Select(n => AddGuest("Moon Mail guest " + n)).ToList();
                foreach (Guest g in guests)
                {
                    g.Session.JoinRoom(menu.Online.YourCode);
                    Assert.True(DuelTests.WaitFor(() => g.Session.Connected, 10f), g.Session.Error);
                }
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 4/4") != null && menu.Online.CanStart, 10f));
                Assert.Equal(new[] { 0, 1, 2, 3 }, menu.Online.Owners);

                DuelTests.Click("Team 1 + " + menu.Online.Person(2));
                int[] moved = { 0, 2, 1, 3 };
                Assert.True(DuelTests.WaitFor(() => guests.All(g => g.Session.Owners.SequenceEqual(moved)) && menu.Online.Owners.SequenceEqual(moved), 10f));
                Assert.Equal(0, guests[1].Session.LocalSide);

                Assert.True(DuelTests.WaitFor(() => menu.Online.CanStart, 5f));
                DuelTests.Click("Start");
                Assert.True(DuelTests.WaitFor(() => menu.Current == MM2Menu.Page.Playing && guests.All(g => g.Session.MatchReady), 10f), menu.Online.Error);
                Assert.All(guests, g => Assert.Equal((4, menu.Online.Seed), (g.Session.Players, g.Session.Seed)));
            }
        }

        [Fact]
        public void ARoomIsListedJoinedStartedPlayedRematchedAndLeft()
        {
            using (var server = new ServerProcess())
            {
                MM2Menu menu = OpenHostRoom(server);
                MM2OnlineSession host = menu.Online;
                MM2Duel duel = UnityEngine.Object.FindFirstObjectByType<MM2Duel>();
                Guest guest = AddGuest("Moon Mail guest");
                JoinFromList(guest, host);
                Assert.True(DuelTests.WaitFor(() => host.CanStart && EngineHost.FindText("Your room · 2/4") != null, 10f));
                Assert.Equal(1, guest.Session.LocalSeat);
                Assert.Equal(new[] { 0, 0, 1, 1 }, guest.Session.Owners);

                DuelTests.Click("Start");
                Assert.True(DuelTests.WaitFor(() => menu.Current == MM2Menu.Page.Playing && guest.Session.MatchReady, 10f), host.Error);
                Assert.True(guest.Duel.StartNetworkMatch(guest.Session, out string error), error);
                // What the menu's Resume does for the booted game.
                guest.Duel.MenuOpen = guest.Duel.InputBlocked = false;
                Assert.Equal(guest.Session.CrewA, host.CrewA);
                Assert.Equal((guest.Session.ArenaId, guest.Session.Seed), (host.ArenaId, host.Seed));

                // Turns alternate between the two games until one side is out.
                int turns = 0;
                while (!duel.IsFinished && turns < 30)
                {
                    Assert.True(DuelTests.WaitFor(() => Settled(duel, guest.Duel), 15f), duel.Status + " / " + guest.Duel.Status);
                    if (duel.IsFinished) break;
                    PlayTurn(duel.NetworkLocalTurn ? duel : guest.Duel);
                    turns++;
                    Assert.True(DuelTests.WaitFor(() => duel.TurnNumber == turns + 1 && guest.Duel.TurnNumber == turns + 1 && Settled(duel, guest.Duel)
                        || duel.IsFinished && guest.Duel.IsFinished, 15f), duel.Status + " / " + guest.Duel.Status);
                    AssertAgree(duel, guest.Duel);
                }
                Assert.True(DuelTests.WaitFor(() => duel.IsFinished && guest.Duel.IsFinished, 10f));
                AssertAgree(duel, guest.Duel);
                Assert.True(duel.Winner >= 0);

                // The result's Rematch on the host's HUD; the room deals match 2 with the same crews.
                Assert.True(DuelTests.WaitFor(() => host.CanRematchInRoom && EngineHost.FindText("Rematch") != null, 5f));
                DuelTests.Click("Rematch");
                Assert.True(DuelTests.WaitFor(() => host.MatchNumber == 2 && guest.Session.MatchNumber == 2
                    && !duel.IsFinished && !guest.Duel.IsFinished && duel.TurnNumber == 1 && guest.Duel.TurnNumber == 1, 10f),
                    host.Error + " / " + guest.Session.Error);
                Assert.Equal(guest.Session.CrewB, host.CrewB);

                // The guest leaves: the host's match ends with the room's reason.
                guest.Session.LeaveRoom();
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Connection ended") != null, 10f));
                Assert.True(EngineHost.FindText("The room closed (a player left).") != null, EngineHost.DumpScreen());
                DuelTests.Click("Main Menu");
                Assert.Equal(MM2Menu.Page.Main, menu.Current);
            }
        }
    }
}
