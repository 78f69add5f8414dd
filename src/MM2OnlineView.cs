using System.Runtime.CompilerServices;
using UnityEngine;

namespace Moonmail2.Net
{
    /// <summary>
    /// Mirrors the field for the local human's hand. Presentation only: the camera looks at the
    /// play plane from behind, so screen x flips while gameplay coordinates stay as they are.
    /// </summary>
    public sealed class MM2OnlineView
    {
        static readonly ConditionalWeakTable<Camera, MM2OnlineView> views = new ConditionalWeakTable<Camera, MM2OnlineView>();
        readonly Camera camera;

        MM2OnlineView(Camera camera) { this.camera = camera; }

        public bool Mirrored { get; private set; }

        /// <summary>One view per camera, so an old one never keeps a camera mirrored.</summary>
        public static MM2OnlineView Bind(Camera camera)
        {
            if (camera == null) return null;
            return views.GetValue(camera, c => new MM2OnlineView(c));
        }

        public void SetMirrored(bool on)
        {
            if (Mirrored == on) return;
            Mirrored = on;
            MM2CameraFraming.Frame(camera, on);
        }

        /// <summary>Side 0 stands on the left; mirror when that puts the side on the unwanted hand.</summary>
        public static bool ShouldMirror(int side, bool rightHanded)
        {
            return side >= 0 && (side == 0) == rightHanded;
        }
    }
}
