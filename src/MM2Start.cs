using UnityEngine;

namespace Moonmail2
{
    /// <summary>Builds the game's one object at launch and opens the main menu.</summary>
    public static class MM2Start
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (Object.FindFirstObjectByType<MM2Menu>() != null) return;
            Build("Moon Mail");
            MM2InviteRouting.Open(Application.absoluteURL);
        }

        // One game object on its main menu.
        static MM2Menu Build(string name)
        {
            var game = new GameObject(name);
            // The scene reads the saved selection and makes the camera before the duel takes it.
            var scene = game.AddComponent<MM2Scene>();
            var duel = game.AddComponent<MM2Duel>();
            var menu = game.AddComponent<MM2Menu>();
            game.AddComponent<MM2ControlTelemetry>();
            game.AddComponent<MM2ComputerPlayer>();
            // No match yet: the menu starts every match.
            duel.Initialize(scene, false);
            menu.Initialize(duel);
            return menu;
        }
    }

    /// <summary>
    /// Plays the computer's turns: after a beat it aims at the nearest opponent and fires, through
    /// MM2Duel.ComputerAction, which drops a plan made for a turn that has moved on.
    /// </summary>
    public sealed class MM2ComputerPlayer : MonoBehaviour
    {
        const float Beat = 0.8f, PlanStep = 1f / 60f, PlanSeconds = 8f;
        MM2Duel duel;
        int plannedMatch = -1, plannedTurn = -1;
        float fireAt;

        void Update()
        {
            if (duel == null) duel = GetComponent<MM2Duel>();
            if (duel == null || duel.Phase == "Uninitialized" || !duel.TurnReady || !duel.IsComputerTurn)
            { plannedTurn = -1; return; }
            if (plannedMatch != duel.MatchId || plannedTurn != duel.TurnNumber)
            {
                plannedMatch = duel.MatchId;
                plannedTurn = duel.TurnNumber;
                fireAt = Time.unscaledTime + Beat;
                return;
            }
            if (Time.unscaledTime < fireAt) return;
            float degrees, power;
            Plan(out degrees, out power);
            if (!duel.ComputerAction(duel.MatchId, duel.TurnNumber, duel.ActionVersion, () => { duel.SetAim(degrees, power); duel.Fire(); }))
                fireAt = Time.unscaledTime + Beat;
        }

        void Plan(out float bestDegrees, out float bestPower)
        {
            bestDegrees = 45f;
            bestPower = 70f;
            int me = duel.ActivePlayer, target = duel.NearestOpponent(me);
            if (target < 0) return;
            Vector3 feet = duel.CarrierPosition(me), targetFeet = duel.CarrierPosition(target);
            int facing = targetFeet.x >= feet.x ? 1 : -1;
            float best = float.MaxValue;
            for (float degrees = 25f; degrees <= 75f; degrees += 10f)
                for (float power = 20f; power <= 100f; power += 4f)
                {
                    Vector2 aim = MM2Ballistics.Direction(degrees, facing);
                    Vector2 origin = duel.ClampLayeredMuzzle(feet, feet + (Vector3)MM2BodyGeometry.MuzzleOffset(facing, aim));
                    float miss = Miss(origin, MM2Ballistics.Launch(degrees, power, facing), targetFeet);
                    if (miss < best) { best = miss; bestDegrees = degrees; bestPower = power; }
                }
            // A small spread, fixed per turn, so the computer is beatable.
            var spread = new System.Random(duel.MatchId * 7919 + duel.TurnNumber);
            bestPower += (float)(spread.NextDouble() - 0.5) * 6f;
        }

        // How far from the target's body a shot comes down; 0 for a direct hit.
        float Miss(Vector2 origin, Vector2 velocity, Vector3 targetFeet)
        {
            float wind = duel.Wind, fraction;
            Vector2 from = origin;
            for (float t = PlanStep; t < PlanSeconds; t += PlanStep)
            {
                Vector2 to = MM2Ballistics.Position(origin, velocity, t, wind);
                if (MM2BodyGeometry.SweepShot(from, to, targetFeet, false, out fraction)) return 0f;
                if (duel.SweepGround(from, to, out fraction))
                    return Vector2.Distance(Vector2.Lerp(from, to, fraction), MM2BodyGeometry.Center(targetFeet));
                if (MM2Ballistics.Missed(to, t)) break;
                from = to;
            }
            return float.MaxValue;
        }
    }
}
