/*
 * Keeps one persistent component that turns incoming links and notification taps into menu
 * actions. Activated parses deep links, both the launch URL and later activations, into
 * PendingInvite. Each Update pulls taps from MM2FriendPush into PendingMatch. Both wait until a
 * menu exists and RouteTap or MenuReady let them through, and a pending match is always handled
 * before any invite. OnGUI separately draws the turn banner whose match and time MM2FriendNotify
 * holds.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Turns a notification tap or an incoming link into a game action, waiting
    /// until the menu is ready to take it.
    /// </summary>
    public sealed class MM2FriendHost : MonoBehaviour
    {
        /// <summary>
        /// The single live host; Awake claims it and OnDestroy releases it only if it still points
        /// at this object.
        /// </summary>
        static MM2FriendHost instance;
        /// <summary>
        /// The last URL that produced an id, so a link arriving both as absoluteURL and as an
        /// activation event is handled once.
        /// </summary>
        string lastLink;
        MM2Menu menu;

        public static MM2FriendHost Instance => instance;
        public string PendingInvite { get; private set; }
        public string PendingMatch { get; private set; }
        public int LinksSeen { get; private set; }

        /// <summary>
        /// Runs after the first scene loads and creates the host unless one exists;
        /// DontDestroyOnLoad keeps it across scene changes.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            if (instance != null) return;
            var host = new GameObject("Moon Mail saved-match links");
            DontDestroyOnLoad(host);
            host.AddComponent<MM2FriendHost>();
        }

        void Awake()
        {
            // A second copy removes itself before subscribing, so links are never handled twice.
            if (instance != null && instance != this)
            {
                Destroy(gameObject);
                return;
            }
            instance = this;
            Application.deepLinkActivated += Activated;
            // Handles a link the app was launched with; an empty absoluteURL returns at once.
            Activated(Application.absoluteURL);
            var credentials = MM2FriendStore.LoadCredentials();
            // The service is only started here when stored credentials are valid.
            if (credentials.Valid) MM2FriendService.Ensure();
        }

        void OnDestroy()
        {
            if (instance != this) return;
            instance = null;
            Application.deepLinkActivated -= Activated;
        }

        public void Activated(string url)
        {
            // lastLink is updated only after a successful parse, so a URL that yielded no id is
            // examined again if it returns.
            if (string.IsNullOrEmpty(url) || url == lastLink) return;
            // If the config cannot resolve, origin stays null and only the app-scheme, public-link
            // and friend-query forms are recognized.
            var baseUri = MM2FriendConfig.TryGetBase(out var uri, out _) ? uri : null;
            var origin = baseUri != null ? MM2FriendConfig.Origin(baseUri) : null;
            var id = MM2FriendLinks.Parse(url, origin);
            if (id == null) return;
            lastLink = url;
            PendingInvite = id;
            LinksSeen++;
            // Only the last four characters of the id are logged.
            Debug.Log("MM2_FRIEND link invite …" + id.Substring(Math.Max(0, id.Length - 4)));
        }

        static bool MenuReady(MM2Menu m)
        {
            // Ready means open on Main or Online and not in, or about to start, a multiplayer
            // game.
            if (m == null || !m.IsOpen) return false;
            if (m.Current != MM2Menu.Page.Main && m.Current != MM2Menu.Page.Online) return false;
            var online = m.Online;
            // A missing online component counts as ready; otherwise a ready match, or a connected
            // lobby with two or more players, blocks.
            return online == null || (!online.MatchReady && !(online.Connected && online.Players > 1));
        }

        public enum TapRoute { Hold, Open, Done }

        /// <summary>One route per notification tap: the match already on screen
        /// or still loading is a no-op; off the match page the tap opens once the
        /// menu is ready; on it, a ready match is only left while the local turn
        /// is open.</summary>
        public static TapRoute RouteTap(string tapped, bool menuReady, bool savedOnScreen,
            string current, MM2FriendPlay.Phase phase, bool localTurnOpen)
        {
            // Traces: tapped equals current while Loading gives Done; off the match page with the
            // menu busy gives Hold; another match on screen in Ready without the local turn gives
            // Hold until the turn opens.
            if (string.IsNullOrEmpty(tapped)) return TapRoute.Done;
            if (tapped == current && (savedOnScreen || phase == MM2FriendPlay.Phase.Loading)) return TapRoute.Done;
            if (!savedOnScreen) return menuReady ? TapRoute.Open : TapRoute.Hold;
            switch (phase)
            {
                case MM2FriendPlay.Phase.Ready: return localTurnOpen ? TapRoute.Open : TapRoute.Hold;
                // Any phase other than Ready keeps the tap waiting.
                default: return TapRoute.Hold;
            }
        }

        void Update()
        {
            // Tick runs before TakeTap each frame; a newer tap replaces any match still pending.
            MM2FriendPush.Tick();
            var tapped = MM2FriendPush.TakeTap(out _);
            if (!string.IsNullOrEmpty(tapped)) PendingMatch = tapped;
            if (PendingInvite == null && PendingMatch == null) return;
            if (menu == null) menu = FindFirstObjectByType<MM2Menu>();
            if (menu == null) return;
            if (PendingMatch != null)
            {
                var play = menu.GetComponent<MM2FriendPlay>();
                // Counts as on screen only on the Playing page with an attached play component.
                var inPlay = menu.Current == MM2Menu.Page.Playing && play != null && play.Attached;
                var current = play != null ? play.MatchId : "";
                var route = RouteTap(PendingMatch, MenuReady(menu), inPlay, current,
                    play != null ? play.State : MM2FriendPlay.Phase.Idle,
                    play != null && play.LocalTurnOpen);
                // Hold leaves PendingMatch set, so the same routing runs again next frame.
                if (route == TapRoute.Hold) return;
                var consumed = PendingMatch;
                // Cleared before opening, so each tap is acted on at most once.
                PendingMatch = null;
                var service = MM2FriendService.Ensure();
                if (route == TapRoute.Done) service.Note("tap match " + consumed + " is already open");
                else
                {
                    if (inPlay) service.Note("tap switches saved match " + current + " -> " + consumed);
                    menu.OpenFriendMatch(consumed);
                }
                // Returning here makes any pending invite wait until no match tap is pending.
                return;
            }
            if (!MenuReady(menu)) return;
            var invite = PendingInvite;
            PendingInvite = null;
            menu.OpenIncomingFriendInvite(invite);
        }

        // A short-lived banner offering to open the saved match where it is now
        // the player's turn; it hides after 12 seconds or on the matches page.
        void OnGUI()
        {
            var id = MM2FriendNotify.BannerMatch;
            // Unscaled time keeps the 12-second window running even when the game's time scale is
            // paused or changed.
            if (string.IsNullOrEmpty(id) || Time.unscaledTime - MM2FriendNotify.BannerAt > 12f) return;
            if (menu == null) menu = FindFirstObjectByType<MM2Menu>();
            if (!MenuReady(menu) || menu.FriendPage == MM2Menu.FriendView.Matches) return;
            GUI.depth = -30;
            var outer = GUI.matrix;
            float scale;
            Vector2 origin;
            float virtualWidth, virtualHeight;
            if (MM2TouchProfile.Active) MM2TouchProfile.MenuFrame(out scale, out origin, out virtualWidth, out virtualHeight, out _);
            else
            {
                // Fits a 1440x900 virtual canvas: at 2880x1800 the scale is 2 and the canvas stays
                // 1440x900; at 1920x900 the scale is 1 and the canvas widens to 1920.
                scale = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
                origin = Vector2.zero;
                virtualWidth = Screen.width / scale;
                virtualHeight = Screen.height / scale;
            }
            GUI.matrix = Matrix4x4.TRS(new Vector3(origin.x, origin.y, 0), Quaternion.identity, new Vector3(scale, scale, 1));
            try
            {
                // Anchored 40 units from the right edge; with a height of 900 its top sits at 772
                // and its bottom 36 units above the edge.
                var rect = new Rect(virtualWidth - 40 - 520, virtualHeight - 128, 520, 92);
                MM2MenuWidgets.Surface(rect, 22, 0.95f);
                MM2MenuArt.Round(new Rect(rect.x + 22, rect.center.y - 9, 18, 18), MM2MenuArt.Orange, 9, 0);
                MM2MenuArt.Label(new Rect(rect.x + 54, rect.y, rect.width - 250, rect.height),
                    "It's your turn in a saved match", MM2MenuArt.Text(22, TextAnchor.MiddleLeft, true), MM2MenuArt.Cream);
                if (MM2MenuWidgets.Button(new Rect(rect.xMax - 180, rect.y + 16, 160, 56), "Open", 26,
                    MM2MenuWidgets.Tone.Orange))
                {
                    // Clearing first stops the banner from offering the same match again.
                    MM2FriendNotify.ClearBanner();
                    menu.OpenFriendMatch(id);
                }
            }
            finally { GUI.matrix = outer; }
        }
    }
}
