/*
 * Turns a carrier's health on the duel into short-lived visual states, and places the camera and
 * the text over the carriers. Each watch component finds its own unit by scanning the duel for its
 * GameObject, then tracks last-seen health and two timers in Update; the motion and readability
 * subclasses only expose those timers under their own names. MM2CameraFraming fits a fixed world
 * box to the camera, and MM2CarrierOverlay projects each carrier to GUI pixels, draws its tag and
 * health, and hands the marked carrier's rectangles to MM2ActiveTurnMarker.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Watches one carrier's health on the duel: a hit flinches for a moment, a knockout plays
    /// an ending. Presentation only; the root never moves.
    /// </summary>
    public abstract class MM2CarrierWatch : MonoBehaviour
    {
        const float FlinchSeconds = 0.6f, EndingSeconds = 1f, EndingDrop = 0.5f;
        /// <summary>
        /// seenHp starts at -1 so the first health read is never taken for a hit; flinchLeft and
        /// ending are seconds.
        /// </summary>
        float seenHp = -1f, flinchLeft, ending;

        internal MM2Duel Owner { get; set; }

        int Unit()
        {
            if (Owner == null) return -1;
            // Rescanned on every property read and every Update; -1 while there is no owner or the
            // object is not a carrier of it.
            for (int u = 0; u < Owner.UnitCount; u++) if (Owner.CarrierObject(u) == gameObject) return u;
            return -1;
        }

        // Read against the current health, so a hit counts in the frame it lands.
        protected bool Hit
        {
            get
            {
                int u = Unit();
                // Also true before this frame's Update has run, by comparing live health with the
                // value from the last frame.
                return u >= 0 && (flinchLeft > 0f || seenHp >= 0f && Owner.Health(u) < seenHp);
            }
        }

        protected float EndingWeight
        {
            // Zero while the carrier is alive; half a second after health reaches 0 it is 0.5, and
            // it holds at 1 from one second on.
            get { int u = Unit(); return u < 0 || Owner.Health(u) > 0f ? 0f : Mathf.Clamp01(ending / EndingSeconds); }
        }

        /// <summary>
        /// Grows to 0.5 units as the ending completes, e.g. 0.25 halfway.
        /// </summary>
        protected float Drop { get { return EndingDrop * EndingWeight; } }

        void Update()
        {
            int u = Unit();
            if (u < 0) return;
            float hp = Owner.Health(u);
            // While paused the timers stand still, but a new hit below still restarts the flinch.
            if (!Owner.OfflinePresentationPaused)
            {
                flinchLeft = Mathf.Max(0f, flinchLeft - Time.deltaTime);
                if (hp <= 0f) ending += Time.deltaTime;
            }
            if (seenHp >= 0f && hp < seenHp) flinchLeft = FlinchSeconds;
            // A carrier back above zero health restarts its ending from nothing.
            if (hp > 0f) ending = 0f;
            // Stored after the hit test, so each drop in health flags exactly one new flinch.
            seenHp = hp;
        }
    }

    /// <summary>Poses: recoil, flinch and the knockout ending.</summary>
    public sealed class MM2CarrierMotion : MM2CarrierWatch
    {
        public float EndingCosmeticDrop { get { return Drop; } }
        public bool DamagePresentationActive { get { return Hit; } }
        /// <summary>
        /// True once the ending timer has reached EndingSeconds.
        /// </summary>
        public bool EndingHeld { get { return EndingWeight >= 1f; } }
    }

    /// <summary>Contrast and the knockout power-down.</summary>
    public sealed class MM2CarrierReadability : MM2CarrierWatch
    {
        public float CosmeticDrop { get { return Drop; } }
        public bool DamagePresentationActive { get { return Hit; } }
        public bool PoweredDown { get { return EndingWeight >= 1f; } }
        public float PowerDownWeight { get { return EndingWeight; } }
        // Carriers power down in place; there is no tip-over fallback.
        public bool RigidFallback { get { return false; } }
        public bool RigidHeld { get { return false; } }
    }

    /// <summary>Frames the 0..48 arena; a mirrored view looks from behind the play plane.</summary>
    public static class MM2CameraFraming
    {
        /// <summary>
        /// World box drawn on screen: 50 wide by 26 tall, one unit beyond the arena on left, right
        /// and bottom.
        /// </summary>
        const float Left = -1f, Right = 49f, Bottom = -1f, Top = 25f;

        public static float CarrierHeightScale { get { return MM2LayoutLab.CarrierScale; } }
        public static float PullPixelScale { get { return 1f; } }

        public static void Frame(Camera camera, bool mirrored)
        {
            if (camera == null) return;
            Rect pixels = camera.pixelRect;
            // A zero-height pixel rect falls back to 16:9 rather than dividing by zero.
            float aspect = pixels.height > 0f ? pixels.width / pixels.height : 16f / 9f;
            camera.orthographic = true;
            // Half-height is the larger of the height fit (13) and the width fit; at 16:9 that is
            // 25 / 1.78 ≈ 14.06, at an aspect of 2.5 it is 13.
            camera.orthographicSize = Mathf.Max((Top - Bottom) * 0.5f, (Right - Left) * 0.5f / aspect);
            // Centred on (24, 12); the mirrored view stands on the far side at z = 30 and turns
            // 180° about y to look back.
            camera.transform.position = new Vector3((Left + Right) * 0.5f, (Bottom + Top) * 0.5f, mirrored ? 30f : -30f);
            camera.transform.rotation = Quaternion.Euler(0f, mirrored ? 180f : 0f, 0f);
        }
    }

    public static class MM2WindowLayout
    {
        public static Rect NormalizedViewport(int width, int height)
        {
            // Always the full screen, whatever the size passed in.
            return new Rect(0f, 0f, 1f, 1f);
        }
    }

    /// <summary>Tags, health and the power readout over the carriers, with the active-turn marker.</summary>
    public static class MM2CarrierOverlay
    {
        public struct Layout
        {
            /// <summary>The visible arena in GUI pixels (y down).</summary>
            public Rect World;
            /// <summary>The HUD's control panel.</summary>
            public Rect Console;

            /// <summary>
            /// A zero-width console never overlaps, so an undrawn HUD blocks nothing.
            /// </summary>
            public bool OverlapsConsole(Rect r) { return Console.width > 0f && Console.Overlaps(r); }
        }

        /// <summary>
        /// Shared across calls and sized for eight carriers; units past the eighth get no tag or
        /// marker.
        /// </summary>
        static readonly Rect[] tags = new Rect[8];
        static readonly bool[] used = new bool[8];

        static Vector2 Gui(Camera camera, Vector3 world)
        {
            Vector3 s = camera.WorldToScreenPoint(world);
            // Screen points have their origin at the bottom left and GUI at the top left, so y is
            // flipped.
            return new Vector2(s.x, Screen.height - s.y);
        }

        public static void Draw(MM2Duel duel, in Layout layout, GUIStyle style)
        {
            Camera camera = duel.ArenaCamera;
            if (camera == null) return;
            // The unit that can act takes the marker; otherwise the one being presented.
            int marked = duel.ActionableUnit >= 0 ? duel.ActionableUnit : duel.PresentationUnit;
            Rect markedBody = default(Rect), power = default(Rect);
            bool powerShown = false;
            int count = Mathf.Min(duel.UnitCount, tags.Length);
            for (int u = 0; u < count; u++)
            {
                // Cleared before any skip, so an inactive carrier leaves no stale tag from an
                // earlier frame.
                used[u] = false;
                GameObject root = duel.CarrierObject(u);
                if (root == null || !root.activeInHierarchy) continue;
                Vector3 feet = root.transform.position;
                Vector2 low = Gui(camera, feet);
                Vector2 high = Gui(camera, feet + Vector3.up * (MM2Roster.Height(duel.KindOf(u)) * MM2CameraFraming.CarrierHeightScale));
                // Half the body width is the projected size of half a world unit, so the rect
                // scales with the camera.
                float half = Mathf.Abs(Gui(camera, feet + new Vector3(0.5f, 0f, 0f)).x - low.x);
                Rect body = new Rect(low.x - half, high.y, half * 2f, low.y - high.y);
                // A 160 × 20 tag centred above the body with a 4-pixel gap.
                tags[u] = new Rect(body.center.x - 80f, body.yMin - 24f, 160f, 20f);
                used[u] = true;
                GUI.Label(tags[u], duel.PlayerLabel(u) + "  HP " + Mathf.RoundToInt(duel.Health(u)), style);
                if (u != marked) continue;
                markedBody = body;
                // The aim readout is drawn only for the marked carrier when it is the active,
                // living player.
                if (u == duel.ActivePlayer && duel.Living(u))
                {
                    power = new Rect(body.xMax + 6f, body.center.y - 10f, 110f, 20f);
                    powerShown = true;
                    GUI.Label(power, Mathf.RoundToInt(duel.AimDegrees) + "° · " + Mathf.RoundToInt(duel.Power), style);
                }
            }
            // No marker when the marked unit is out of range or was skipped this frame.
            if (marked < 0 || marked >= count || !used[marked]) return;
            MM2ActiveTurnMarker.Draw(MM2ActiveTurnMarker.Place(markedBody, tags, used, count, power, powerShown, layout));
        }
    }
}
