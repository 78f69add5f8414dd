using System;
using System.IO;
using System.Reflection;
using Moonmail2;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // The game as the start builds it, driven through the engine stand-in's frames and input.
    [Collection("Engine")]
    public class DuelTests
    {
        static MM2Duel Boot()
        {
            // A new GUID-named folder for each boot means no preferences saved by another test are
            // found.
            string data = Path.Combine(Path.GetTempPath(), "mm2-duel-" + Guid.NewGuid().ToString("N"));
            EngineHost.Boot(typeof(MM2Duel).Assembly, data, 1280, 720);
            // Two frames let start-up build the menu before the duel component is looked up.
            EngineHost.Frames(2);
            return UnityEngine.Object.FindFirstObjectByType<MM2Duel>();
        }

        internal static void Click(string text)
        {
            GuiDraw item = EngineHost.FindText(text);
            // Fails with the missing caption instead of a null reference when the text is not
            // drawn.
            Assert.True(item != null, "no \"" + text + "\" on screen");
            Vector2 c = item.Rect.center;
            EngineHost.MouseMove(c.x, c.y);
            EngineHost.MouseDown(c.x, c.y);
            // One frame between press and release lets the UI see the button go down and come up
            // on different frames.
            EngineHost.Frame();
            EngineHost.MouseUp(c.x, c.y);
            // Two frames after the release let the click's handler run and the next screen be
            // drawn before a later FindText.
            EngineHost.Frames(2);
        }

        internal static void Hold(KeyCode key, float seconds)
        {
            // The key stays down for the given real time, so held effects such as aiming or
            // walking scale with seconds; one frame after the release lets the release be seen.
            EngineHost.KeyDown(key);
            EngineHost.Wait(seconds);
            EngineHost.KeyUp(key);
            EngineHost.Frame();
        }

        internal static bool WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < end) EngineHost.Wait(0.05f);
            // The condition is checked once more at the end, so a state reached during the last
            // wait still counts.
            return done();
        }

        static MM2Duel StartMatch(bool solo)
        {
            MM2Duel duel = Boot();
            // Player 1 always takes Post and Relay. In pass and play, Player 2 waits 1.2 s at the
            // handoff, claims the device, then takes Cargo and Zip.
            Click(solo ? "Single Player" : "Pass and Play");
            Click("Post");
            Click("Relay");
            if (!solo)
            {
                EngineHost.Wait(1.2f);
                Click("I'm Player 2");
                Click("Cargo");
                Click("Zip");
            }
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), "the match did not start: " + duel.Status);
            return duel;
        }

        // The same crews again on open ground, so every carrier can be reached.
        static void RestartOnOpenGround(MM2Duel duel)
        {
            MM2Scene scene = duel.GetComponent<MM2Scene>();
            scene.SelectedArenaId = "lunar-turquoise";
            scene.SelectedTerrain = MM2TerrainKind.Standard;
            // StartDuel reuses the current left and right kinds, so only the arena and terrain
            // change.
            duel.StartDuel(duel.LeftKind, duel.RightKind);
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), duel.Status);
        }

        // Angle and power whose flight meets the nearest opponent's body before any ground.
        static bool AimAtNearest(MM2Duel duel, out float degrees, out float power)
        {
            int me = duel.ActivePlayer, target = duel.NearestOpponent(me);
            Vector3 feet = duel.CarrierPosition(me), goal = duel.CarrierPosition(target);
            // The carrier faces right when the target is level with it or to its right.
            int facing = goal.x >= feet.x ? 1 : -1;
            // Searches 10 angles (30 to 75 in steps of 5) against 81 powers (20 to 100 in steps of
            // 1), 810 shots in all, and returns on the first hit. The out parameters are the loop
            // variables, so they hold that hit's angle and power.
            for (degrees = 30f; degrees <= 75f; degrees += 5f)
                for (power = 20f; power <= 100f; power += 1f)
                {
                    // The shot starts at the muzzle offset from the feet, passed through the
                    // duel's ClampLayeredMuzzle.
                    Vector2 origin = duel.ClampLayeredMuzzle(feet,
                        feet + (Vector3)MM2BodyGeometry.MuzzleOffset(facing, MM2Ballistics.Direction(degrees, facing)));
                    Vector2 velocity = MM2Ballistics.Launch(degrees, power, facing), from = origin;
                    // Steps the flight in 1/120 s slices for up to 6 s with the current wind. Each
                    // slice is swept against the target's body before the ground, so a slice that
                    // crosses both counts as a hit.
                    for (float t = 1f / 120f; t < 6f; t += 1f / 120f)
                    {
                        Vector2 to = MM2Ballistics.Position(origin, velocity, t, duel.Wind);
                        float fraction;
                        if (MM2BodyGeometry.SweepShot(from, to, goal, false, out fraction)) return true;
                        if (duel.SweepGround(from, to, out fraction)) break;
                        from = to;
                    }
                }
            // No hit in the whole grid: the out values are zeroed and the caller's assertion
            // fails.
            degrees = power = 0f;
            return false;
        }

        [Fact]
        public void TheStartShowsTheMainMenu()
        {
            MM2Duel duel = Boot();
            var menu = UnityEngine.Object.FindFirstObjectByType<MM2Menu>();
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Assert.Same(duel.gameObject, menu.gameObject);
            // Before any match the duel is Uninitialized, and the open menu blocks game input.
            Assert.Equal("Uninitialized", duel.Phase);
            Assert.True(duel.MenuOpen && duel.InputBlocked);
            // This is a test build (its service address is http://), so diagnostics show Layout Test.
            Assert.True(MM2FriendConfig.TestBuild && MM2LayoutLab.DiagnosticsAvailable);
            foreach (string caption in new[] { "Single Player", "Pass and Play", "Online", "Settings", "Layout Test", "Quit" })
                Assert.NotNull(EngineHost.FindText(caption));
        }

        [Fact]
        public void SettingsSetSoundHandAndSpacingAndTheNextStartKeepsThem()
        {
            MM2Duel duel = Boot();
            string data = Application.persistentDataPath;
            Click("Settings");
            // Off, Left and 20% set sound, hand and spacing during one visit to the Settings page.
            Click("Off");
            Click("Left");
            Click("20%");
            try
            {
                Assert.Equal(0f, AudioListener.volume);
                Assert.False(MM2Handedness.RightHanded);
                Assert.False(duel.PreferHumanOnRight);
                Assert.Equal(MM2SpacingOption.Closer20, MM2Spacing.Selected);
                Assert.NotNull(EngineHost.FindText("Your team plays from the left."));
                // A second boot on the same data folder must read back the saved sound and hand
                // settings.
                EngineHost.Boot(typeof(MM2Duel).Assembly, data, 1280, 720);
                EngineHost.Frames(2);
                Assert.False(UnityEngine.Object.FindFirstObjectByType<MM2Menu>().SoundOn);
                Assert.Equal(0f, AudioListener.volume);
                Assert.False(MM2Handedness.RightHanded);
            }
            finally
            {
                // Spacing is held in a static, so later tests get Original back.
                MM2Spacing.TrySelectFromUi(MM2SpacingOption.Original);
            }
        }

        [Fact]
        public void LayoutTestStartsItsSceneWithTheLabCrewsAndSwitchesInTheMatch()
        {
            MM2Duel duel = Boot();
            var menu = duel.GetComponent<MM2Menu>();
            Click("Layout Test");
            Assert.True(menu.LayoutTestOpen);
            Click("Turquoise · Standard");
            Click("Start Layout Test");
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), duel.Status);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            Assert.True(MM2LayoutLab.ActiveForMatch);
            Assert.Equal("lunar-turquoise--standard", MM2LayoutLab.AppliedCell);
            // The lab uses its own fixed crews (Post, Tuck, Cargo and Zip), not crews picked on a
            // menu.
            Assert.Equal(new[] { CarrierKind.Post, CarrierKind.Tuck, CarrierKind.Cargo, CarrierKind.Zip },
                new[] { duel.KindOf(0), duel.KindOf(1), duel.KindOf(2), duel.KindOf(3) });
            // The HUD switches the option in the match and leaves for the Layout Test page.
            Click("10% closer +30%");
            Assert.Equal(MM2LabOption.Closer10Plus30, MM2LayoutLab.AppliedOption);
            Click("Leave Layout Test");
            Assert.True(menu.OnLayoutTestPage);
        }

        [Fact]
        public void EscLeavesAMatchForTheMenuAndEscOnTheMenuResumesIt()
        {
            MM2Duel duel = StartMatch(true);
            var menu = duel.GetComponent<MM2Menu>();
            // A 0.05 s hold is one press. The first Esc opens the main menu over the match, and
            // the second returns to the match.
            Hold(KeyCode.Escape, 0.05f);
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Assert.True(duel.MenuOpen);
            Assert.NotNull(EngineHost.FindText("Single Player"));
            Hold(KeyCode.Escape, 0.05f);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            Assert.False(duel.MenuOpen);
            // The active side must get control back within two seconds.
            Assert.True(WaitFor(() => duel.CanAct, 2f), duel.Status);
        }

        [Fact]
        public void PassAndPlayHandsOverAndBacksOutOneStepAtATime()
        {
            MM2Duel duel = Boot();
            var menu = duel.GetComponent<MM2Menu>();
            Click("Pass and Play");
            Click("Post");
            Click("Relay");
            Assert.True(WaitFor(() => EngineHost.FindText("Pass to Player 2") != null, 2f), EngineHost.DumpScreen());
            Click("Player 1 picks again");
            Assert.NotNull(EngineHost.FindText("Player 1: tap two carriers"));
            // Picking again empties Player 1's crew before the new picks.
            Assert.Empty(menu.CrewPicks.Crew(0));
            Click("Post");
            Click("Relay");
            EngineHost.Wait(1.2f);
            Click("I'm Player 2");
            Assert.NotNull(EngineHost.FindText("Player 2: tap two carriers"));
            // Back on Player 2's picks returns to the handoff with Player 1's crew kept; Back there lets Player 1 pick again.
            Hold(KeyCode.Escape, 0.05f);
            Assert.NotNull(EngineHost.FindText("Player 1 picked Post + Relay."));
            Hold(KeyCode.Escape, 0.05f);
            Assert.NotNull(EngineHost.FindText("Player 1: tap two carriers"));
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            Assert.Equal("Uninitialized", duel.Phase);
        }

        [Fact]
        public void RInAnOfflineMatchRematchesTheCrewsOnANewArena()
        {
            MM2Duel duel = StartMatch(true);
            var menu = duel.GetComponent<MM2Menu>();
            MM2Scene scene = duel.GetComponent<MM2Scene>();
            // The rotation key of the arena and terrain before R, compared afterwards to show the
            // arena changed.
            string before = MM2RematchRotation.Key(scene.SelectedArenaId, scene.SelectedTerrain);
            int match = duel.MatchId;
            var crews = new[] { duel.KindOf(0), duel.KindOf(1), duel.KindOf(2), duel.KindOf(3) };
            Hold(KeyCode.R, 0.05f);
            // R starts a new match at once with a higher id while keeping all four kinds.
            Assert.True(duel.MatchId > match);
            Assert.Equal(1, menu.RematchRotations);
            Assert.NotEqual(before, MM2RematchRotation.Key(scene.SelectedArenaId, scene.SelectedTerrain));
            Assert.Equal(crews, new[] { duel.KindOf(0), duel.KindOf(1), duel.KindOf(2), duel.KindOf(3) });
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), duel.Status);
        }

        [Fact]
        public void QuitClosesTheGame()
        {
            Boot();
            Click("Quit");
            Assert.True(EngineHost.HasQuit);
            // The game's quit must ask for exit code 0.
            Assert.Equal(0, EngineHost.ExitCode);
        }

        [Fact]
        public void ASinglePlayerTurnByKeysFiresAndTheComputerAnswers()
        {
            MM2Duel duel = StartMatch(true);
            Assert.False(duel.IsComputerTurn);
            // Holding Up for 0.3 s raises the aim past 45 degrees, and holding S for 0.3 s drops
            // power below 80.
            Hold(KeyCode.UpArrow, 0.3f);
            Assert.True(duel.AimDegrees > 45f);
            Hold(KeyCode.S, 0.3f);
            Assert.True(duel.Power < 80f);
            Hold(KeyCode.Space, 0.05f);
            Assert.Equal(1, duel.ShotsFired);
            // After the single shot, the computer's side must become the active side in Ready.
            Assert.True(WaitFor(() => duel.IsComputerTurn && duel.Phase == "Ready", 10f), duel.Status);
            int turn = duel.TurnNumber;
            Assert.True(WaitFor(() => duel.ShotsFired == 2, 5f), "the computer did not fire: " + duel.Status);
            // && binds tighter than ||, so this finishes when the turn has moved past the computer
            // to a human turn, or when the match has ended.
            Assert.True(WaitFor(() => duel.TurnNumber > turn && !duel.IsComputerTurn || duel.IsFinished, 10f), duel.Status);
        }

        [Fact]
        public void TheTvRemoteMovesTheMenuFocusOpensThePageAndFiresInAMatch()
        {
            MM2Duel duel = Boot();
            var menu = duel.GetComponent<MM2Menu>();
            // As InitializeRemote sets the driver up where the platform has a remote.
            EngineHost.ConnectJoystick("Remote");
            var driver = menu.gameObject.AddComponent<MM2RemoteDriver>();
            // The private remote field is set by reflection so that the menu takes its input
            // through this driver.
            typeof(MM2Menu).GetField("remote", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(menu, driver);
            Assert.True(menu.RemoteOwnsInput);
            // As the assertions show: button 6 moves the mode cursor from 0 to 1, button 4 moves
            // it back, button 14 selects, button 5 moves the crew cursor and button 0 is Back.
            Hold(KeyCode.JoystickButton6, 0.05f);
            Assert.Equal(1, menu.ModeCursor);
            Hold(KeyCode.JoystickButton4, 0.05f);
            Assert.Equal(0, menu.ModeCursor);
            Hold(KeyCode.JoystickButton14, 0.05f);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            // Select takes the carrier under the cursor; moving and selecting again takes a
            // second, different carrier, which starts the match.
            CarrierKind first = menu.CrewCursor;
            Hold(KeyCode.JoystickButton14, 0.05f);
            Hold(KeyCode.JoystickButton5, 0.05f);
            Assert.NotEqual(first, menu.CrewCursor);
            Hold(KeyCode.JoystickButton14, 0.05f);
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), "the match did not start: " + duel.Status);
            // The duel's own keys no longer fire; the remote's Select does.
            Hold(KeyCode.Space, 0.05f);
            // Space fires nothing while the remote owns input.
            Assert.Equal(0, duel.ShotsFired);
            Hold(KeyCode.JoystickButton14, 0.05f);
            Assert.Equal(1, duel.ShotsFired);
            // Back opens the main menu, and Back there resumes the match.
            Hold(KeyCode.JoystickButton0, 0.05f);
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Hold(KeyCode.JoystickButton0, 0.05f);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
        }

        [Fact]
        public void AWalkIsLimitedByItsBudget()
        {
            MM2Duel duel = StartMatch(true);
            // Open ground, so nothing stops the walk before the budget runs out.
            RestartOnOpenGround(duel);
            Vector3 start = duel.CarrierPosition(duel.ActivePlayer);
            // 1.6 s of A walks left; the distance must be more than 0.5 and no more than
            // WalkBudget.
            Hold(KeyCode.A, 1.6f);
            Assert.True(WaitFor(() => duel.Phase == "Ready", 5f));
            float walked = Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - start.x);
            Assert.True(walked > 0.5f, "walked " + walked);
            Assert.True(walked <= MM2Duel.WalkBudget + 0.001f, "walked " + walked);
            // The moves remaining must equal the budget less the distance walked, within 0.01,
            // unless the budget is spent.
            Assert.True(Mathf.Abs(duel.MovesRemaining - (MM2Duel.WalkBudget - walked)) < 0.01f || duel.MovesRemaining == 0f);
            // A second hold spends whatever is left and cannot take the carrier further than the
            // budget from where it started.
            Hold(KeyCode.A, 1.6f);
            Assert.Equal(0f, duel.MovesRemaining);
            Assert.True(Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - start.x) <= MM2Duel.WalkBudget + 0.001f);
        }

        [Fact]
        public void HitsDoDamageAndAKnockOutEndsTheMatchWithTheRightWinner()
        {
            // Pass and play, so the test aims for both sides rather than letting a computer play
            // one.
            MM2Duel duel = StartMatch(false);
            RestartOnOpenGround(duel);
            bool damaged = false;
            // At most 40 shots; the loop ends early once the match finishes.
            for (int shot = 0; shot < 40 && !duel.IsFinished; shot++)
            {
                Assert.True(WaitFor(() => duel.IsFinished || duel.Phase == "Ready" && duel.CanAct, 10f), duel.Status);
                if (duel.IsFinished) break;
                int target = duel.NearestOpponent(duel.ActivePlayer);
                float before = duel.Health(target), degrees, power;
                Assert.True(AimAtNearest(duel, out degrees, out power));
                duel.SetAim(degrees, power);
                Assert.True(duel.Fire());
                // ImpactsResolved rising past the shot index means this shot's impact was handled
                // before the next aim is taken.
                Assert.True(WaitFor(() => duel.ImpactsResolved > shot || duel.IsFinished, 10f), duel.Status);
                if (duel.Health(target) < before) damaged = true;
            }
            Assert.True(damaged);
            Assert.True(duel.IsFinished, duel.Status);
            // Winner is a side, 0 or 1, and only the losing side has no one alive.
            Assert.InRange(duel.Winner, 0, 1);
            Assert.True(duel.LivingOnSide(duel.Winner) > 0);
            Assert.Equal(0, duel.LivingOnSide(1 - duel.Winner));
            Assert.Contains(duel.SideLabel(duel.Winner) + " wins", duel.Status);
        }
    }
}
