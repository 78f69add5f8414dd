using System;
using System.IO;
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
            string data = Path.Combine(Path.GetTempPath(), "mm2-duel-" + Guid.NewGuid().ToString("N"));
            EngineHost.Boot(typeof(MM2Duel).Assembly, data, 1280, 720);
            EngineHost.Frames(2);
            return UnityEngine.Object.FindFirstObjectByType<MM2Duel>();
        }

        static void Click(string text)
        {
            GuiDraw item = EngineHost.FindText(text);
            Assert.True(item != null, "no \"" + text + "\" on screen");
            Vector2 c = item.Rect.center;
            EngineHost.MouseMove(c.x, c.y);
            EngineHost.MouseDown(c.x, c.y);
            EngineHost.Frame();
            EngineHost.MouseUp(c.x, c.y);
            EngineHost.Frames(2);
        }

        static void Hold(KeyCode key, float seconds)
        {
            EngineHost.KeyDown(key);
            EngineHost.Wait(seconds);
            EngineHost.KeyUp(key);
            EngineHost.Frame();
        }

        static bool WaitFor(Func<bool> done, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < end) EngineHost.Wait(0.05f);
            return done();
        }

        static MM2Duel StartMatch(bool solo)
        {
            MM2Duel duel = Boot();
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
            duel.StartDuel(duel.LeftKind, duel.RightKind);
            Assert.True(WaitFor(() => duel.Phase == "Ready" && duel.CanAct, 5f), duel.Status);
        }

        // Angle and power whose flight meets the nearest opponent's body before any ground.
        static bool AimAtNearest(MM2Duel duel, out float degrees, out float power)
        {
            int me = duel.ActivePlayer, target = duel.NearestOpponent(me);
            Vector3 feet = duel.CarrierPosition(me), goal = duel.CarrierPosition(target);
            int facing = goal.x >= feet.x ? 1 : -1;
            for (degrees = 30f; degrees <= 75f; degrees += 5f)
                for (power = 20f; power <= 100f; power += 1f)
                {
                    Vector2 origin = duel.ClampLayeredMuzzle(feet,
                        feet + (Vector3)MM2BodyGeometry.MuzzleOffset(facing, MM2Ballistics.Direction(degrees, facing)));
                    Vector2 velocity = MM2Ballistics.Launch(degrees, power, facing), from = origin;
                    for (float t = 1f / 120f; t < 6f; t += 1f / 120f)
                    {
                        Vector2 to = MM2Ballistics.Position(origin, velocity, t, duel.Wind);
                        float fraction;
                        if (MM2BodyGeometry.SweepShot(from, to, goal, false, out fraction)) return true;
                        if (duel.SweepGround(from, to, out fraction)) break;
                        from = to;
                    }
                }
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
            Assert.Equal("Uninitialized", duel.Phase);
            Assert.True(duel.MenuOpen && duel.InputBlocked);
            foreach (string caption in new[] { "Single Player", "Pass and Play", "Online" })
                Assert.NotNull(EngineHost.FindText(caption));
        }

        [Fact]
        public void ASinglePlayerTurnByKeysFiresAndTheComputerAnswers()
        {
            MM2Duel duel = StartMatch(true);
            Assert.False(duel.IsComputerTurn);
            Hold(KeyCode.UpArrow, 0.3f);
            Assert.True(duel.AimDegrees > 45f);
            Hold(KeyCode.S, 0.3f);
            Assert.True(duel.Power < 80f);
            Hold(KeyCode.Space, 0.05f);
            Assert.Equal(1, duel.ShotsFired);
            Assert.True(WaitFor(() => duel.IsComputerTurn && duel.Phase == "Ready", 10f), duel.Status);
            int turn = duel.TurnNumber;
            Assert.True(WaitFor(() => duel.ShotsFired == 2, 5f), "the computer did not fire: " + duel.Status);
            Assert.True(WaitFor(() => duel.TurnNumber > turn && !duel.IsComputerTurn || duel.IsFinished, 10f), duel.Status);
        }

        [Fact]
        public void AWalkIsLimitedByItsBudget()
        {
            MM2Duel duel = StartMatch(true);
            RestartOnOpenGround(duel);
            Vector3 start = duel.CarrierPosition(duel.ActivePlayer);
            Hold(KeyCode.A, 1.6f);
            Assert.True(WaitFor(() => duel.Phase == "Ready", 5f));
            float walked = Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - start.x);
            Assert.True(walked > 0.5f, "walked " + walked);
            Assert.True(walked <= MM2Duel.WalkBudget + 0.001f, "walked " + walked);
            Assert.True(Mathf.Abs(duel.MovesRemaining - (MM2Duel.WalkBudget - walked)) < 0.01f || duel.MovesRemaining == 0f);
            Hold(KeyCode.A, 1.6f);
            Assert.Equal(0f, duel.MovesRemaining);
            Assert.True(Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - start.x) <= MM2Duel.WalkBudget + 0.001f);
        }

        [Fact]
        public void HitsDoDamageAndAKnockOutEndsTheMatchWithTheRightWinner()
        {
            MM2Duel duel = StartMatch(false);
            RestartOnOpenGround(duel);
            bool damaged = false;
            for (int shot = 0; shot < 40 && !duel.IsFinished; shot++)
            {
                Assert.True(WaitFor(() => duel.IsFinished || duel.Phase == "Ready" && duel.CanAct, 10f), duel.Status);
                if (duel.IsFinished) break;
                int target = duel.NearestOpponent(duel.ActivePlayer);
                float before = duel.Health(target), degrees, power;
                Assert.True(AimAtNearest(duel, out degrees, out power));
                duel.SetAim(degrees, power);
                Assert.True(duel.Fire());
                Assert.True(WaitFor(() => duel.ImpactsResolved > shot || duel.IsFinished, 10f), duel.Status);
                if (duel.Health(target) < before) damaged = true;
            }
            Assert.True(damaged);
            Assert.True(duel.IsFinished, duel.Status);
            Assert.InRange(duel.Winner, 0, 1);
            Assert.True(duel.LivingOnSide(duel.Winner) > 0);
            Assert.Equal(0, duel.LivingOnSide(1 - duel.Winner));
            Assert.Contains(duel.SideLabel(duel.Winner) + " wins", duel.Status);
        }
    }
}
