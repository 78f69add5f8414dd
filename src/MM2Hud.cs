/*
 * Draws the in-match HUD and drives slingshot aiming, both reading and writing state on the same
 * MM2Duel. MM2Hud publishes its panel rect as Console each GUI pass, and MM2DragLaunch reads it so
 * a press on the panel never starts a pull. A pull runs Begin on the press edge, Track each frame,
 * then End, which fires or restores the aim saved at Begin; a new match or turn aborts it.
 * MM2ControlTelemetry accumulates timing reported about aim-guide retraces.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    /// <summary>The in-match readout: status, turn, wind, walk and aim, and the carrier overlay.</summary>
    public sealed class MM2Hud : MonoBehaviour
    {
        MM2Duel duel;
        GUIStyle style;

        /// <summary>The readout panel in GUI pixels; empty while nothing is drawn.</summary>
        internal Rect Console { get; private set; }

        public void Initialize(MM2Duel duel) { this.duel = duel; }

        /// <summary>The in-match Layout Test switch.</summary>
        public bool SwitchLayoutTest(MM2LabOption option, string cell)
        {
            return duel != null && duel.RestartLayoutTest(option, cell);
        }

        void OnGUI()
        {
            // Console is cleared whenever nothing is drawn, so the drag code stops treating that
            // screen area as the panel.
            if (duel == null || duel.MenuOpen || duel.Phase == "Uninitialized") { Console = default(Rect); return; }
            if (style == null) style = new GUIStyle { fontSize = 16 };
            style.normal.textColor = Color.white;
            // Fixed panel in GUI pixels; Line steps 24 pixels down per row from its top.
            Console = new Rect(12f, 10f, 560f, 120f);
            float y = Console.y;
            Line(ref y, duel.Status);
            Line(ref y, duel.PlayerLabel(duel.ActivePlayer) + " · Wind " + duel.WindLevel + " · Walk " + duel.MovesRemaining.ToString("0.0"));
            string aim = "Angle " + Mathf.RoundToInt(duel.AimDegrees) + "° · Power " + Mathf.RoundToInt(duel.Power);
            // A negative drag strength is left out of the line.
            if (duel.DragStrength >= 0f) aim += " · Drag " + Mathf.RoundToInt(duel.DragStrength * 100f) + "%";
            Line(ref y, aim);
            if (duel.NetworkWaiting) Line(ref y, "Waiting for the other side");
            // An end reason replaces the rematch row rather than sitting beside it.
            if (duel.NetworkEndReason.Length > 0) Line(ref y, duel.NetworkEndReason);
            // A finished shared match offers its rematch here; the menu decides how it is asked for.
            else if (duel.IsFinished && duel.IsNetworkMatch)
            {
                MM2Menu menu = GetComponent<MM2Menu>();
                if (menu != null && GUI.Button(new Rect(Console.x, y, 160f, 32f), "Rematch", style)) menu.RematchOnline();
                string note = menu != null && menu.Online != null && menu.Online.RematchStatus.Length > 0
                    && !duel.IsFriendMatch ? menu.Online.RematchStatus : MM2MatchResult.OnlineRematchNote;
                GUI.Label(new Rect(Console.x + 172f, y + 5f, 400f, 22f), note, style);
            }
            // Layout Test switches its option in the match, or goes back to its page.
            MM2Menu lab = MM2LayoutLab.ActiveForMatch ? GetComponent<MM2Menu>() : null;
            if (lab != null)
            {
                float x = Screen.width - 232f, ly = Console.y;
                foreach (var option in MM2LayoutLab.Options)
                {
                    if (GUI.Button(new Rect(x, ly, 220f, 26f), MM2LayoutLab.Label(option), style)) lab.SwitchLayoutTest(option);
                    // The option buttons stack down the right edge, 30 pixels apart.
                    ly += 30f;
                }
                if (GUI.Button(new Rect(x, ly, 220f, 26f), "Leave Layout Test", style)) lab.ExitLayoutTest();
            }
            Rect view = duel.ArenaCamera != null ? duel.ArenaCamera.pixelRect : new Rect(0f, 0f, Screen.width, Screen.height);
            var layout = new MM2CarrierOverlay.Layout
            {
                World = new Rect(view.x, Screen.height - view.yMax, view.width, view.height),
                Console = Console
            };
            MM2CarrierOverlay.Draw(duel, layout, style);
        }

        void Line(ref float y, string text)
        {
            GUI.Label(new Rect(Console.x, y, Console.width, 22f), text, style);
            y += 24f;
        }
    }

    /// <summary>
    /// Slingshot aiming: press on the active carrier, pull back and release to fire; the right
    /// button cancels. It keeps the duel's aim guide fresh while no pull is armed.
    /// </summary>
    public sealed class MM2DragLaunch : MonoBehaviour
    {
        // Pull lengths in body heights: shorter than DeadZone aims nothing, FullPull is power 100.
        const float DeadZone = 0.35f, FullPull = 3f;
        MM2Duel duel;
        MM2Hud hud;
        /// <summary>
        /// wasDown holds last frame's button so Begin runs only on the press, not while it is held.
        /// </summary>
        bool dragging, wasDown;
        /// <summary>
        /// match and turn are captured at Begin; if either changes mid-pull, Track ends the pull
        /// without firing.
        /// </summary>
        int unit, match, turn;
        Vector3 rootOffset;
        MM2Duel.AimSnapshot saved;

        void LateUpdate()
        {
            if (duel == null) duel = GetComponent<MM2Duel>();
            if (hud == null) hud = GetComponent<MM2Hud>();
            if (duel == null) return;
            Mouse mouse = Mouse.current;
            bool down = mouse != null && mouse.leftButton.isPressed;
            bool cancel = mouse != null && mouse.rightButton.isPressed;
            Vector2 pointer = mouse != null ? mouse.position.ReadValue() : Vector2.zero;
            if (dragging) Track(down, cancel, pointer);
            else if (down && !wasDown) Begin(pointer);
            wasDown = down;
            // The guide is refreshed except while a pull is both held and armed, when the pull's
            // own aim is shown.
            if (!(dragging && duel.PointerAimArmed)) duel.RefreshAimGuide();
        }

        void Begin(Vector2 pointer)
        {
            Vector2 anchor;
            float body;
            int facing;
            // Flipped to GUI coordinates to compare with the HUD's panel rect.
            Vector2 gui = new Vector2(pointer.x, Screen.height - pointer.y);
            if (!duel.CanAct || duel.PointerAimHeld || hud != null && hud.Console.Contains(gui) ||
                !duel.TryDragAnchor(out anchor, out body, out facing)) return;
            // The press has to land on the carrier.
            if ((pointer - anchor).magnitude > body * 0.6f) return;
            // Latching also returns the unit and root offset that Track passes back to follow the
            // carrier.
            if (!duel.TryLatchDragAnchor(anchor, out unit, out rootOffset)) return;
            // The aim before the pull, restored on cancel, on a release in the dead zone, or when
            // firing fails.
            saved = duel.CaptureAim();
            match = duel.MatchId;
            turn = duel.TurnNumber;
            dragging = true;
            duel.PointerAimHeld = true;
            duel.PointerAimArmed = false;
        }

        void Track(bool down, bool cancel, Vector2 pointer)
        {
            Vector2 anchor;
            float body;
            int facing;
            if (cancel || duel.MatchId != match || duel.TurnNumber != turn ||
                !duel.TryHeldDragAnchor(unit, rootOffset, out anchor, out body, out facing))
            { End(false); return; }
            // The parcel leaves along the pull, away from where the pointer is dragged.
            Vector2 pull = anchor - pointer;
            // Measured in body heights: with a 40-pixel body, a 60-pixel pull gives 1.5, which is
            // power 50; below 0.35, or 14 pixels, nothing is aimed.
            float strength = pull.magnitude / body;
            if (strength < DeadZone)
            {
                // Dropping back into the dead zone undoes any aim this pull set.
                if (duel.PointerAimArmed) duel.RestoreAim(saved);
                duel.PointerAimArmed = false;
            }
            else
            {
                // Multiplying x by facing measures the angle from the carrier's facing, so facing
                // -1 with a pull of (-30, 30) gives 45°.
                float degrees = System.MathF.Atan2(pull.y, pull.x * facing) * (180f / System.MathF.PI);
                duel.SetOriginalDragAim(degrees, 100f * strength / FullPull);
                duel.PointerAimArmed = true;
            }
            // Release is tested after the aim update, so the frame's last pull position is what
            // fires.
            if (!down) End(true);
        }

        void End(bool fire)
        {
            dragging = false;
            bool armed = duel.PointerAimArmed;
            duel.PointerAimHeld = false;
            duel.PointerAimArmed = false;
            // Fires only when the pull was armed and Fire accepts it; otherwise the saved aim
            // comes back.
            if (!(fire && armed && duel.Fire())) duel.RestoreAim(saved);
        }
    }

    /// <summary>Records what retracing the aim guide costs.</summary>
    public sealed class MM2ControlTelemetry : MonoBehaviour
    {
        public int Traces { get; private set; }
        public long TraceTicks { get; private set; }
        public long MaxTraceTicks { get; private set; }
        public int VisibleDashes { get; private set; }

        public void GuideLate(bool traced, long elapsedTicks, int visibleDashes, Vector2 velocity)
        {
            // Updated on every call; the totals below move only when a retrace happened.
            VisibleDashes = visibleDashes;
            if (!traced) return;
            Traces++;
            TraceTicks += elapsedTicks;
            if (elapsedTicks > MaxTraceTicks) MaxTraceTicks = elapsedTicks;
        }
    }
}
