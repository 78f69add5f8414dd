/*
 * Plays whole room sessions against a local server process using several games in one engine. One
 * game is booted normally; the others are built through MM2Start's private Build, each with its
 * own menu, online session and duel. Boot points the friend config at the server, clears the
 * cached MM2FriendService and reboots the engine, so every test starts from a fresh menu. The
 * tests then click through lobby, start, turns, result and rematch, waiting for each state with a
 * time limit before the next step. After every turn they check that both duels agree exactly.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Moonmail2;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // Room jobs between games in one engine: the booted game hosts or joins, and each other game is
    // built as the start builds it, on its own object, and played through its own menu.
    [Collection("Engine")]
    public class RoomTests
    {
        /// <summary>
        /// The optional launchUrl boots the game as if it were opened from a link; an empty string
        /// means a plain launch.
        /// </summary>
        static MM2Menu Boot(ServerProcess server, string launchUrl = "")
        {
            FriendConfigTests.Launch("--mm2-friend-service", server.Origin);
            // Clearing the cached service instance means a service made for an earlier server is
            // not reused after the reboot.
            typeof(MM2FriendService).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // Each boot gets a new temp folder and a 1280 × 720 screen, so no saved state carries
            // over between boots.
            EngineHost.Boot(typeof(MM2Duel).Assembly, Path.Combine(Path.GetTempPath(), "mm2-room-" + Guid.NewGuid().ToString("N")), 1280, 720, launchUrl);
            // The menu is looked up only after two frames have run.
            EngineHost.Frames(2);
            return UnityEngine.Object.FindFirstObjectByType<MM2Menu>();
        }

        /// <summary>
        /// Invokes the start's private Build with a display name, which gives the new game its own
        /// menu object the way a real start would.
        /// </summary>
        static MM2Menu AddGuest(string name) => (MM2Menu)typeof(MM2Start)
            .GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { name });

        // The guest opens its Online page and joins the host's room from the row its room list shows.
        static void JoinFromList(MM2Menu guest, MM2OnlineSession host)
        {
            guest.OpenOnline();
            MM2OpenRoom row = null;
            // Polls until the room list is Ready and holds a row whose normalised code equals the
            // host's, so differences in formatting or case between the two forms don't matter.
            Assert.True(DuelTests.WaitFor(() => (row = (guest.RoomDirectory.State == MM2RoomDirectory.Phase.Ready ? guest.RoomDirectory.Rooms : null)?
                .FirstOrDefault(r => MM2OnlineCode.Normalize(r.code) == MM2OnlineCode.Normalize(host.YourCode))) != null, 10f),
                "the room is not listed");
            guest.JoinListedRoom(row.code);
            // Seat 1 is required because the host holds seat 0 and this guest is the only one
            // joining.
            Assert.True(DuelTests.WaitFor(() => guest.Online.Connected && !guest.Online.Busy && guest.Online.LocalSeat == 1, 10f), guest.Online.Error);
        }

        static MM2Menu OpenHostRoom(ServerProcess server)
        {
            MM2Menu menu = Boot(server);
            DuelTests.Click("Online");
            // "1/4" shows the host alone in a room that holds four players.
            Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 1/4") != null, 10f), menu.Online?.Error);
            return menu;
        }

        // Aim at the nearest opponent as the computer player plans it, and fire through the duel.
        static void PlayTurn(MM2Duel duel)
        {
            // Tries angles 20° to 75° in 5° steps and powers 20 to 100 in steps of 2, which is 12
            // × 41 = 492 shots. It keeps the one whose first contact lands closest to the target.
            int me = duel.ActivePlayer, target = duel.NearestOpponent(me);
            Vector3 feet = duel.CarrierPosition(me), goal = duel.CarrierPosition(target);
            int facing = goal.x >= feet.x ? 1 : -1;
            // If no trial shot touches anything within six seconds, the defaults of 45° and power
            // 70 are fired.
            float best = float.MaxValue, bestDegrees = 45f, bestPower = 70f;
            for (float degrees = 20f; degrees <= 75f; degrees += 5f)
                for (float power = 20f; power <= 100f; power += 2f)
                {
                    // The muzzle point passes through the duel's own clamp, so each trial starts
                    // where a real shot would.
                    Vector2 origin = duel.ClampLayeredMuzzle(feet,
                        feet + (Vector3)MM2BodyGeometry.MuzzleOffset(facing, MM2Ballistics.Direction(degrees, facing)));
                    Vector2 velocity = MM2Ballistics.Launch(degrees, power, facing), from = origin;
                    // Each trial follows the flight in 1/60 s segments for up to six seconds; a
                    // shot that touches nothing is not scored.
                    for (float t = 1f / 60f; t < 6f; t += 1f / 60f)
                    {
                        Vector2 to = MM2Ballistics.Position(origin, velocity, t, duel.Wind);
                        float fraction, miss = float.MaxValue;
                        // The body test runs before the ground test, so a target standing in front
                        // of the ground counts as a direct hit (miss 0).
                        if (MM2BodyGeometry.SweepShot(from, to, goal, false, out fraction)) miss = 0f;
                        else if (duel.SweepGround(from, to, out fraction))
                            miss = Vector2.Distance(Vector2.Lerp(from, to, fraction), MM2BodyGeometry.Center(goal));
                        else { from = to; continue; }
                        // The strict < keeps the first of equal results, which is the lowest angle
                        // and then the lowest power.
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
            // Comparing whole tuples reports every differing value in one failure.
            Assert.Equal((a.TurnNumber, a.ActivePlayer, a.WindLevel, a.ShotsFired, a.FriendTerrainHash, a.Winner),
                (b.TurnNumber, b.ActivePlayer, b.WindLevel, b.ShotsFired, b.FriendTerrainHash, b.Winner));
            for (int u = 0; u < 4; u++) Assert.Equal(a.HealthOf(u), b.HealthOf(u));
            // Zero corrections means neither side had its board corrected over the network.
            Assert.Equal(0, a.NetworkCorrections + b.NetworkCorrections);
        }

        /// <summary>
        /// The &amp;&amp; operators bind tighter than ||, so the position is settled when both
        /// games are finished or when either game has a local turn it can act on.
        /// </summary>
        static bool Settled(MM2Duel a, MM2Duel b)
            => a.IsFinished && b.IsFinished || a.NetworkLocalTurn && a.CanAct || b.NetworkLocalTurn && b.CanAct;

        [Fact]
        public void AnInviteLinkJoinsWithoutAnOwnRoomAndAClosedRoomReopens()
        {
            using (var server = new ServerProcess())
            {
                MM2Menu menu = Boot(server);
                // The added game is the host here, so the booted game's menu plays the guest that
                // follows the link.
                MM2Menu host = AddGuest("Moon Mail host");
                host.OpenOnline();
                Assert.True(DuelTests.WaitFor(() => host.Online.Connected, 10f), host.Online.Error);
                // The code is kept so the game launched later can ask for this room after it has
                // closed.
                string code = host.Online.YourCode;

                // The room's public link, opened on the main menu, ends in the lobby as seat 1.
                EngineHost.Link(host.Online.InviteLink);
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Joined room · 2/4") != null, 10f), menu.Online?.Error);
                Assert.Equal((MM2Menu.Page.Online, 1), (menu.Current, menu.Online.LocalSeat));

                // The host goes; the guest's lobby says why and opens a room of its own.
                host.OpenMain();
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("The room closed (host left).") != null, 10f));
                DuelTests.Click("Open a room");
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 1/4") != null, 10f), menu.Online.Error);

                // A game launched with a room's link asks for that room once its menu exists; this one is gone.
                menu = Boot(server, MM2InviteRouting.PublicLink(code));
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("That room doesn't exist. Check the code.") != null, 10f), EngineHost.DumpScreen());
                Assert.Equal(MM2Menu.Page.Online, menu.Current);
            }
        }

        [Fact]
        public void TheHostOfFourMovesAGuestToTeamOneAndStarts()
        {
            using (var server = new ServerProcess())
            {
                MM2Menu menu = OpenHostRoom(server);
                // The three added games join by code, which fills seats 1 to 3.
                var guests = Enumerable.Range(1, 3).Select(n => AddGuest("Moon Mail guest " + n)).ToList();
                foreach (MM2Menu g in guests)
                {
                    g.OpenInvite(menu.Online.YourCode);
                    Assert.True(DuelTests.WaitFor(() => g.Online.Connected, 10f), g.Online.Error);
                }
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Your room · 4/4") != null && menu.Online.CanStart, 10f));
                // In a four-player room each unit starts owned by its own seat.
                Assert.Equal(new[] { 0, 1, 2, 3 }, menu.Online.Owners);

                // The button label includes seat 2's name, so the click moves that player.
                DuelTests.Click("Team 1 + " + menu.Online.Person(2));
                // After the move, positions 1 and 2 swap owners, and seat 2 (guests[1]) reads side
                // 0, as the next assert checks.
                int[] moved = { 0, 2, 1, 3 };
                Assert.True(DuelTests.WaitFor(() => guests.All(g => g.Online.Owners.SequenceEqual(moved)) && menu.Online.Owners.SequenceEqual(moved), 10f));
                Assert.Equal(0, guests[1].Online.LocalSide);

                Assert.True(DuelTests.WaitFor(() => menu.Online.CanStart, 5f));
                DuelTests.Click("Start");
                Assert.True(DuelTests.WaitFor(() => menu.Current == MM2Menu.Page.Playing && guests.All(g => g.Current == MM2Menu.Page.Playing), 10f), menu.Online.Error);
                // Every guest must see four players and the host's seed, so all boards are dealt
                // the same way.
                Assert.All(guests, g => Assert.Equal((4, menu.Online.Seed), (g.Online.Players, g.Online.Seed)));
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
                MM2Menu guest = AddGuest("Moon Mail guest");
                MM2Duel other = guest.GetComponent<MM2Duel>();
                JoinFromList(guest, host);
                Assert.True(DuelTests.WaitFor(() => host.CanStart && EngineHost.FindText("Your room · 2/4") != null, 10f));
                // With two players, each seat owns two units: 0, 0, 1, 1.
                Assert.Equal(new[] { 0, 0, 1, 1 }, guest.Online.Owners);

                DuelTests.Click("Start");
                Assert.True(DuelTests.WaitFor(() => menu.Current == MM2Menu.Page.Playing && guest.Current == MM2Menu.Page.Playing, 10f), host.Error);
                Assert.Equal(guest.Online.CrewA, host.CrewA);
                Assert.Equal((guest.Online.ArenaId, guest.Online.Seed), (host.ArenaId, host.Seed));

                // Turns alternate between the two games until one side is out.
                int turns = 0;
                while (!duel.IsFinished && turns < 30)
                {
                    Assert.True(DuelTests.WaitFor(() => Settled(duel, other), 15f), duel.Status + " / " + other.Status);
                    if (duel.IsFinished) break;
                    // Only the game whose own turn it is may fire, so the shot is played there.
                    PlayTurn(duel.NetworkLocalTurn ? duel : other);
                    turns++;
                    // The wait also accepts both games finished, because the last shot ends the
                    // match instead of moving to the next turn.
                    Assert.True(DuelTests.WaitFor(() => duel.TurnNumber == turns + 1 && other.TurnNumber == turns + 1 && Settled(duel, other)
                        || duel.IsFinished && other.IsFinished, 15f), duel.Status + " / " + other.Status);
                    AssertAgree(duel, other);
                }
                Assert.True(DuelTests.WaitFor(() => duel.IsFinished && other.IsFinished, 10f));
                AssertAgree(duel, other);
                Assert.True(duel.Winner >= 0);

                // The result's Rematch on the host's HUD; the room deals match 2 with the same crews.
                Assert.True(DuelTests.WaitFor(() => host.CanRematchInRoom && EngineHost.FindText("Rematch") != null, 5f));
                DuelTests.Click("Rematch");
                // Match 2 counts as dealt only when both games show match number 2, unfinished
                // duels and turn 1.
                Assert.True(DuelTests.WaitFor(() => host.MatchNumber == 2 && guest.Online.MatchNumber == 2
                    && !duel.IsFinished && !other.IsFinished && duel.TurnNumber == 1 && other.TurnNumber == 1, 10f),
                    host.Error + " / " + guest.Online.Error);
                Assert.Equal(guest.Online.CrewB, host.CrewB);

                // The guest leaves for its main menu: the host's match ends with the room's reason.
                guest.OpenMain();
                Assert.True(DuelTests.WaitFor(() => EngineHost.FindText("Connection ended") != null, 10f));
                Assert.True(EngineHost.FindText("The room closed (a player left).") != null, EngineHost.DumpScreen());
                DuelTests.Click("Main Menu");
                Assert.Equal(MM2Menu.Page.Main, menu.Current);
            }
        }
    }
}
