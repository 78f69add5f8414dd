using UnityEngine;

namespace Moonmail2
{
    // TV-remote input. Only TV builds have a remote; elsewhere the driver is never added and
    // keyboard and mouse drive the menu.
    public sealed class MM2RemoteDriver : MonoBehaviour
    {
        public static bool PlatformSupported
        {
            get
            {
#if UNITY_TVOS
                return true;
#else
                return false;
#endif
            }
        }

        /// <summary>This frame's remote input, as handed to the menu's RemoteStep.</summary>
        public MM2RemoteInput Input { get; private set; }

        MM2Menu menu;
        MM2Duel duel;
        MM2RemoteFrame last;

        void OnEnable()
        {
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            if (duel != null) duel.RemoteOwnsInput = true;
        }

        void OnDisable()
        {
            if (duel != null) duel.RemoteOwnsInput = false;
        }

        void Update()
        {
            MM2RemoteFrame frame = Read();
            Input = Step(last, frame);
            last = frame;
            if (menu == null || duel == null) return;
            if (menu.IsOpen || Input.Back.Pressed) { menu.RemoteStep(Input); return; }
            Play(duel, frame);
        }

        // The engine reports the remote as a joystick: the directions as D-pad buttons 4-7 (up,
        // right, down, left), a click of the touch surface as button 14 (A), Play/Pause as
        // button 15 (X) and Menu as button 0 (pause).
        static MM2RemoteFrame Read()
        {
            var frame = new MM2RemoteFrame();
            foreach (string name in UnityEngine.Input.GetJoystickNames())
                if (!string.IsNullOrEmpty(name)) frame.Connected = true;
            if (!frame.Connected) return frame;
            frame.Up = UnityEngine.Input.GetKey(KeyCode.JoystickButton4);
            frame.Right = UnityEngine.Input.GetKey(KeyCode.JoystickButton5);
            frame.Down = UnityEngine.Input.GetKey(KeyCode.JoystickButton6);
            frame.Left = UnityEngine.Input.GetKey(KeyCode.JoystickButton7);
            frame.Select = UnityEngine.Input.GetKey(KeyCode.JoystickButton14);
            frame.PlayPause = UnityEngine.Input.GetKey(KeyCode.JoystickButton15);
            frame.Back = UnityEngine.Input.GetKey(KeyCode.JoystickButton0);
            return frame;
        }

        static MM2RemoteInput Step(MM2RemoteFrame previous, MM2RemoteFrame current)
        {
            var input = new MM2RemoteInput();
            input.Back.Pressed = current.Back && !previous.Back;
            input.Select.Pressed = current.Select && !previous.Select;
            input.PlayPause.Pressed = current.PlayPause && !previous.PlayPause;
            input.StepX = (current.Right && !previous.Right ? 1 : 0) - (current.Left && !previous.Left ? 1 : 0);
            input.StepY = (current.Down && !previous.Down ? 1 : 0) - (current.Up && !previous.Up ? 1 : 0);
            return input;
        }

        // The duel's keys on the remote: Left/Right walk (A/D), Up/Down aim (arrows) or, with
        // Play/Pause held, change power (W/S), Select fires (Space) and, once the match is over,
        // rematches (R).
        void Play(IMM2RemoteDuel match, MM2RemoteFrame frame)
        {
            if (match.IsFinished)
            {
                if (Input.Select.Pressed) match.Rematch();
                return;
            }
            if (!match.CanAct || match.PointerAimHeld) return;
            float dt = Mathf.Min(Time.deltaTime, MM2Duel.NetworkMoveInterval);
            float vertical = (frame.Up ? 1f : 0f) - (frame.Down ? 1f : 0f);
            if (vertical != 0f && frame.PlayPause) match.SetAim(match.AimDegrees, match.Power + vertical * 35f * dt);
            else if (vertical != 0f) match.SetAim(match.AimDegrees + vertical * 30f * dt, match.Power);
            match.MoveActive(((frame.Right ? 1f : 0f) - (frame.Left ? 1f : 0f)) * 2.5f * dt);
            if (Input.Select.Pressed) match.Fire();
        }
    }

    public struct MM2RemoteInput
    {
        public struct Button
        {
            public bool Pressed;
        }

        public Button Back, Select, PlayPause;
        /// <summary>-1, 0 or +1 on the frame a direction is pressed; +X right, +Y down.</summary>
        public int StepX, StepY;
    }

    public static class MM2RemoteFocus
    {
        public enum Online { Code, Connect }

        /// <summary>Main page focus: 0-2 the mode buttons, 3 the Settings gear.</summary>
        public static int Main(int current, int stepY)
        {
            return Mathf.Clamp(current + stepY, 0, 3);
        }
    }
}
