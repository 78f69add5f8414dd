using UnityEngine;

namespace Moonmail2
{
    /// <summary>The in-app "your turn" banner and the clipboard.</summary>
    public static class MM2FriendNotify
    {
        public static string BannerMatch { get; private set; } = "";
        public static float BannerAt { get; private set; }

        /// <summary>Raised for every live match frame; the match on screen needs no banner.</summary>
        public static void LiveTurn(string matchId, bool yourTurn, string phase)
        {
            if (yourTurn && phase != "over" && matchId != MM2FriendPush.VisibleMatch)
            {
                BannerMatch = matchId ?? "";
                BannerAt = Time.unscaledTime;
            }
            // The turn was played elsewhere or the match ended.
            else if (matchId == BannerMatch) ClearBanner();
        }

        public static void ClearBanner() => BannerMatch = "";

        public static bool Copy(string text)
        {
            GUIUtility.systemCopyBuffer = text ?? "";
            return true;
        }

        // The desktop clipboard and alerts need no user gesture to arm.
        public static void ArmCopyOnPress(Rect area, string text) { }

        public static void ArmPermissionOnPress(Rect area) { }
    }
}
