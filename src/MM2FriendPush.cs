using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// Turn alerts. This platform has no alert provider: opting in is recorded on the device and
    /// nothing is ever delivered, so no push target is sent to the service. Taps arrive only
    /// through InjectTapForProof.
    /// </summary>
    public static class MM2FriendPush
    {
        const string PreferencePref = "turnAlerts";

        public struct PushStatus
        {
            public bool Offer;
            public string Line;
            public bool CanAsk;
        }

        static string preference;
        static string tapMatch;
        static int tapVersion;

        internal static string VisibleMatch { get; private set; }

        /// <summary>"on", "off", or "" when the player was never asked.</summary>
        public static string Preference
        {
            // Read once: the menu asks for Status on every GUI pass.
            get { return preference ?? (preference = MM2FriendJson.Str(MM2FriendStore.LoadPrefs(), PreferencePref, "")); }
            set
            {
                preference = value ?? "";
                Dictionary<string, object> prefs = MM2FriendStore.LoadPrefs();
                prefs[PreferencePref] = preference;
                MM2FriendStore.SavePrefs(prefs);
            }
        }

        public static PushStatus Status
        {
            get
            {
                string pref = Preference;
                if (pref == "on") return new PushStatus { Offer = true, Line = "Turn alerts are on for this device.", CanAsk = false };
                return new PushStatus
                {
                    Offer = true,
                    Line = pref == "off" ? "Turn alerts are off." : "Get an alert when it's your turn.",
                    CanAsk = true
                };
            }
        }

        public static string Detail => "no alert provider: the opt-in is kept on this device";

        public static string Unavailable() => null;

        // Nothing native to drain here.
        public static void Tick() { }

        public static void RequestOptIn() => Preference = "on";

        public static void SetVisibleMatch(string matchIdOrNull) => VisibleMatch = matchIdOrNull;

        public static string TakeTap(out int version)
        {
            string id = tapMatch;
            version = tapVersion;
            tapMatch = null;
            return id;
        }

        public static void InjectTapForProof(string matchId, int version)
        {
            tapMatch = matchId;
            tapVersion = version;
        }
    }
}
