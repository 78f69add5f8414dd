using UnityEngine;

namespace Moonmail2
{
    // Facts of the device the menu lays out for. Desktop builds have no touch screen.
    public static class MM2TouchProfile
    {
        public static bool Active
        {
            get
            {
#if UNITY_IOS || UNITY_ANDROID
                return true;
#else
                return false;
#endif
            }
        }

        // Screen pixels per OS point; desktop screens count one to one.
        public static float PixelsPerPoint { get { return 1f; } }

        /// <summary>
        /// Fits the 1440 x 900 design space into the screen: scale, offset, the layout size in
        /// design units, and the whole screen in design units.
        /// </summary>
        public static void MenuFrame(out float scale, out Vector2 offset, out float width, out float height, out Rect bleed)
        {
            scale = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
            offset = Vector2.zero;
            width = Screen.width / scale;
            height = Screen.height / scale;
            bleed = new Rect(0f, 0f, width, height);
        }
    }
}
