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
