/*
 * Runs the game's full-screen menu with Unity's immediate-mode GUI. Update advances shared state
 * through Tick and reads keys for the current Page, and RemoteStep does the same for remote input.
 * OnGUI draws whichever page Current names. Every way into a match (StartPair, StartCrewMatch,
 * StartOnlineMatch, FriendMatchStarted) ends in Resume, which switches Current to Playing and
 * holds duel input until keys are released. The Online page also hosts the friend pages, whose
 * draw methods rebuild a string focus list on every GUI pass for FriendNavigate to walk.
 * Initialize must run first: without a duel, Update and OnGUI do nothing.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Moonmail2
{
    // Full-screen carrier selector. Uses Unity's legacy IMGUI for its solid
    // panels and accented controls.
    [DefaultExecutionOrder(-200)]
    public sealed class MM2Menu : MonoBehaviour
    {
        /// <summary>
        /// None means the ordinary Online lobby is drawn. Any other value replaces the whole Online
        /// page with that friend screen (see DrawOnline and DrawFriendPage).
        /// </summary>
        public enum FriendView { None, Invite, Matches, Incoming }

        /// <summary>
        /// Current holds one of these. Main, Crew and Online have their own Draw methods, while
        /// Selector, Arenas and TerrainTrials are drawn inline in OnGUI with the plain styles built
        /// by Styles.
        /// </summary>
        public enum Page { Main, Selector, Playing, Arenas, TerrainTrials, Crew, Online }
        /// <summary>
        /// BeginCrew, OpenOnline and StartLayoutTest set this. LeaveOnline and FriendMatchStarted
        /// reset it to None. ConfirmCrew switches on it to decide what a full crew does next.
        /// </summary>
        public enum PlayMode { None, Solo, Local, Online }

        // The friend pages on the Online path.
        public FriendView FriendPage { get; private set; } = FriendView.None;
        /// <summary>
        /// The invite fetched by OpenIncomingFriendInvite. It is null while the fetch runs and
        /// after a failed fetch; DrawIncomingPage shows the failed case as an invite that couldn't
        /// be opened.
        /// </summary>
        public MM2FriendInviteInfo FriendIncoming { get; private set; }
        /// <summary>
        /// Set when ShareFriendInvite gets a new invite back. While it is set, DrawInvitePage shows
        /// the link with Copy and Share instead of the Share invite button. FriendBack clears it,
        /// and so does revoking the invite with the same id.
        /// </summary>
        public MM2FriendInvite FriendShownInvite { get; private set; }
        /// <summary>
        /// Both entry rects are rewritten on every draw of the lobby entries, so callers outside
        /// can find the buttons. While another page shows, they keep their last values.
        /// </summary>
        public Rect FriendPlayEntryRect { get; private set; }
        public Rect FriendMatchesEntryRect { get; private set; }
        /// <summary>
        /// Id of the latest invite asked for. The GetInvite callback compares against it, so a
        /// slower reply for an earlier link is dropped instead of overwriting the newer page.
        /// </summary>
        public string FriendIncomingId { get; private set; } = "";
        /// <summary>
        /// Refusals and errors on the friend pages. DrawFriendPage puts this ahead of notes and
        /// hints in the bottom banner. EnterFriendPage clears it, so code that enters a page and
        /// then reports a reason must set this afterwards.
        /// </summary>
        public string FriendMessage { get; private set; } = "";
        /// <summary>
        /// Match id that OpenFriendMatch is opening. While it is non-empty, Select on the Matches
        /// page is ignored and that row reads Opening… instead of its age.
        /// </summary>
        public string FriendOpening { get; private set; } = "";

        // The host-only row quit confirmation. FriendNote is the short note
        // shown after a quit answer.
        public void RevealMatchRow(string matchId)
        {
            // DrawMatchRows scrolls to this row on its next draw and then clears the request. A
            // null id becomes empty, which means no request.
            revealRow = matchId ?? "";
        }
        /// <summary>
        /// Non-empty while the quit question is open. DrawFriendPage then disables the page beneath
        /// and draws DrawQuitConfirm on top.
        /// </summary>
        public string QuitConfirmId { get { return quitConfirmId; } }
        public string FriendNote { get { return friendNote; } }

        /// <summary>
        /// Lobby focus values for the two friend entries. They stay clear of the room controls,
        /// which use -1 for Open a room, 0 for Share, 1 for Start, 2 and 3 for the team swaps, and
        /// 4 upward for listed rooms.
        /// </summary>
        public const int FocusPlayFriend = -10, FocusYourMatches = -11;
        /// <summary>
        /// RematchNewArena picks at most this many cells. Each cell that fails to start is removed
        /// before the next pick.
        /// </summary>
        public const int MaxRematchAttempts = 4;
        /// <summary>
        /// PlayerPrefs key for sound. InitializeParts reads it with a default of 1, meaning on, and
        /// SetSound writes 1 or 0.
        /// </summary>
        public const string SoundPreferenceKey = "MoonMail.Sound";
        /// <summary>
        /// Delay between a crew filling up and ConfirmCrew running. TickCrewAdvance measures it in
        /// unscaled time, so a paused time scale doesn't stall it.
        /// </summary>
        public const float CrewAdvanceSeconds = 0.9f;

        /// <summary>
        /// friendBusy stops invite creation and acceptance from being sent twice.
        /// friendIncomingLoading spans a GetInvite request and its reply. friendCopied shows the
        /// copied hint until three seconds after friendCopiedAt.
        /// </summary>
        bool friendBusy, friendIncomingLoading, friendCopied;
        /// <summary>
        /// Captured on Repaint when the paste text field has keyboard focus. FriendNavigate then
        /// swallows all navigation, so arrows and Enter edit the text.
        /// </summary>
        bool friendPasteFocused;
        float friendCopiedAt;
        /// <summary>
        /// Code returned by RequestTransferCode. Its expiry, transferExpires, is passed with
        /// MM2FriendTime.NowMs to Until when the row is drawn.
        /// </summary>
        string transferCode = "";
        long transferExpires;
        /// <summary>
        /// transferEntry switches the transfer row to its code field. transferBusy disables its
        /// buttons while a request runs. transferTypedFocused mirrors text focus for the code
        /// field, as friendPasteFocused does for the paste field.
        /// </summary>
        bool transferEntry, transferBusy, transferTypedFocused;
        string transferTyped = "";
        string friendPaste = "";
        /// <summary>
        /// Native keyboard for the transfer code. Unlike friendKeyboard, it is polled inside
        /// DrawTransferRow rather than in TickFriend.
        /// </summary>
        TouchScreenKeyboard transferKeyboard;
        /// <summary>
        /// Focus order of the friend page. It is cleared and refilled on every OnGUI pass by the
        /// draw methods, in the order their controls are drawn. FriendNavigate and Focused index
        /// into it with friendFocus, so it always describes the most recent GUI pass.
        /// </summary>
        readonly List<string> friendActions = new List<string>();
        Vector2 friendScroll;
        /// <summary>
        /// Index into friendActions. FriendNavigate clamps it before use because the list can
        /// shrink between passes.
        /// </summary>
        int friendFocus;
        /// <summary>
        /// Native keyboard for the invite link. TickFriend polls it every frame, and it is closed
        /// when a friend match is left or the page is backed out of.
        /// </summary>
        TouchScreenKeyboard friendKeyboard;
        /// <summary>
        /// Id, opponent name and subtitle of the match being asked about. They are copied when the
        /// question opens, so the panel keeps its text even if the match list refreshes meanwhile.
        /// </summary>
        string quitConfirmId = "", quitConfirmName = "", quitConfirmLine = "";
        /// <summary>
        /// True while a Resign request is outstanding. It blocks a second confirm, cancelling, and
        /// opening a new question, and it disables every row's Quit button.
        /// </summary>
        bool quitBusy;
        /// <summary>
        /// friendNote is a short follow-up shown in the banner until five seconds after
        /// friendNoteAt, unless FriendMessage is set.
        /// </summary>
        string friendNote = "";
        float friendNoteAt;
        /// <summary>
        /// Column of the focused match row: 0 is Resume, 1 is Quit. Any vertical step resets it to
        /// 0.
        /// </summary>
        int rowColumn;
        /// <summary>
        /// Top offset of each match row inside the scroll content, header gaps included.
        /// DrawMatchRows grows the array to the next power of two when the list outgrows it.
        /// </summary>
        float[] rowY = new float[64];
        /// <summary>
        /// quitRowIndex is the friendActions index of the row whose quit question opened.
        /// focusAfterIndex and focusAfter carry a focus request to apply on the next friend page
        /// draw; -1 and empty mean no request.
        /// </summary>
        int quitRowIndex = -1, focusAfterIndex = -1;
        string focusAfter = "", revealRow = "";
        /// <summary>
        /// Looked up on the first sideways step FriendAcross sees. remoteLooked keeps a missing
        /// driver from being searched for again on every step.
        /// </summary>
        MM2RemoteDriver remoteDriver;
        bool remoteLooked;
        /// <summary>
        /// Cached QR texture and the text it encodes. Qr rebuilds the texture only when the text
        /// changes.
        /// </summary>
        Texture2D friendQr;
        string friendQrText = "";
        GUIStyle pasteStyle;
        Vector2 onlineRoomScroll;
        /// <summary>
        /// One of the focus values LobbyActions produces, or -999 when it produces none.
        /// </summary>
        int lobbyFocus;

        /// <summary>
        /// Remote-input driver that InitializeRemote adds on supported platforms. RemoteOwnsInput
        /// tests whether it is active and enabled.
        /// </summary>
        MM2RemoteDriver remote;
        TouchScreenKeyboard joinKeyboard;
        Vector2 terrainScroll;
        /// <summary>
        /// Set by Initialize. Until then Update and OnGUI return at once.
        /// </summary>
        MM2Duel duel;
        Texture2D hero;
        Texture2D selectorBackdrop;
        Texture2D scrim;
        Vector2 scroll;
        int cursor;
        /// <summary>
        /// After Resume, duel input stays blocked through unlockFrame, and after that until no
        /// action key, mouse button or touch is held. This keeps the press that started the match
        /// from reaching the game.
        /// </summary>
        int unlockFrame;
        bool releaseKeys;
        /// <summary>
        /// Resume does nothing until a match has started. LeaveOnline clears this after an online
        /// match, so Main can't resume a network duel that has ended.
        /// </summary>
        bool hasPlayed;
        int arenaCursor;
        Vector2 arenaScroll;
        /// <summary>
        /// Built once by Styles for the plain-skin pages.
        /// </summary>
        GUIStyle heading;
        GUIStyle body;
        GUIStyle quiet;
        GUIStyle action;
        GUIStyle nameStyle;
        /// <summary>
        /// Full drawable rectangle in menu coordinates, set by MenuMatrix. Backgrounds and scrims
        /// fill this rather than the w by h frame.
        /// </summary>
        Rect bleed;
        MM2OnlineSession online;
        /// <summary>
        /// previewShowing records whether Tick last asked the 3D preview to show, so Show and Hide
        /// run only on a change.
        /// </summary>
        MM2MenuCarrierPreview carrierPreview;
        bool previewShowing;
        /// <summary>
        /// True while the running match came from an online room. OpenMain then leaves the room,
        /// Rematch refuses, and OnGUI can show the connection-ended panel.
        /// </summary>
        bool onlineMatch;
        int crewCursor;
        /// <summary>
        /// Crews and cell of the last crew match StartCrewMatch started, cloned so that rematches
        /// restart them unchanged.
        /// </summary>
        CarrierKind[] lastCrewA;
        CarrierKind[] lastCrewB;
        string lastCrewArena;
        MM2TerrainKind lastCrewTerrain;
        /// <summary>
        /// Time and crew side of a pending automatic advance. TickCrewAdvance cancels it if the
        /// side changes before it is due.
        /// </summary>
        float crewAdvanceAt;
        int crewAdvanceSide;
        MM2RoomDirectory roomDirectory;
        TouchScreenKeyboard touchKeyboard;
        MM2LabOption labPick;

        /// <summary>
        /// Indexed by CarrierKind value and filled in Initialize. The fixed length of 12 requires
        /// every CarrierKind value to stay below 12.
        /// </summary>
        readonly Texture2D[] previews = new Texture2D[12];
        readonly bool[] available = new bool[12];
        /// <summary>
        /// Single message line for the current page, cleared by most page changes. ErrorBanner
        /// draws this field only, so callers that show other text swap it in and then restore it.
        /// </summary>
        string error = "";
        /// <summary>
        /// Overwritten by Initialize from the scene's selection; it changes only through
        /// SelectArena.
        /// </summary>
        string arenaId = "classic";
        /// <summary>
        /// Filled by OpenArenas for every public arena, as availability under the current terrain
        /// plus the reason when unavailable.
        /// </summary>
        readonly bool[] arenaAvailable = new bool[MM2ArenaCatalog.PublicIds.Length];
        readonly string[] arenaReasons = new string[MM2ArenaCatalog.PublicIds.Length];
        /// <summary>
        /// Kept by Sanitize to at most 12 upper-case letters and digits.
        /// </summary>
        string joinCode = "";
        /// <summary>
        /// One generator is shared by the computer crew, random cell picks and the rematch
        /// rotation.
        /// </summary>
        readonly System.Random menuRandom = new System.Random();
        /// <summary>
        /// Rects of the three mode buttons as last drawn by DrawMain, returned by LastModeRect.
        /// </summary>
        readonly Rect[] modeRects = new Rect[3];
        /// <summary>
        /// Cleared at the start of DrawCrew and filled per drawn card. CrewCardRect returns an
        /// empty rect for a kind not on the grid.
        /// </summary>
        readonly Rect[] crewRects = new Rect[12];
        bool focusJoinField = true;
        /// <summary>
        /// Default Layout Test cell, used until OpenLayoutTest copies the lab's current cell.
        /// </summary>
        string labCellPick = "lunar-turquoise--ridge";

        /// <summary>
        /// Colours for the plain-skin pages and the Styles textures. The other pages use
        /// MM2MenuArt's palette.
        /// </summary>
        static readonly Color Ink = new Color(0.025f, 0.13f, 0.15f);
        static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);
        static readonly Color Orange = new Color(1f, 0.43f, 0.18f);
        static readonly Color Aqua = new Color(0.43f, 0.88f, 0.81f);
        /// <summary>
        /// Index order matches OpenMode: 0 Solo, 1 Local, 2 Online.
        /// </summary>
        public static readonly string[] ModeLabels = { "Single Player", "Pass and Play", "Online" };
        /// <summary>
        /// Preferred Layout Test crews. LabCrew keeps the available kinds from these and fills any
        /// gap from the roster.
        /// </summary>
        public static readonly CarrierKind[] LabCrewA = { CarrierKind.Post, CarrierKind.Tuck };
        public static readonly CarrierKind[] LabCrewB = { CarrierKind.Cargo, CarrierKind.Zip };

        /// <summary>
        /// Set by RematchNewArena and RematchStarted: how many cells were eligible, the cell keys
        /// left and reached, the tier used, and how many starts it took.
        /// </summary>
        public int LastRematchOffered { get; private set; }
        public string LastRematchFrom { get; private set; } = "";
        public string LastRematchTo { get; private set; } = "";
        public int LastRematchTier { get; private set; } = -1; // -1 random

        /// <summary>
        /// Up to three cell keys recently left by rematches, oldest first. MM2RematchRotation.Pick
        /// receives it so those cells can be kept out.
        /// </summary>
        readonly List<string> rematchRecent = new List<string>();
        /// <summary>
        /// Both are set by RematchStarted from the duel's MatchId; -1 means none.
        /// </summary>
        int rematchChainMatch = -1, rematchPendingMatch = -1;
        public int LastRematchAttempts { get; private set; }
        public int RematchRotations { get; private set; }

        MM2FriendService FriendSvc
        {
            // Each access calls Ensure, so the service exists before any friend call uses it.
            get { return MM2FriendService.Ensure(); }
        }

        List<KeyValuePair<string, MM2TerrainKind>> RematchCells()
        {
            // Offered cells that fit the selected spacing. When none fit, all offered cells are
            // used instead, so a spacing choice can narrow a non-empty list but not empty it.
            var defaults = MM2CrewSelection.OfferedCells(null);
            var spacious = defaults.FindAll((c) => MM2Spacing.Fits(
                MM2TerrainSelection.CellId(c.Key, c.Value), MM2Spacing.Selected));
            return spacious.Count > 0 ? spacious : defaults;
        }

        void RematchStarted(int before, int attempts, int tier)
        {
            // Records where a rematch landed. The scene's current selection is preferred to the
            // stored last crew cell because it reflects what actually loaded.
            var scene = GetComponent<MM2Scene>();
            var from = lastCrewArena;
            var terrain = lastCrewTerrain;
            // SelectedTerrain is copied into a local before either field changes, so if reading it
            // throws, from and terrain keep the stored pair together.
            try { if (scene != null && !string.IsNullOrEmpty(scene.SelectedArenaId)) { var selectedTerrain = scene.SelectedTerrain; from = scene.SelectedArenaId; terrain = selectedTerrain; } }
            catch (Exception) { }
            LastRematchTo = MM2RematchRotation.Key(from, terrain);
            LastRematchTier = tier;
            LastRematchAttempts = attempts;
            // The chain follows MatchId. If it is unchanged by the start, as in before 7 and
            // MatchId 7, the pending match is 7 and the chain is 8. If it advanced to 8, the
            // pending match is -1 and the chain is 8.
            bool accepted = duel.MatchId == before;
            rematchPendingMatch = accepted ? before : -1;
            rematchChainMatch = accepted ? before + 1 : duel.MatchId;
            error = "";
        }

        public void RematchOnline()
        {
            // Order matters here. A friend match asks its own service. A finished network duel
            // asks the room and stops only if the room accepts. Anything else reopens Online with
            // a fresh room.
            if (FriendMatchActive) { FriendRequestRematch(); return; }
            if (online != null && duel != null
                && duel.IsNetworkMatch && duel.IsFinished
                && online.RequestRematch()) return;
            // The room's own arena and terrain are used when known, otherwise the last random
            // cell. savedOnline is captured before OpenMain, because LeaveOnline inside OpenMain
            // clears onlineMatch.
            string rematchArena = online != null && !string.IsNullOrEmpty(online.ArenaId) ? online.ArenaId : LastRandomArena;
            MM2TerrainKind rematchTerrain = online != null && !string.IsNullOrEmpty(online.ArenaId) ? online.Terrain : LastRandomTerrain;
            bool savedOnline = onlineMatch && !string.IsNullOrEmpty(rematchArena);
            OpenMain();
            OpenOnline();
            // Applied after OpenOnline so the session exists even if OpenOnline had to add it, and
            // while its new room is being made.
            if (savedOnline && online != null)
                online.SetRematchAvoid(rematchArena, rematchTerrain);
        }

        // === The friend surface ============================================
        public void OpenPlayAFriend()
        {
            // Enters the Invite page at once and registers in the background. On success the open
            // invites are refreshed; on failure the service's error fills the banner.
            EnterFriendPage(FriendView.Invite);
            FriendSvc.EnsureRegistered((ok) =>
            {
                if (ok) FriendSvc.RefreshInvites(null);
                else FriendMessage = FriendSvc.LastError;
            });
        }

        public void OpenYourMatches()
        {
            // Refreshes matches and the player record only for a registered device. Otherwise the
            // page shows its empty state without a request.
            EnterFriendPage(FriendView.Matches);
            if (FriendSvc.Registered) { FriendSvc.RefreshMatches(null); FriendSvc.RefreshMe(null); }
        }

        public void OpenIncomingFriendInvite(string inviteId)
        {
            // An invalid id leaves the current page as it is and only sets the message.
            if (!MM2FriendLinks.ValidId(inviteId))
            {
                FriendMessage = "That invite link isn't valid.";
                return;
            }
            // EnterFriendPage clears FriendMessage, and the id is stored before the request so the
            // callback's staleness check has the current value.
            EnterFriendPage(FriendView.Incoming);
            FriendIncomingId = inviteId;
            FriendIncoming = null;
            friendIncomingLoading = true;
            FriendSvc.GetInvite(inviteId, (info, err) =>
            {
                if (FriendIncomingId != inviteId) return; // a newer code won
                friendIncomingLoading = false;
                FriendIncoming = info;
                // A failed fetch leaves FriendIncoming null, which DrawIncomingPage shows as could
                // not be opened, with the service's reason in the banner.
                if (info == null) FriendMessage = err;
            });
        }

        void EnterFriendPage(FriendView view)
        {
            // Reaches the Online page without creating a room. Any page other than Main goes
            // through OpenMain first, so Main's cleanup runs. OpenOnline starts the room
            // directory, which the End below then stops.
            if (Current != Page.Online)
            {
                if (Current != Page.Main) OpenMain();
                OpenOnline(false);
            }
            // Room browsing belongs on Online, not over a friend page — close
            // the directory so no poll keeps running unseen.
            if (roomDirectory != null && roomDirectory.Active) roomDirectory.End();
            // Each page opens with no message, focus on its first action, scrolled to the top, and
            // no quit question.
            FriendPage = view;
            FriendMessage = "";
            friendFocus = 0;
            friendScroll = Vector2.zero;
            error = "";
            quitConfirmId = "";
        }

        bool FriendBack()
        {
            // False lets Back carry on with its own handling when no friend page is showing.
            if (FriendPage == FriendView.None || Current != Page.Online) return false;
            // An open quit question is closed and nothing else happens, so Back on the question
            // returns to the list.
            if (quitConfirmId.Length > 0) { CancelQuitFromRow(); return true; }
            if (friendKeyboard != null) { friendKeyboard.active = false; friendKeyboard = null; }
            FriendPage = FriendView.None;
            FriendMessage = "";
            FriendShownInvite = null;
            FriendOpening = "";
            // Returning to the Online page opens a listed room again when
            // none is held.
            if (online != null && !online.Connected && !online.Busy
                && string.IsNullOrEmpty(online.YourCode))
                online.CreateRoom(true);
            // Resumes directory polling that EnterFriendPage stopped.
            if (roomDirectory != null) roomDirectory.Begin();
            return true;
        }

        public void OpenFriendMatch(string matchId)
        {
            // MM2FriendPlay.For returns the play component for this menu; Attached tells whether
            // it is driving the current match.
            if (string.IsNullOrEmpty(matchId)) return;
            var play = MM2FriendPlay.For(this);
            // A running match that isn't a friend match is never interrupted.
            if (Current == Page.Playing && !play.Attached) return;
            // Leaving the Online page releases its room and its listing
            // before the shared duel state changes.
            if (Current != Page.Playing)
            {
                // A room that is connected, busy or match-ready is left before the friend match
                // takes the duel.
                if (online != null && (online.Connected || online.Busy || online.MatchReady))
                    online.LeaveRoom();
                if (roomDirectory != null && roomDirectory.Active) roomDirectory.End();
            }
            FriendOpening = matchId;
            FriendMessage = "";
            // FriendOpening stays set until the play reports back through FriendMatchStarted or
            // FriendMatchFailed, which both clear it.
            play.Begin(duel, this, matchId);
        }

        // MM2FriendPlay calls: the attached snapshot started or failed.
        public void FriendMatchStarted(MM2FriendPlay play)
        {
            // Clears the online and crew-match flags so that Rematch, OpenMain and OnGUI don't
            // treat this as an online room or an offline crew match. ConfigureMatch(2, 2) then
            // sets two people.
            FriendPage = FriendView.None;
            FriendOpening = "";
            Mode = PlayMode.None;
            onlineMatch = false;
            CrewMatchActive = false;
            ConfigureMatch(2, 2);
            var m = play.Match;
            if (m != null)
            {
                // Only the first carrier of each crew becomes a leader. The arena and terrain are
                // stored as the last random cell, so RematchOnline can avoid them.
                P1 = m.CrewKinds(0)[0];
                P2 = m.CrewKinds(1)[0];
                LastRandomArena = m.Arena;
                LastRandomTerrain = (MM2TerrainKind)m.Terrain;
            }
            hasPlayed = true;
            // hasPlayed is set first because Resume does nothing without it.
            Resume();
        }

        public void FriendMatchFailed(string message)
        {
            // A failure while playing ends the play and walks back to the Online page without a
            // room, so the Matches page has a page to sit on.
            if (Current == Page.Playing) { LeaveFriendMatch(); OpenMain(); OpenOnline(false); }
            FriendPage = FriendView.Matches;
            FriendOpening = "";
            FriendMessage = message;
            // The list is refreshed only for a registered device, so the failed match's state is
            // current.
            if (FriendSvc.Registered) FriendSvc.RefreshMatches(null);
        }

        // Leaving a loaded friend match returns to a refreshed Your Matches.
        public void FriendLeaveToMatches()
        {
            // OpenMain ends the friend match through LeaveFriendMatch. EnterFriendPage then
            // reopens Online without a room, straight on Your Matches.
            OpenMain();
            EnterFriendPage(FriendView.Matches);
            if (FriendSvc.Registered) FriendSvc.RefreshMatches(null);
        }

        void LeaveFriendMatch()
        {
            // Runs at the start of every OpenMain. The play is ended only when it is not Idle, so
            // an idle play is left untouched.
            var play = GetComponent<MM2FriendPlay>();
            if (play != null && play.State != MM2FriendPlay.Phase.Idle) play.End();
            FriendPage = FriendView.None;
            FriendOpening = "";
            if (friendKeyboard != null) { friendKeyboard.active = false; friendKeyboard = null; }
        }

        public bool FriendMatchActive
        {
            get
            {
                // Looked up on each read; false when the component is missing or not attached.
                var play = GetComponent<MM2FriendPlay>();
                return play != null && play.Attached;
            }
        }

        bool FriendRequestRematch()
        {
            var play = GetComponent<MM2FriendPlay>();
            // False when there is no attached play or the request is refused. RematchOnline
            // ignores the result once a friend match is active.
            return play != null && play.Attached && play.RequestRematch();
        }

        // Polled from Update: service availability and turn changes the
        // moment they resolve.
        void TickFriend()
        {
            // The surface's own refresh only runs while it is on screen.
            if (FriendPage != FriendView.None && Current == Page.Online)
                FriendSvc.MarkSurfaceVisible();
            // Leaving Online for any page drops the friend page, so a later return shows the
            // lobby.
            if (FriendPage != FriendView.None && Current != Page.Online)
                FriendPage = FriendView.None;
            // Both timers use unscaled time, so a paused time scale does not freeze the copied
            // hint or the note.
            if (friendCopied && Time.unscaledTime - friendCopiedAt > 3f) friendCopied = false;
            if (friendNote.Length > 0 && Time.unscaledTime - friendNoteAt > 5f) friendNote = "";
            // A saved pair started from the Online waiting room opens as a
            // saved friend match.
            if (online != null && online.SavedStart != null)
            {
                // The saved start is taken from the session and logged by room code before
                // anything else happens.
                var start = online.TakeSavedStart();
                FriendSvc.Note("opening saved match from Online room " + start.Code);
                FriendSvc.MarkSavedInUse();
                // Entering Matches first means that a failure, or leaving the match later, lands
                // on that list.
                if (Current == Page.Online && FriendPage == FriendView.None) EnterFriendPage(FriendView.Matches);
                if (FriendSvc.Registered) FriendSvc.RefreshMatches(null);
                OpenFriendMatch(start.MatchId);
            }
            // While the keyboard is visible, its text mirrors into friendPaste each frame. Once it
            // closes, Done opens the link; any other status just drops the keyboard and keeps the
            // last mirrored text.
            if (friendKeyboard != null)
            {
                if (friendKeyboard.status == TouchScreenKeyboard.Status.Visible)
                    friendPaste = friendKeyboard.text;
                else
                {
                    if (friendKeyboard.status == TouchScreenKeyboard.Status.Done)
                    {
                        friendPaste = friendKeyboard.text;
                        OpenPastedLink();
                    }
                    friendKeyboard = null;
                }
            }
        }

        // The two lobby entries, top right of the Online page.
        void DrawFriendEntries(float w, float h)
        {
            // Two 270-wide entries with a 20 gap, right-aligned 40 from the edge. With w 1440,
            // Your Matches spans 1130 to 1400 and Play a Friend spans 840 to 1110.
            const float width = 270f, height = 72f, gap = 20f, top = 30f;
            float right = w - 40f;
            var matchesRect = new Rect(right - width, top, width, height);
            var playRect = new Rect(right - 2f * width - gap, top, width, height);
            FriendPlayEntryRect = playRect;
            FriendMatchesEntryRect = matchesRect;
            if (MM2MenuWidgets.Button(playRect, "Play a Friend", 28,
                MM2MenuWidgets.Tone.Cream, keyboardFocusShown && lobbyFocus == FocusPlayFriend, enabled: true))
                OpenPlayAFriend();
            if (MM2MenuWidgets.Button(matchesRect, "Your Matches", 28,
                MM2MenuWidgets.Tone.Cream, keyboardFocusShown && lobbyFocus == FocusYourMatches, enabled: true))
                OpenYourMatches();
            // Reads the existing service instance only, so drawing the badge does not create the
            // service.
            int waiting = MM2FriendService.Instance != null ? MM2FriendService.Instance.YourTurnCount : 0;
            if (waiting > 0) Badge(new Vector2(matchesRect.xMax - 6f, matchesRect.y + 4f), waiting);
        }

        static void Badge(Vector2 c, int count)
        {
            // A 38-pixel round badge centred on c, with a translucent shadow 3 pixels lower.
            // Counts above nine read 9+.
            var r = new Rect(c.x - 19f, c.y - 19f, 38f, 38f);
            MM2MenuArt.Round(new Rect(r.x, r.y + 3f, r.width, r.height),
                new Color(0f, 0.03f, 0.05f, 0.30f), 19f);
            MM2MenuArt.Round(r, MM2MenuArt.Orange, 19f);
            MM2MenuArt.Label(r, count > 9 ? "9+" : count.ToString(),
                MM2MenuArt.Text(22, TextAnchor.MiddleCenter), MM2MenuArt.Ink);
        }

        // The two friend entries join the lobby's focus order.
        void FriendLobbyActions(List<int> actions)
        {
            // Appended after the room actions, so arrow focus reaches the friend entries after the
            // listed rooms.
            actions.Add(FocusPlayFriend);
            actions.Add(FocusYourMatches);
        }

        bool LobbySaved
        {
            // A connected two-player room in saved mode that has not yet reached MatchReady.
            get { return online != null && online.Connected && !online.MatchReady && online.SavedMode && online.Players == 2; }
        }
        bool LobbyLiveGroup
        {
            // A connected room of three or more that could be saved but is not, so the match will
            // be live only.
            get { return online != null && online.Connected && !online.MatchReady && online.SavedCapable && !online.SavedMode && online.Players >= 3; }
        }

        public string LobbyPlayersNote
        {
            get
            {
                // The saved note wins over the live-group note; a room in neither state shows the
                // general player range.
                if (LobbySaved) return "Saved match · continue it any time";
                if (LobbyLiveGroup) return online.Players + " players · live match, not saved";
                return "2–4 players";
            }
        }

        public string LobbyGuestNote
        {
            get
            {
                if (LobbySaved) return "Waiting for the host · saved match";
                if (LobbyLiveGroup) return "Waiting for the host · live match";
                return "Waiting for the host to start";
            }
        }

        bool FriendLobbySelect(int focus)
        {
            // True means the focus value was a friend entry and has been handled, so LobbyNavigate
            // stops there.
            if (focus == FocusPlayFriend) { OpenPlayAFriend(); return true; }
            if (focus == FocusYourMatches) { OpenYourMatches(); return true; }
            return false;
        }

        bool FriendNavigate(int step, bool select)
        {
            // Returns true whenever a friend page is showing, so LobbyNavigate never moves lobby
            // focus underneath it.
            if (FriendPage == FriendView.None) return false;
            // Text focus in either field swallows all navigation, so arrows and Enter reach the
            // field.
            if (friendPasteFocused || transferTypedFocused) return true;
            if (friendActions.Count == 0) return true;
            // An opening Matches row owns the connection.
            if (select && FriendOpening.Length > 0 && FriendPage == FriendView.Matches) select = false;
            friendFocus = Mathf.Clamp(friendFocus, 0, friendActions.Count - 1);
            // With a row focused, Left/Right choose between Resume and that
            // row's host-only Quit; while a quit question is open they move
            // between its answers.
            int across = FriendAcross(step);
            if (across != 0)
            {
                string action = friendActions[friendFocus];
                // While the quit question is open, Left and Right become ordinary steps between
                // quitcancel and quitconfirm.
                if (quitConfirmId.Length > 0)
                    step = across;
                else if (action.StartsWith("match:", StringComparison.Ordinal))
                {
                    var row = FriendRow(action.Substring(6));
                    // A finished match row offers no quit at all.
                    if (row != null && !row.Over) rowColumn = across > 0 ? 1 : 0;
                    // step is zeroed so a sideways press only changes the column, not the focused
                    // row.
                    step = 0;
                }
            }
            if (step != 0)
            {
                // Wraps in both directions. With 5 actions at focus 0, a step of -1 gives (0 - 1 +
                // 5) % 5 = 4. Any vertical move returns to the Resume column.
                friendFocus = (friendFocus + (step > 0 ? 1 : -1) + friendActions.Count) % friendActions.Count;
                rowColumn = 0;
            }
            // Select applies to the action focused after any move in this same call.
            if (select) FriendActivate(friendActions[friendFocus]);
            return true;
        }

        int FriendAcross(int step)
        {
            // A remote step counts as sideways only when the driver's latest input is purely
            // horizontal in the same direction; otherwise 0 leaves it as a vertical step.
            if (step != 0)
            {
                if (!remoteLooked) { remoteLooked = true; remoteDriver = FindFirstObjectByType<MM2RemoteDriver>(); }
                if (remoteDriver == null || remoteDriver.Input.StepY != 0 || remoteDriver.Input.StepX != step) return 0;
                return step;
            }
            // With no step given, Left and Right come straight from the legacy Input API.
            return Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;
        }

        // Match rows come in three groups — Your turn, Waiting, Finished —
        // with 48 px headers inside the scroll body.
        MM2FriendMatchSummary FriendRow(string id)
        {
            // Linear search over the service's current list; returns null for an id no longer
            // listed.
            foreach (var m in FriendSvc.Matches) if (m.Id == id) return m;
            return null;
        }

        // True while the named action owns the keyboard focus — unless a
        // quit question is open, which supersedes it.
        bool Focused(string action)
        {
            // While a quit question is open, only its two answers can show focus, so rows beneath
            // don't highlight.
            if (quitConfirmId.Length > 0 && action != "quitcancel" && action != "quitconfirm") return false;
            // Focus shows only on the keyboard profile, and only for the action at friendFocus in
            // the last-built list.
            return keyboardFocusShown && friendActions.Count > 0 && friendFocus >= 0
                && friendFocus < friendActions.Count && friendActions[friendFocus] == action;
        }

        /// <summary>
        /// Dispatches on the action strings the draw methods add. Prefixed actions carry an id
        /// after the prefix: match: and quit: carry a match id, revoke: an invite id.
        /// </summary>
        void FriendActivate(string action)
        {
            if (action == "share")
            {
                ShareInvite();
                return;
            }
            if (action == "copy") { CopyInvite(); return; }
            if (action == "systemshare") { SystemShareShown(); return; }
            if (action == "paste")
            {
                // Touch and remote input open the native keyboard.
                if (TouchScreenKeyboard.isSupported
                    && (MM2TouchProfile.Active || RemoteOwnsInput))
                {
                    OpenFriendKeyboard();
                    return;
                }
                // Without a native keyboard, the typed field text is parsed as is.
                OpenPastedLink();
                return;
            }
            if (action == "accept") { AcceptIncoming(); return; }
            if (action == "decline") { FriendBack(); return; }
            if (action.StartsWith("match:", StringComparison.Ordinal))
            {
                // Quit lives inside the row: the Quit column opens the question.
                var id = action.Substring(6);
                var row = FriendRow(id);
                if (rowColumn == 1 && row != null && !row.Over) { AskQuitFromRow(id); return; }
                // The Resume column, or a finished row, opens the match.
                OpenFriendMatch(id);
            }
            else if (action.StartsWith("quit:", StringComparison.Ordinal)) AskQuitFromRow(action.Substring(5));
            else if (action == "quitconfirm") ConfirmQuitFromRow();
            else if (action == "quitcancel") CancelQuitFromRow();
            else if (action == "play") OpenPlayAFriend();
            else if (action == "notify") MM2FriendPush.RequestOptIn();
            else if (action == "fresh")
            {
                // On success the match list is reloaded; on failure the service's error fills the
                // banner.
                FriendSvc.StartFresh((ok) =>
                {
                    if (!ok) FriendMessage = FriendSvc.LastError;
                    else FriendSvc.RefreshMatches(null);
                });
            }
            else if (action.StartsWith("revoke:", StringComparison.Ordinal)) RevokeInvite(action.Substring(7));
        }

        bool DrawFriendPage(float w, float h)
        {
            // Returns false when no friend page is shown, so DrawOnline draws the lobby instead.
            if (FriendPage == FriendView.None) return false;
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.45f, MM2MenuArt.TealDeep.g * 0.45f, MM2MenuArt.TealDeep.b * 0.45f, 0.74f));
            // The page beneath refills the list during this pass, and the quit question replaces
            // it further down.
            friendActions.Clear();
            bool quitting = FriendPage == FriendView.Matches && quitConfirmId.Length > 0;
            bool wasEnabled = GUI.enabled;
            // The previous GUI.enabled is kept and restored right after the page draws, so the
            // disabling stays inside this method.
            if (quitting) GUI.enabled = false; // nothing below answers behind a quit question
            switch (FriendPage)
            {
                case FriendView.Invite: DrawInvitePage(w, h); break;
                case FriendView.Matches: DrawMatchesPage(w, h); break;
                default: DrawIncomingPage(w, h); break;
            }
            GUI.enabled = wasEnabled;
            if (!quitting)
            {
                // A pending focus is applied once the page has refilled friendActions: by name
                // first, then by the saved index clamped to the list. For example, index 6 in a
                // list of four actions lands on 3.
                if (focusAfter.Length > 0 || focusAfterIndex >= 0)
                {
                    if (friendActions.Count > 0)
                    {
                        int i = focusAfter.Length > 0 ? friendActions.IndexOf(focusAfter) : -1;
                        if (i < 0 && focusAfterIndex >= 0)
                            i = Mathf.Min(focusAfterIndex, friendActions.Count - 1);
                        if (i >= 0) friendFocus = i;
                        focusAfter = "";
                        focusAfterIndex = -1;
                    }
                }
            }
            var banner = new Rect(40f, h - 68f, w - 80f, 50f);
            // Refusals and installation errors outrank the transient notes.
            string overlay = FriendMessage.Length > 0 ? FriendMessage
                : FriendSvc.Configured ? "" : FriendSvc.ConfigError;
            // The overlay is swapped into error for ErrorBanner, and the page's own error is
            // restored straight after.
            if (overlay.Length > 0) { var kept = error; error = overlay; ErrorBanner(banner); error = kept; }
            else if (friendNote.Length > 0) Hint(banner, friendNote);
            else if (friendCopied) Hint(banner, "Link copied. Paste it to your friend.");
            else if (FriendOpening.Length > 0 && !(FriendPage == FriendView.Matches && FriendSvc.Matches.Count == 0))
                // An empty Matches list shows its own opening line.
                Hint(banner, "Opening your match…");
            // The page's actions are dropped, so focus only cycles the two answers DrawQuitConfirm
            // adds.
            if (quitting) { friendActions.Clear(); DrawQuitConfirm(w, h); }
            return true;
        }

        void DrawInvitePage(float w, float h)
        {
            PageHeader("Play a Friend", "");
            var svc = FriendSvc;
            const float left = 40f, top = 136f;
            // The card is at most 640 wide or 46% of w. With w 1440 and h 900 it is 640 wide and
            // 900 - 136 - 90 = 674 tall.
            float cardW = Mathf.Min(640f, w * 0.46f);
            float cardH = h - top - 90f;
            MM2MenuWidgets.Surface(new Rect(left, top, cardW, cardH), 26f, 0.9f);
            MM2MenuArt.Label(new Rect(left + 28f, top + 20f, cardW - 56f, 44f),
                "Invite one friend", MM2MenuArt.Text(32, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(left + 28f, top + 74f, cardW - 56f, 96f),
                "Send a private link. The first friend who accepts plays a saved match with you. Take your turns whenever you like; Moon Mail keeps the board.",
                MM2MenuArt.Text(22, TextAnchor.UpperLeft, wrap: true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.9f));
            string[] promises =
            {
                "Only someone with your link can join.",
                "It works once and expires in 7 days.",
                "Cancel it any time before it's accepted.",
            };
            for (int i = 0; i < promises.Length; i++)
            {
                // Each promise takes a 40-pixel row, with its orange dot centred 18 pixels down.
                float y = top + 186f + i * 40f;
                MM2MenuArt.Round(new Rect(left + 30f, y + 12f, 12f, 12f), MM2MenuArt.Orange, 6f);
                MM2MenuArt.Label(new Rect(left + 54f, y, cardW - 84f, 36f), promises[i],
                    MM2MenuArt.Text(21, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            }
            var invite = FriendShownInvite;
            // The share buttons sit 108 pixels above the card's bottom edge.
            float by = top + cardH - 108f;
            if (invite == null)
            {
                friendActions.Add("share");
                // Sharing needs a configured service, no request in flight, and a device whose
                // saved matches are still its own.
                bool canShare = svc.Configured && !friendBusy && !svc.Revoked;
                if (MM2MenuWidgets.Button(new Rect(left + 28f, by, cardW - 56f, 76f),
                    friendBusy ? "Making your invite…" : "Share invite",
                    32, MM2MenuWidgets.Tone.Orange, Focused("share"), canShare))
                    ShareInvite();
            }
            else
            {
                float codeY = top + 316f;
                MM2MenuArt.Label(new Rect(left + 28f, codeY, cardW - 56f, 30f), "Your invite link",
                    MM2MenuArt.Text(20, TextAnchor.MiddleLeft),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.78f));
                var linkRect = new Rect(left + 28f, codeY + 34f, cardW - 56f, 56f);
                MM2MenuArt.Round(linkRect, new Color(0f, 0.06f, 0.08f, 0.75f), 14f);
                MM2MenuArt.Round(MM2MenuArt.Inset(linkRect, 2f),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.18f), 12f, 1.5f);
                LinkLabel(new Rect(linkRect.x + 16f, linkRect.y, linkRect.width - 32f, linkRect.height), invite.Url);
                bool canShare = MM2MacShare.Available;
                // With the system sheet available the two buttons split the width: for a 640 card
                // that is (640 - 56 - 16) / 2 = 284 each. Otherwise Copy link takes the full
                // width.
                float half = canShare ? (cardW - 56f - 16f) * 0.5f : cardW - 56f;
                if (canShare)
                {
                    friendActions.Add("systemshare");
                    if (MM2MenuWidgets.Button(new Rect(left + 28f, by, half, 76f), "Share",
                        30, MM2MenuWidgets.Tone.Orange, Focused("systemshare")))
                        SystemShareShown();
                }
                friendActions.Add("copy");
                var copyRect = new Rect(canShare ? left + 28f + half + 16f : left + 28f, by, half, 76f);
                // Arm the pasteboard write before the press completes.
                MM2FriendNotify.ArmCopyOnPress(copyRect, invite.Url);
                if (MM2MenuWidgets.Button(copyRect, "Copy link",
                    30, canShare ? MM2MenuWidgets.Tone.Cream : MM2MenuWidgets.Tone.Orange,
                    Focused("copy")))
                    CopyInvite();
            }
            float panelX = left + cardW + 36f;
            float panelW = w - panelX - 40f;
            MM2MenuWidgets.Surface(new Rect(panelX, top, panelW, cardH), 26f, 0.78f);
            // Under remote input, a QR code replaces the invite list and paste row, and the method
            // returns before drawing them.
            bool showQr = invite != null && RemoteOwnsInput;
            // With the QR shown the panel keeps a 20-pixel bottom margin; otherwise 150 pixels
            // stay free for the paste row.
            float listTop = top + 80f, panelBottom = top + cardH - (showQr ? 20f : 150f);
            if (showQr)
            {
                MM2MenuArt.Label(new Rect(panelX + 24f, top + 18f, panelW - 48f, 44f),
                    "Scan to send the invite", MM2MenuArt.Text(30, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                var qr = Qr(invite.Url);
                // The code is square, limited by both the panel width and the card height.
                float side = Mathf.Min(panelW - 80f, cardH - 160f);
                var frame = new Rect(panelX + (panelW - side) * 0.5f, top + 80f, side, side);
                MM2MenuArt.Round(MM2MenuArt.Inset(frame, -14f), MM2MenuArt.Cream, 18f);
                // Drawn only on Repaint, since textures paint in that event.
                if (qr != null && Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(frame, qr, ScaleMode.ScaleToFit, false);
                MM2MenuArt.Label(new Rect(panelX + 24f, frame.yMax + 22f, panelW - 48f, 30f),
                    "Point your phone's camera at the code.",
                    MM2MenuArt.Text(20, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                return;
            }
            MM2MenuArt.Label(new Rect(panelX + 24f, top + 18f, panelW - 48f, 44f), "Open invites",
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            var list = svc.Invites;
            var listRect = new Rect(panelX + 20f, listTop, panelW - 40f,
                panelBottom - listTop);
            // An empty list reads as loading only while a registered device has not yet loaded its
            // invites.
            if (list.Count == 0)
                MM2MenuArt.Label(listRect,
                    svc.InvitesLoaded || !svc.Registered
                        ? "No open invites" : "Loading your invites…",
                    MM2MenuArt.Text(26, TextAnchor.MiddleCenter, wrap: true),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
            else
            {
                const float rowH = 96f, gapR = 12f;
                // Each invite row is 96 tall plus a 12 gap. The vertical scrollbar appears only
                // when the rows overflow.
                float totalH = list.Count * (rowH + gapR);
                friendScroll = GUI.BeginScrollView(listRect, friendScroll,
                    new Rect(0, 0, listRect.width - 22f, totalH), false, totalH > listRect.height);
                long now = MM2FriendTime.NowMs;
                for (int i = 0; i < list.Count; i++)
                {
                    var inv = list[i];
                    var r = new Rect(0, i * (rowH + gapR), listRect.width - 24f, rowH);
                    MM2MenuArt.Round(r, new Color(1f, 1f, 1f, 0.07f), 18f);
                    // Only the last six characters of the id are shown after the ellipsis.
                    MM2MenuArt.Label(new Rect(r.x + 20f, r.y + 12f, r.width - 200f, 38f),
                        "Invite …" + Tail(inv.Id, 6), MM2MenuArt.Text(26, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                    // Until returns an empty string for some inputs, and then the row drops the
                    // time part.
                    string until = MM2FriendTime.Until(inv.ExpiresAt, now);
                    MM2MenuArt.Label(new Rect(r.x + 20f, r.y + 54f, r.width - 200f, 30f),
                        until.Length > 0 ? "Waiting for a friend · " + until : "Waiting for a friend",
                        MM2MenuArt.Text(20, TextAnchor.MiddleLeft),
                        new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
                    string revoke = "revoke:" + inv.Id;
                    friendActions.Add(revoke);
                    if (MM2MenuWidgets.Button(new Rect(r.xMax - 170f, r.y + 18f, 150f, 56f), "Cancel",
                        24, MM2MenuWidgets.Tone.Quiet, Focused(revoke)))
                        RevokeInvite(inv.Id);
                }
                GUI.EndScrollView();
            }
            // Drawn inside the panel's bottom 134 pixels, below the invite list.
            DrawPasteRow(new Rect(panelX + 24f, top + cardH - 134f, panelW - 48f, 120f));
        }

        // On the touch profile and under remote input the whole field opens
        // the native keyboard; otherwise it is an ordinary text field.
        void DrawPasteRow(Rect r)
        {
            MM2MenuArt.Label(new Rect(r.x, r.y, r.width, 32f), "Have a link from a friend?",
                MM2MenuArt.Text(22, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            var field = new Rect(r.x, r.y + 42f, r.width - 176f, 64f);
            MM2MenuArt.Round(field, new Color(0f, 0.06f, 0.08f, 0.75f), 14f);
            MM2MenuArt.Round(MM2MenuArt.Inset(field, 2f),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.22f), 12f, 1.5f);
            // The paste action is listed on both input paths, so keyboard focus can reach the Open
            // button.
            friendActions.Add("paste");
            bool nativeKeyboard = MM2TouchProfile.Active || RemoteOwnsInput;
            if (nativeKeyboard)
            {
                // An invisible button over the whole field opens the native keyboard on a tap.
                if (GUI.Button(field, GUIContent.none, GUIStyle.none)) OpenFriendKeyboard();
                MM2MenuArt.Label(new Rect(field.x + 16f, field.y, field.width - 32f, field.height),
                    friendPaste.Length > 0 ? friendPaste : "Enter invite link",
                    MM2MenuArt.Text(22, TextAnchor.MiddleLeft),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, friendPaste.Length > 0 ? 1f : 0.55f));
            }
            else
            {
                // The control name lets focus be tested. Focus is captured only on Repaint, so
                // each event pass reads the value from the last repaint.
                GUI.SetNextControlName("friend-paste");
                friendPaste = GUI.TextField(new Rect(field.x + 8f, field.y, field.width - 16f, field.height),
                    friendPaste ?? "", 512, PasteStyle);
                if (Event.current.type == EventType.Repaint)
                    friendPasteFocused = GUI.GetNameOfFocusedControl() == "friend-paste";
                // The placeholder shows only when the field is empty and unfocused.
                if (friendPaste.Length == 0 && GUI.GetNameOfFocusedControl() != "friend-paste")
                    MM2MenuArt.Label(new Rect(field.x + 16f, field.y, field.width - 32f, field.height),
                        "Paste invite link", MM2MenuArt.Text(22, TextAnchor.MiddleLeft),
                        new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.5f));
                var ev = Event.current;
                // Enter in the focused field opens the link, and the event is used so nothing else
                // reacts to the same key.
                if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter)
                    && GUI.GetNameOfFocusedControl() == "friend-paste") { OpenPastedLink(); ev.Use(); }
            }
            // With the native keyboard an empty field makes Open bring up the keyboard.
            if (MM2MenuWidgets.Button(new Rect(r.xMax - 160f, r.y + 42f, 160f, 64f), "Open",
                26, MM2MenuWidgets.Tone.Cream, Focused("paste"),
                friendPaste.Trim().Length > 0 || nativeKeyboard))
            {
                if (nativeKeyboard && friendPaste.Trim().Length == 0) OpenFriendKeyboard();
                else OpenPastedLink();
            }
        }

        GUIStyle PasteStyle
        {
            get
            {
                // Built once and shared by the paste and transfer text fields.
                if (pasteStyle != null) return pasteStyle;
                pasteStyle = new GUIStyle
                {
                    font = MM2MenuArt.UiFont, fontSize = 22,
                    alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip,
                    padding = new RectOffset(8, 8, 0, 0),
                };
                pasteStyle.normal.textColor = pasteStyle.focused.textColor =
                    pasteStyle.hover.textColor = MM2MenuArt.Paint(MM2MenuArt.Cream);
                return pasteStyle;
            }
        }

        /// <summary>
        /// Only one invite keyboard at a time. It uses the URL layout with the same 512-character
        /// limit as the text field.
        /// </summary>
        void OpenFriendKeyboard()
        {
            if (!TouchScreenKeyboard.isSupported)
            {
                FriendMessage = "The on-screen keyboard is unavailable on this device.";
                return;
            }
            if (friendKeyboard != null) return;
            friendKeyboard = TouchScreenKeyboard.Open(friendPaste ?? "", TouchScreenKeyboardType.URL,
                false, false, false, false, "Invite link", 512);
        }

        void OpenPastedLink()
        {
            // The field is cleared only on success, so a mistyped link stays for correction.
            var id = MM2FriendLinks.ParseTyped(friendPaste, FriendSvc.ServiceOrigin);
            if (id == null) { FriendMessage = "That doesn't look like a Moon Mail invite link."; return; }
            friendPaste = "";
            OpenIncomingFriendInvite(id);
        }

        /// <summary>
        /// Trims from the front with a leading ellipsis until the text fits the width or is 12
        /// characters or shorter. Each pass drops four characters and adds one, so a 40-character
        /// link becomes 37, then 34, and so on.
        /// </summary>
        void LinkLabel(Rect r, string url)
        {
            var style = MM2MenuArt.Text(22, TextAnchor.MiddleLeft);
            string shown = url ?? "";
            while (shown.Length > 12 && style.CalcSize(new GUIContent(shown)).x > r.width)
                shown = "…" + shown.Substring(Mathf.Min(shown.Length - 1, 4));
            MM2MenuArt.Label(r, shown, style, MM2MenuArt.Cream);
        }

        static string Tail(string s, int n)
        {
            // Empty for null or empty input, otherwise the last n characters, or the whole string
            // when it is shorter.
            return string.IsNullOrEmpty(s) ? "" : (s.Length > n ? s.Substring(s.Length - n) : s);
        }

        // The QR code for the invite link, rebuilt only when the link changes.
        Texture2D Qr(string text)
        {
            // The previous texture is destroyed before a new one is built. OnDestroy releases the
            // last one.
            if (friendQr != null && friendQrText == text) return friendQr;
            if (friendQr != null) Destroy(friendQr);
            friendQr = MM2FriendQr.Texture(text, 8);
            friendQrText = text;
            return friendQr;
        }

        void ShareInvite()
        {
            // The system share sheet opens only when it is available and input is local; under
            // remote input the QR code is shown instead.
            ShareFriendInvite(MM2MacShare.Available && !RemoteOwnsInput);
        }

        // Creates an invite and, when asked, opens the system share sheet.
        public void ShareFriendInvite(bool openSystemShare)
        {
            // Ignored while a request is in flight. An unconfigured service reports its error
            // without a request.
            if (friendBusy) return;
            var svc = FriendSvc;
            if (!svc.Configured) { FriendMessage = svc.ConfigError; return; }
            friendBusy = true;
            FriendMessage = "";
            svc.CreateInvite((invite, err) =>
            {
                friendBusy = false;
                if (invite == null) { FriendMessage = err; return; }
                FriendShownInvite = invite;
                // The sheet opens only after the invite exists, because it needs the URL.
                if (openSystemShare) SystemShareShown();
            });
        }

        // The requesting device owns the native share sheet.
        void SystemShareShown()
        {
            var invite = FriendShownInvite;
            if (invite == null) return;
            bool shared = false;
            // An exception counts the same as a refused share.
            try { shared = MM2MacShare.ShareCode(invite.Url); }
            catch (Exception) { }
            if (!shared) FriendMessage = "Sharing is unavailable here. Use Copy link instead.";
        }

        void CopyInvite()
        {
            var invite = FriendShownInvite;
            if (invite == null) return;
            // On success the copied hint starts its three-second run and any earlier message is
            // cleared.
            if (MM2FriendNotify.Copy(invite.Url))
            {
                friendCopied = true;
                friendCopiedAt = Time.unscaledTime;
                FriendMessage = "";
                return;
            }
            FriendMessage = "Copying is unavailable here. The link is shown above.";
        }

        void RevokeInvite(string id)
        {
            // The shown invite is cleared whenever its id matches, even if the revoke failed and
            // the error is shown.
            FriendSvc.RevokeInvite(id, (ok, err) =>
            {
                if (!ok) FriendMessage = err;
                if (FriendShownInvite != null && FriendShownInvite.Id == id) FriendShownInvite = null;
            });
        }

        void DrawMatchesPage(float w, float h)
        {
            // Layout states in order: a device that lost its saved matches, the notification
            // offer, the transfer row, then an opening, empty, loading or listed body.
            PageHeader("Your Matches", "");
            var svc = FriendSvc;
            // The primary action sits top right, leaving the body for lists.
            const float entryW = 270f, entryH = 72f, top = 30f, left = 40f;
            // Play a Friend sits top right, in the same place as the lobby entry for Your Matches.
            var playRect = new Rect(w - left - entryW, top, entryW, entryH);
            friendActions.Add("play");
            if (MM2MenuWidgets.Button(playRect, "Play a Friend",
                28, MM2MenuWidgets.Tone.Cream, Focused("play"), enabled: true))
                OpenPlayAFriend();
            const float panelX = 40f, panelY = 136f;
            float panelW = w - panelX * 2f;
            // With h 900 the panel is 900 - 136 - 90 = 674 tall.
            float avail = h - panelY - 90f;
            MM2MenuWidgets.Surface(new Rect(panelX, panelY, panelW, avail), 26f, 0.88f);
            float by = panelY + 20f;
            // On a device whose saved matches moved or were turned off, only Start fresh is
            // offered, and the method returns before the transfer row and the list.
            if (svc.Revoked)
            {
                MM2MenuArt.Label(new Rect(panelX + 28f, by, panelW - 56f, 80f),
                    "This device's saved matches moved to another device or were turned off. Start fresh to play saved matches here.",
                    MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true), MM2MenuArt.Cream);
                friendActions.Add("fresh");
                if (MM2MenuWidgets.Button(new Rect(panelX + 28f, by + 96f, 320f, 70f), "Start fresh",
                    28, MM2MenuWidgets.Tone.Orange, Focused("fresh")))
                    FriendActivate("fresh");
                return;
            }
            // Notification opt-in is offered inside this page, never at startup.
            var push = MM2FriendPush.Status;
            // The row takes 76 pixels plus a 16 gap, and the list below starts 92 lower.
            if (svc.Registered && push.Offer)
            {
                var pushRow = new Rect(panelX + 20f, by, panelW - 40f, 76f);
                MM2MenuArt.Round(pushRow, new Color(1f, 1f, 1f, 0.07f), 18f);
                MM2MenuArt.Label(new Rect(pushRow.x + 22f, pushRow.y, pushRow.width - 300f, pushRow.height),
                    push.Line, MM2MenuArt.Text(22, TextAnchor.MiddleLeft, wrap: true), MM2MenuArt.Cream);
                if (push.CanAsk)
                {
                    friendActions.Add("notify");
                    var btn = new Rect(pushRow.xMax - 260f, pushRow.y + 10f, 240f, 56f);
                    // Arm the OS alert grant.
                    MM2FriendNotify.ArmPermissionOnPress(btn);
                    if (MM2MenuWidgets.Button(btn, "Turn on", 26, MM2MenuWidgets.Tone.Orange,
                        Focused("notify")))
                        MM2FriendPush.RequestOptIn();
                }
                by += 92f;
            }
            const float moveH = 86f;
            // The transfer row is anchored to the panel bottom and drawn before the early returns
            // below, so it shows whether the list is empty, loading or opening.
            DrawTransferRow(new Rect(panelX + 20f, panelY + avail - moveH, panelW - 40f, 66f));
            var list = svc.Matches;
            // The list fills the space between the current y and the transfer row, keeping a
            // 20-pixel gap above the row.
            var listRect = new Rect(panelX + 20f, by, panelW - 40f, panelY + avail - 20f - moveH - by);
            // An open in progress with no rows yet replaces the list with a single line.
            if (FriendOpening.Length > 0 && list.Count == 0)
            {
                MM2MenuArt.Label(listRect, "Opening your match…",
                    MM2MenuArt.Text(28, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                return;
            }
            // An unregistered device counts as having no matches yet, without waiting for a load.
            if (!svc.Registered || (svc.MatchesLoaded && list.Count == 0))
            {
                MM2MenuArt.Label(new Rect(listRect.x, listRect.center.y - 90f, listRect.width, 56f),
                    "No saved matches yet",
                    MM2MenuArt.Text(36, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                MM2MenuArt.Label(new Rect(listRect.x, listRect.center.y - 30f, listRect.width, 40f),
                    "Two-player Online matches and friend invites wait here for your turn.",
                    MM2MenuArt.Text(24, TextAnchor.MiddleCenter),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.85f));
                return;
            }
            if (!svc.MatchesLoaded)
            {
                MM2MenuArt.Label(listRect, "Loading your matches…",
                    MM2MenuArt.Text(28, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                return;
            }
            DrawMatchRows(listRect, svc, list);
            // The note sits just below the list body.
            if (svc.MatchesTruncated)
                MM2MenuArt.Label(new Rect(listRect.x, listRect.yMax + 2f, listRect.width, 22f),
                    "Showing your " + list.Count + " most recent matches.",
                    MM2MenuArt.Text(16, TextAnchor.MiddleRight),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.6f));
        }

        // Section headers inside the scroll body, per-row action tracking,
        // and scrolling the focused or revealed row into view.
        void DrawMatchRows(Rect body, MM2FriendService svc, List<MM2FriendMatchSummary> list)
        {
            // Two passes. The first lays out offsets (48 for each group header, 110 for each row)
            // and collects actions; the second draws only what is near the visible window. For
            // groups 0, 0, 1, the rows sit at 48, 158 and 316, and the content ends at 426.
            int n = list.Count;
            if (rowY.Length < n) rowY = new float[Mathf.NextPowerOfTwo(n)];
            float content = 0f, selectedY = -1f;
            int lastGroup = -1;
            for (int i = 0; i < n; i++)
            {
                var m = list[i];
                // Headers are added where the group changes, so the list must arrive sorted by
                // group.
                if (m.Group != lastGroup) { lastGroup = m.Group; content += 48f; }
                rowY[i] = content;
                friendActions.Add(m.OpenAction);
                if (Focused(m.OpenAction)) selectedY = content;
                content += 110f;
            }
            float end = content;
            // A reveal request scrolls so the row's header gap is visible, clamped to the
            // scrollable range, and it wins over focus tracking for this pass.
            if (revealRow.Length > 0)
            {
                for (int i = 0; i < n; i++)
                    if (list[i].Id == revealRow)
                    { friendScroll.y = Mathf.Clamp(rowY[i] - 48f, 0f, Mathf.Max(0f, end - body.height)); break; }
                revealRow = "";
            }
            else if (selectedY >= 0f)
            {
                // Keeps the focused row in view with 48 pixels above it, or with its 100-pixel
                // height fully inside the bottom edge.
                if (selectedY - 48f < friendScroll.y) friendScroll.y = Mathf.Max(0f, selectedY - 48f);
                else if (selectedY + 100f > friendScroll.y + body.height) friendScroll.y = selectedY + 100f - body.height;
            }
            friendScroll = GUI.BeginScrollView(body, friendScroll,
                new Rect(0f, 0f, body.width - 22f, end), false, end > body.height);
            // The visible window is widened by one row and one header on each side, so items
            // partly in view are still drawn.
            float visTop = friendScroll.y - 100f - 48f, visBottom = friendScroll.y + body.height + 48f;
            long now = MM2FriendTime.NowMs;
            lastGroup = -1;
            string[] headers = { "Your turn", "Waiting", "Finished" };
            // Header counts come from the service, not from this list.
            int[] counts = { svc.YourTurnCount, svc.WaitingCount, svc.FinishedCount };
            var mouse = Event.current.mousePosition;
            for (int i = 0; i < n; i++)
            {
                var m = list[i];
                float oy = rowY[i];
                if (m.Group != lastGroup)
                {
                    lastGroup = m.Group;
                    // Groups outside 0 to 2 fall back to the nearest header text.
                    int gi = Mathf.Clamp(m.Group, 0, 2);
                    if (oy >= visTop && oy - 48f <= visBottom)
                        MM2MenuArt.Label(new Rect(6f, oy - 48f + 6f, body.width - 40f, 36f),
                            headers[gi].ToUpperInvariant() + " · " + counts[gi],
                            MM2MenuArt.Text(20, TextAnchor.MiddleLeft), new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.7f));
                }
                // Rows outside the window are skipped, but only after the header check, so
                // lastGroup stays correct for the rows that follow.
                if (oy + 100f < visTop || oy > visBottom) continue;
                DrawMatchRow(new Rect(0f, oy, body.width - 24f, 100f), m, now, mouse);
            }
            GUI.EndScrollView();
        }

        // One row: Resume and an inline Quit, plus a left edge accent for
        // rows that need the player.
        void DrawMatchRow(Rect row, MM2FriendMatchSummary m, long now, Vector2 mouse)
        {
            bool selected = Focused(m.OpenAction);
            // Quit can hold focus only on an unfinished row with column 1 chosen; otherwise focus
            // sits on Resume.
            bool quitFocused = selected && !m.Over && rowColumn == 1;
            bool resumeFocused = selected && !quitFocused;
            bool hover = row.Contains(mouse);
            MM2MenuArt.Round(row,
                selected ? MM2MenuArt.Cream : new Color(1f, 1f, 1f, m.Group == 0 ? 0.14f : (hover ? 0.10f : 0.06f)), 20f);
            if (selected) MM2MenuArt.Round(MM2MenuArt.Inset(row, 3f), MM2MenuArt.Ink, 18f);
            if (m.Group == 0)
                MM2MenuArt.Round(new Rect(row.x, row.y + 16f, 6f, row.height - 32f), MM2MenuArt.Orange, 3f);
            const float actionsW = 318f; // Resume + Quit cluster
            // Text width leaves room for the 318-pixel action cluster, the 26-pixel left inset and
            // 250 pixels for the time and the dot.
            float textW = row.width - actionsW - 26f - 250f;
            MM2MenuArt.Label(new Rect(row.x + 26f, row.y + 12f, textW, 42f), m.Opponent,
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(row.x + 26f, row.y + 56f, textW, 32f), MatchLine(m),
                MM2MenuArt.Text(21, TextAnchor.MiddleLeft),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.85f));
            // The row being opened reads Opening… at full brightness instead of how long ago it
            // changed.
            string when = FriendOpening == m.Id ? "Opening…" : MM2FriendTime.Ago(m.UpdatedAt, now);
            MM2MenuArt.Label(new Rect(row.xMax - actionsW - 236f, row.y, 190f, row.height), when,
                MM2MenuArt.Text(20, TextAnchor.MiddleRight),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, FriendOpening == m.Id ? 1f : 0.7f));
            // The orange dot marks unseen rows and every your-turn row.
            if (m.Unseen || m.Group == 0)
                MM2MenuArt.Round(new Rect(row.xMax - actionsW - 34f, row.center.y - 9f, 18f, 18f), MM2MenuArt.Orange, 9f);
            var resume = new Rect(row.xMax - actionsW, row.y + (row.height - 64f) * 0.5f, 150f, 64f);
            if (MM2MenuWidgets.Button(resume, m.Over ? "Open" : "Resume",
                24, m.Group == 0 ? MM2MenuWidgets.Tone.Orange : MM2MenuWidgets.Tone.Cream, resumeFocused, enabled: true))
                OpenFriendMatch(m.Id);
            // Finished rows have no Quit button. It is disabled while a resign is in flight.
            if (!m.Over && MM2MenuWidgets.Button(
                new Rect(resume.xMax + 18f, resume.y, 132f, 64f), "Quit",
                24, MM2MenuWidgets.Tone.Quiet, quitFocused, enabled: !quitBusy))
                AskQuitFromRow(m.Id);
            // Touch opens the row as a whole.
            if (GUI.Button(row, GUIContent.none, GUIStyle.none)) OpenFriendMatch(m.Id);
        }

        // One quit question at a time, for an unfinished match.
        public void AskQuitFromRow(string matchId)
        {
            // Looks the row up fresh and refuses unknown or finished matches. It remembers the
            // row's place in the last-built focus list so focus can return there afterwards.
            if (quitBusy) return;
            MM2FriendMatchSummary m = null;
            foreach (var x in FriendSvc.Matches) if (x.Id == matchId) { m = x; break; }
            if (m == null || m.Over) return;
            quitRowIndex = friendActions.IndexOf(m.OpenAction);
            quitConfirmId = m.Id; quitConfirmName = m.Opponent;
            // friendFocus 0 lands on Keep playing, the first answer DrawQuitConfirm adds.
            quitConfirmLine = MatchLine(m); friendFocus = 0;
            FriendMessage = ""; friendNote = "";
        }

        public void CancelQuitFromRow()
        {
            // Ignored while a resign is in flight. Focus returns by name to the same row's Quit
            // column.
            if (quitBusy || quitConfirmId.Length == 0) return;
            focusAfter = "match:" + quitConfirmId;
            rowColumn = 1;
            quitConfirmId = "";
        }

        public void ConfirmQuitFromRow()
        {
            // The id and name are captured before the request, so the callback's note still names
            // the opponent after the question closes.
            string id = quitConfirmId, name = quitConfirmName;
            if (id.Length == 0 || quitBusy) return;
            quitBusy = true;
            FriendMessage = "";
            FriendSvc.Resign(id, (r) =>
            {
                quitBusy = false;
                quitConfirmId = "";
                // Focus returns by index, because a quit can change or remove the row's entry.
                focusAfterIndex = quitRowIndex;
                // Late answers land on Resume, never on the removed Quit slot.
                rowColumn = 0;
                if (r.Ok)
                {
                    friendNote = "You quit the match with " + name + ". " + name + " wins.";
                    friendNoteAt = Time.unscaledTime;
                    return;
                }
                // A match that had already ended is reported as a note, not as an error.
                if (r.Error == "match_over")
                {
                    friendNote = "That match had already ended.";
                    friendNoteAt = Time.unscaledTime;
                    return;
                }
                // Explain turns the result into a message, with the fallback text for unrecognised
                // failures.
                FriendMessage = MM2FriendService.Explain(r, "Couldn't quit that match. Try again.");
            });
        }

        // Scrim, panel and the two answers of the quit question.
        void DrawQuitConfirm(float w, float h)
        {
            // The scrim reaches 4 pixels past each edge to cover rounding at the borders.
            MM2MenuArt.Fill(new Rect(-4f, -4f, w + 8f, h + 8f), new Color(0f, 0.05f, 0.07f, 0.55f));
            // A 660 by 320 panel centred on the frame.
            var panel = new Rect((w - 660f) * 0.5f, (h - 320f) * 0.5f, 660f, 320f);
            MM2MenuWidgets.Surface(panel, 28f, 0.97f);
            MM2MenuArt.Label(new Rect(panel.x + 40f, panel.y + 30f, panel.width - 80f, 56f),
                "Quit this match?", MM2MenuArt.Text(42, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(panel.x + 40f, panel.y + 90f, panel.width - 80f, 32f),
                quitConfirmLine, MM2MenuArt.Text(21, TextAnchor.MiddleLeft),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.72f));
            MM2MenuArt.Label(new Rect(panel.x + 40f, panel.y + 128f, panel.width - 80f, 64f),
                quitConfirmName + " wins. This can't be undone.",
                MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.9f));
            // Two buttons of (660 - 100) / 2 = 280, with 40-pixel outer margins and a 20-pixel gap
            // between them.
            float buttonW = (panel.width - 100f) * 0.5f;
            friendActions.Add("quitcancel");
            friendActions.Add("quitconfirm");
            if (MM2MenuWidgets.Button(new Rect(panel.x + 40f, panel.yMax - 104f, buttonW, 70f),
                "Keep playing", 28, MM2MenuWidgets.Tone.Cream, Focused("quitcancel"), enabled: !quitBusy))
                CancelQuitFromRow();
            if (MM2MenuWidgets.Button(new Rect(panel.x + 60f + buttonW, panel.yMax - 104f, buttonW, 70f),
                quitBusy ? "Quitting…" : "Quit Match", 28, MM2MenuWidgets.Tone.Orange, Focused("quitconfirm"), enabled: !quitBusy))
                ConfirmQuitFromRow();
        }

        // Moving saved matches between devices: show a code here, or enter
        // the code from the other device.
        void DrawTransferRow(Rect r)
        {
            var svc = FriendSvc;
            MM2MenuArt.Round(new Rect(r.x, r.y - 10f, r.width, 1.5f),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.16f), 0f);
            // The service origin and config source appear under the row only on test builds.
            if (MM2FriendConfig.TestBuild)
                MM2MenuArt.Label(new Rect(r.x, r.yMax + 26f, r.width, 20f),
                    "Test service " + svc.ServiceOrigin + " (" + MM2FriendConfig.Source + ")",
                    MM2MenuArt.Text(15, TextAnchor.MiddleLeft),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.55f));
            float small = 190f, gap = 14f;
            if (transferEntry)
            {
                // The field leaves room for two 190-pixel buttons and their 14-pixel gaps.
                var field = new Rect(r.x, r.y + 4f, r.width - small * 2f - gap * 2f, 58f);
                MM2MenuArt.Round(field, new Color(0f, 0.06f, 0.08f, 0.75f), 14f);
                MM2MenuArt.Round(MM2MenuArt.Inset(field, 2f),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.22f), 12f, 1.5f);
                if (MM2TouchProfile.Active || RemoteOwnsInput)
                {
                    // The native keyboard is polled straight back into the
                    // typed code.
                    if (GUI.Button(field, GUIContent.none, GUIStyle.none))
                        if (transferKeyboard == null && TouchScreenKeyboard.isSupported)
                            transferKeyboard = TouchScreenKeyboard.Open(transferTyped,
                                TouchScreenKeyboardType.ASCIICapable, false, false, false, false,
                                "Code from your other device", 12);
                    if (transferKeyboard != null)
                    {
                        if (transferKeyboard.status == TouchScreenKeyboard.Status.Visible)
                            transferTyped = transferKeyboard.text;
                        else
                        {
                            // Done copies the final text. A cancelled keyboard keeps whatever was
                            // mirrored while it was visible.
                            if (transferKeyboard.status == TouchScreenKeyboard.Status.Done)
                                transferTyped = transferKeyboard.text;
                            transferKeyboard = null;
                        }
                    }
                    MM2MenuArt.Label(new Rect(field.x + 16f, field.y, field.width - 32f, field.height),
                        transferTyped.Length > 0 ? transferTyped : "Code from your other device",
                        MM2MenuArt.Text(22, TextAnchor.MiddleLeft),
                        new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, transferTyped.Length > 0 ? 1f : 0.55f));
                }
                else
                {
                    GUI.SetNextControlName("friend-transfer");
                    // Capped at 12 characters. NormalizeTransferCode decides whether the text is a
                    // usable code.
                    transferTyped = GUI.TextField(new Rect(field.x + 8f, field.y, field.width - 16f, field.height),
                        transferTyped ?? "", 12, PasteStyle);
                    if (Event.current.type == EventType.Repaint)
                        transferTypedFocused = GUI.GetNameOfFocusedControl() == "friend-transfer";
                    if (transferTyped.Length == 0 && !transferTypedFocused)
                        MM2MenuArt.Label(new Rect(field.x + 16f, field.y, field.width - 32f, field.height),
                            "Code from your other device (ABCD-1234)", MM2MenuArt.Text(20, TextAnchor.MiddleLeft),
                            new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.5f));
                }
                // Move here is enabled only when the typed text normalises to a code and no
                // request is running.
                if (MM2MenuWidgets.Button(new Rect(r.xMax - small * 2f - gap, r.y + 4f, small, 58f),
                    transferBusy ? "Moving…" : "Move here", 24, MM2MenuWidgets.Tone.Orange, false,
                    enabled: !transferBusy && MM2FriendService.NormalizeTransferCode(transferTyped) != null))
                    ClaimTransferCode();
                if (MM2MenuWidgets.Button(new Rect(r.xMax - small, r.y + 4f, small, 58f), "Cancel",
                    24, MM2MenuWidgets.Tone.Quiet, false, enabled: !transferBusy))
                { transferEntry = false; transferTyped = ""; }
                return;
            }
            // The shown code line gives the code, time left and an instruction; without a code the
            // row invites a move.
            string line = transferCode.Length > 0
                ? "Code " + transferCode + " · " + MM2FriendTime.Until(transferExpires, MM2FriendTime.NowMs) + " · enter it on your other device"
                : "Playing on another device? Move your saved matches there.";
            MM2MenuArt.Label(new Rect(r.x, r.y, r.width - small * 2f - gap * 2f, r.height),
                line, MM2MenuArt.Text(transferCode.Length > 0 ? 24 : 21, TextAnchor.MiddleLeft, wrap: true),
                MM2MenuArt.Cream);
            // Showing a code needs a registered device.
            if (MM2MenuWidgets.Button(new Rect(r.xMax - small * 2f - gap, r.y + 4f, small, 58f),
                "Show code", 24, MM2MenuWidgets.Tone.Quiet, false, enabled: svc.Registered && !transferBusy))
                ShowTransferCode();
            if (MM2MenuWidgets.Button(new Rect(r.xMax - small, r.y + 4f, small, 58f),
                "Enter code", 24, MM2MenuWidgets.Tone.Quiet, false, enabled: !transferBusy))
            { transferEntry = true; transferTyped = ""; }
        }

        public string TransferCodeShown { get { return transferCode; } }

        public void ShowTransferCode()
        {
            // The busy flag covers the request. A failure keeps any earlier code and shows the
            // error instead.
            transferBusy = true;
            FriendMessage = "";
            FriendSvc.RequestTransferCode((code, exp, err) =>
            {
                transferBusy = false;
                if (code == null) { FriendMessage = err; return; }
                transferCode = code; transferExpires = exp;
            });
        }

        public void ClaimTransferCode() { ClaimTransferCode(transferTyped); }

        public void ClaimTransferCode(string typed)
        {
            // On success entry mode closes and the field empties; on failure the typed code stays
            // for another try.
            transferBusy = true;
            FriendMessage = "";
            FriendSvc.ClaimTransfer(typed, (ok, err) =>
            {
                transferBusy = false;
                if (!ok) { FriendMessage = err; return; }
                transferEntry = false; transferTyped = "";
                FriendMessage = "";
            });
        }

        // One match's subtitle line and winner reveal.
        static string MatchLine(MM2FriendMatchSummary m)
        {
            // A winner below 0 is a draw. Seat 0 or 1 says who won; any other seat just reads
            // Finished. An unfinished match reads Waiting for the opponent, then the turn number,
            // with · from Online for matches that came from an Online room.
            if (m.Over)
            {
                string verdict = m.Winner < 0 ? "Draw"
                    : (m.You == 0 || m.You == 1)
                        ? (m.Winner == m.You ? "You won" : m.Opponent + " won")
                        : "Finished";
                return verdict + (string.IsNullOrEmpty(m.Next) ? "" : " · rematch ready");
            }
            return (m.YourTurn ? "Your turn" : "Waiting for " + m.Opponent) + " · turn " + m.Turn
                + (m.Online ? " · from Online" : "");
        }

        void DrawIncomingPage(float w, float h)
        {
            PageHeader("Invitation", "");
            // A 760 by 440 box centred on the frame, its top never above 140. With h 900 the top
            // is (900 - 440) / 2 = 230.
            var box = new Rect((w - 760f) * 0.5f, Mathf.Max(140f, (h - 440f) * 0.5f), 760f, 440f);
            MM2MenuWidgets.Surface(box, 30f, 0.96f);
            var info = FriendIncoming;
            const float pad = 48f;
            float bx = box.x + pad, bw = box.width - pad * 2f;
            // A missing host name reads as A friend.
            string host = info != null && !string.IsNullOrEmpty(info.Host) ? info.Host : "A friend";
            MM2MenuArt.Label(new Rect(bx, box.y + 34f, bw, 30f), "SAVED MATCH INVITE",
                MM2MenuArt.Text(20, TextAnchor.MiddleLeft), new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.7f));
            // Loading and failed fetches share the layout. Back stays hidden while loading, but
            // its action is still listed.
            if (friendIncomingLoading || info == null)
            {
                MM2MenuArt.Label(new Rect(bx, box.y + 80f, bw, 60f),
                    friendIncomingLoading ? "Checking the invite…" : "This invite couldn't be opened.",
                    MM2MenuArt.Text(36, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                friendActions.Add("decline");
                if (!friendIncomingLoading && MM2MenuWidgets.Button(new Rect(bx, box.yMax - 116f, bw, 76f), "Back",
                    30, MM2MenuWidgets.Tone.Cream, Focused("decline")))
                    FriendBack();
                return;
            }
            // Opening your own invite offers a new invite instead of accepting.
            if (info.You == "host")
            {
                MM2MenuArt.Label(new Rect(bx, box.y + 76f, bw, 64f), "This is your invite",
                    MM2MenuArt.Text(44, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                MM2MenuArt.Label(new Rect(bx, box.y + 150f, bw, 90f),
                    "Share it with a friend. They accept it on their device.",
                    MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true), MM2MenuArt.Cream);
                friendActions.Add("play");
                if (MM2MenuWidgets.Button(new Rect(bx, box.yMax - 116f, bw, 76f), "Play a Friend",
                    30, MM2MenuWidgets.Tone.Orange, Focused("play")))
                    OpenPlayAFriend();
                return;
            }
            // A guest who already accepted goes straight to the match.
            if (info.You == "guest" && !string.IsNullOrEmpty(info.MatchId))
            {
                MM2MenuArt.Label(new Rect(bx, box.y + 76f, bw, 64f), "You're in this match",
                    MM2MenuArt.Text(44, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                MM2MenuArt.Label(new Rect(bx, box.y + 150f, bw, 90f), "You already accepted " + host + "'s invite.",
                    MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true), MM2MenuArt.Cream);
                string openId = "match:" + info.MatchId;
                friendActions.Add(openId);
                if (MM2MenuWidgets.Button(new Rect(bx, box.yMax - 116f, bw, 76f), "Open match",
                    30, MM2MenuWidgets.Tone.Orange, Focused(openId)))
                    OpenFriendMatch(info.MatchId);
                return;
            }
            // Used, cancelled and expired invites all show the same closed page.
            if (!info.Open)
            {
                MM2MenuArt.Label(new Rect(bx, box.y + 76f, bw, 64f), "No longer available",
                    MM2MenuArt.Text(44, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                MM2MenuArt.Label(new Rect(bx, box.y + 150f, bw, 90f),
                    "This invite was used, cancelled or has expired. Ask your friend for a new link.",
                    MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true), MM2MenuArt.Cream);
                friendActions.Add("decline");
                if (MM2MenuWidgets.Button(new Rect(bx, box.yMax - 116f, bw, 76f), "OK",
                    30, MM2MenuWidgets.Tone.Cream, Focused("decline")))
                    FriendBack();
                return;
            }
            MM2MenuArt.Label(new Rect(bx, box.y + 76f, bw, 64f), host + " invited you",
                MM2MenuArt.Text(44, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(bx, box.y + 150f, bw, 100f),
                "Play a saved match: take your turns whenever you like and Moon Mail keeps the board between them.",
                MM2MenuArt.Text(24, TextAnchor.UpperLeft, wrap: true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.9f));
            // Accept and Not now split the width, with a 20-pixel gap between them.
            float acceptW = (bw - 20f) * 0.5f;
            friendActions.Add("accept");
            friendActions.Add("decline");
            if (MM2MenuWidgets.Button(new Rect(bx, box.yMax - 116f, acceptW, 76f),
                friendBusy ? "Joining…" : "Accept", 32, MM2MenuWidgets.Tone.Orange, Focused("accept"), !friendBusy))
                AcceptIncoming();
            if (MM2MenuWidgets.Button(new Rect(bx + acceptW + 20f, box.yMax - 116f, acceptW, 76f),
                "Not now", 30, MM2MenuWidgets.Tone.Quiet, Focused("decline"), !friendBusy))
                FriendBack();
        }

        public void AcceptIncoming()
        {
            // Only an open invite can be accepted, and only one request at a time.
            var invite = FriendIncoming;
            if (invite == null || !invite.Open || friendBusy) return;
            friendBusy = true;
            FriendMessage = "";
            FriendSvc.AcceptInvite(invite.Id, (matchId, err) =>
            {
                friendBusy = false;
                // On failure the invite is fetched again so the page shows its current state; the
                // reason is set after, since opening the page clears the message.
                if (matchId == null) { OpenIncomingFriendInvite(invite.Id); FriendMessage = err; return; }
                OpenFriendMatch(matchId);
            });
        }

        /// <summary>
        /// Rect of the first listed room row in menu coordinates, with the scroll offset removed;
        /// empty when no rooms are listed.
        /// </summary>
        public Rect LastOpenRoomJoinRect { get; private set; }
        public MM2RemoteFocus.Online RemoteOnlineFocus { get; private set; }

        void DrawOnline(float w, float h)
        {
            // A friend page replaces the whole lobby.
            if (DrawFriendPage(w, h)) return;
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.45f, MM2MenuArt.TealDeep.g * 0.45f, MM2MenuArt.TealDeep.b * 0.45f, 0.7f));
            PageHeader("Online", "");
            DrawFriendEntries(w, h);
            // The room card is at most 640 wide or 46% of w; the room list fills the space to its
            // right.
            float left = 40f, cardW = Mathf.Min(640f, w * 0.46f), top = 136f;

            MM2MenuWidgets.Surface(new Rect(left, top, cardW, h - top - 90f), 26f, 0.9f);
            bool connected = online != null && online.Connected;
            bool busy = online != null && online.Busy;
            // Focus is normalised before any control draws, so the focused flags below match
            // LobbyActions.
            NormalizeLobbyFocus();
            // Header shows the room role and player count out of four, or the opening and
            // unavailable states.
            MM2MenuArt.Label(new Rect(left + 24f, top + 16f, cardW - 48f, 38f),
                connected ? ((online.IsHost ? "Your room" : "Joined room") + " · " + online.Players + "/4") : (busy ? "Opening room…" : "Room unavailable"),
                MM2MenuArt.Text(28, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            if (connected)
            {
                // The room shows its alias rather than the raw code.
                MM2MenuArt.Label(new Rect(left + 24f, top + 64f, cardW - 188f, 58f), MM2RoomAlias.For(online.YourCode),
                    MM2MenuArt.Text(36, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                if (MM2MacShare.Available && MM2MenuWidgets.Button(new Rect(left + cardW - 148f, top + 60f, 124f, 70f),
                    "Share", 26, MM2MenuWidgets.Tone.Cream, keyboardFocusShown && lobbyFocus == 0, enabled: !busy))
                    online.ShareCode();
                for (int t = 0; t < 2; t++)
                {
                    // Two team columns, each half of the card's inner width.
                    float x = left + 24f + t * (cardW - 40f) / 2f;
                    MM2MenuArt.Label(new Rect(x, top + 157f, (cardW - 72f) / 2f, 34f), "TEAM " + (t + 1),
                        MM2MenuArt.Text(24, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                    int row = 0;
                    // Participants are listed under their team, 62 pixels apart, and unready ones
                    // show Connecting… below their name.
                    foreach (var p in online.Participants) if (p.team == t)
                    {
                        string name = online.Person(p.seat) + (p.seat == online.LocalSeat ? " · You" : "");
                        MM2MenuArt.Label(new Rect(x, top + 205f + row * 62, (cardW - 72f) / 2f, 36f), name,
                            MM2MenuArt.Text(24, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                        if (!p.ready)
                            MM2MenuArt.Label(new Rect(x, top + 237f + row * 62, (cardW - 72f) / 2f, 26f),
                                "Connecting…", MM2MenuArt.Text(20, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                        row++;
                    }
                }
                // With four players the host gets two swap buttons, one for seat 2 and one for
                // seat 3.
                if (online.IsHost && online.Players == 4)
                {
                    for (int seat = 2; seat < 4; seat++)
                    {
                        int moved = seat;
                        // The swap target is slot 0 unless slot 0 already holds owner 0, in which
                        // case it is slot 1. With owners 0, 1, 2, 3, pressing seat 2 swaps slots 1
                        // and 2, giving 0, 2, 1, 3.
                        int target = online.Owners[0] != 0 ? 0 : 1;
                        string label = "Team 1 + " + online.Person(online.Owners[seat]);
                        if (MM2MenuWidgets.Button(new Rect(left + 24f + (seat - 2) * (cardW - 40f) / 2f, top + 334f, (cardW - 64f) / 2f, 64f),
                            label, 18, MM2MenuWidgets.Tone.Quiet, keyboardFocusShown && lobbyFocus == seat, enabled: !busy))
                        {
                            // Swapping happens on a clone, and the whole array goes to SetTeams.
                            var owners = (int[])online.Owners.Clone();
                            var held = owners[target]; owners[target] = owners[moved]; owners[moved] = held;
                            online.SetTeams(owners);
                        }
                    }
                }
                if (online.IsHost)
                {
                    MM2MenuArt.Label(new Rect(left + 24f, h - 216f, cardW - 48f, 30f), LobbyPlayersNote,
                        MM2MenuArt.Text(23, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                    // Start is enabled only when the session says it can start and no request is
                    // running.
                    if (MM2MenuWidgets.Button(new Rect(left + 24f, h - 182f, cardW - 48f, 70f),
                        "Start", 32, MM2MenuWidgets.Tone.Orange, keyboardFocusShown && lobbyFocus == 1,
                        enabled: online.CanStart && !busy))
                        online.StartMatch();
                }
                else MM2MenuArt.Label(new Rect(left + 24f, h - 182f, cardW - 48f, 70f), LobbyGuestNote,
                    MM2MenuArt.Text(26, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
            }
            else if (!busy && online != null)
            {
                // Open a room leaves any half-open room before creating a fresh listed one.
                if (MM2MenuWidgets.Button(new Rect(left + 24f, h - 182f, cardW - 48f, 70f), "Open a room",
                    28, MM2MenuWidgets.Tone.Orange, keyboardFocusShown && lobbyFocus == -1,
                    enabled: true))
                { online.LeaveRoom(); online.CreateRoom(true); }
            }

            DrawOpenRooms(new Rect(left + cardW + 36f, top, w - left - cardW - 76f, h - top - 90f));
            var hint = new Rect(left, h - 68f, w - 80f, 50f);
            // Banner priority: the page's own error, then the session's error swapped in, then the
            // session status while busy.
            if (error.Length > 0) ErrorBanner(hint);
            else if (online != null && !string.IsNullOrEmpty(online.Error)) { var kept = error; error = online.Error; ErrorBanner(hint); error = kept; }
            else if (online != null && busy) Hint(hint, online.Status);
        }

        // A listed room's identity is the full code, because the joiner's own
        // field must accept it unchanged. The alias stays out of the list.
        void DrawOpenRooms(Rect r)
        {
            MM2MenuWidgets.Surface(r, 26f, 0.78f);
            MM2MenuArt.Label(new Rect(r.x + 24f, r.y + 18f, r.width - 48f, 44f), "Open rooms",
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            var dir = roomDirectory;
            var rooms = LobbyRooms();
            var list = new Rect(r.x + 20f, r.y + 80f, r.width - 40f, r.height - 100f);
            LastOpenRoomJoinRect = default(Rect);
            if (rooms.Length > 0)
            {
                const float row = 108f; // two-line body under the alias header
                float content = rooms.Length * row;
                onlineRoomScroll = GUI.BeginScrollView(list, onlineRoomScroll, new Rect(0, 0, list.width - 22f, content), false, content > list.height);
                for (int i = 0; i < rooms.Length; i++)
                {
                    var entry = rooms[i];
                    // Codes are compared after normalising, so formatting differences don't hide
                    // the player's own room.
                    bool own = online != null && MM2OnlineCode.Normalize(entry.code) == MM2OnlineCode.Normalize(online.YourCode);
                    // A row can be joined when the session is idle and the room is the player's
                    // own or has fewer than four players.
                    bool joinable = online != null && !online.Busy && (own || entry.players < 4);
                    // Room i has focus value 4 + i, matching LobbyActions.
                    bool focused = joinable && keyboardFocusShown && lobbyFocus == 4 + i;
                    var rowRect = new Rect(0, i * row, list.width - 24f, row - 12f);
                    MM2MenuArt.Round(rowRect, focused ? MM2MenuArt.Cream
                        : own ? new Color(1f, 1f, 1f, 0.22f) : new Color(1f, 1f, 1f, joinable ? 0.08f : 0.025f), 18f);
                    if (focused)
                        MM2MenuArt.Round(MM2MenuArt.Inset(rowRect, 3f), own ? MM2MenuArt.TealDeep : MM2MenuArt.Ink, 16f);
                    Color ink = new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, joinable ? 1f : 0.42f);
                    MM2MenuArt.Label(new Rect(20f, rowRect.y + 10f, rowRect.width - 40f, 40f),
                        MM2RoomAlias.For(entry.code), MM2MenuArt.Text(30, TextAnchor.MiddleLeft), ink);
                    MM2MenuArt.Label(new Rect(20f, rowRect.y + 54f, rowRect.width - 40f, 30f),
                        LobbyRoomPlayers(entry) + "/4 players", MM2MenuArt.Text(23, TextAnchor.MiddleLeft), ink);
                    // Converted from scroll content to menu coordinates by adding the list origin
                    // and subtracting the scroll.
                    if (i == 0) LastOpenRoomJoinRect = new Rect(list.x + rowRect.x, list.y + rowRect.y - onlineRoomScroll.y,
                        rowRect.width, rowRect.height);
                    if (joinable && GUI.Button(rowRect, GUIContent.none, GUIStyle.none))
                        JoinListedRoom(entry.code);
                }
                GUI.EndScrollView();
                // Under a non-empty list, the directory's state is shown only when it is not
                // Ready.
                if (dir == null || dir.State != MM2RoomDirectory.Phase.Ready)
                    MM2MenuArt.Label(new Rect(list.x, r.yMax - 46f, list.width, 30f),
                        DirectoryStatus(dir), MM2MenuArt.Text(20, TextAnchor.MiddleCenter, wrap: true), MM2MenuArt.Cream);
            }
            else
            {
                MM2MenuArt.Label(new Rect(list.x, list.center.y - 44f, list.width, 88f), DirectoryStatus(dir),
                    MM2MenuArt.Text(28, TextAnchor.MiddleCenter, wrap: true), MM2MenuArt.Cream);
            }
        }

        static string DirectoryStatus(MM2RoomDirectory dir)
        {
            // A missing, idle or loading directory reads as still looking; Ready with nothing
            // listed reads as no rooms.
            if (dir == null || dir.State == MM2RoomDirectory.Phase.Loading
                || dir.State == MM2RoomDirectory.Phase.Idle) return "Looking for rooms…";
            if (dir.State == MM2RoomDirectory.Phase.Ready) return "No open rooms yet";
            return dir.State == MM2RoomDirectory.Phase.Busy ? "Room list is busy. Retrying…" : "Room list unavailable";
        }

        public MM2OpenRoom[] LobbyRooms()
        {
            // Rooms are used only from a Ready directory, and null entries are skipped.
            var raw = roomDirectory != null && roomDirectory.State == MM2RoomDirectory.Phase.Ready
                && roomDirectory.Rooms != null ? roomDirectory.Rooms : new MM2OpenRoom[0];
            // The own-room code is used only while hosting a connected room that the session says
            // is listed.
            string own = online != null && online.Connected && online.IsHost && online.OwnRoomListed
                ? MM2OnlineCode.Normalize(online.YourCode) : null;
            var result = new List<MM2OpenRoom>(raw.Length + 1);
            MM2OpenRoom ownRow = null;
            foreach (var r in raw)
            {
                if (r == null) continue;
                // The directory's first row for the player's own code is kept aside and any
                // further copies are dropped, so the hosted room appears once, at the top.
                if (own != null && MM2OnlineCode.Normalize(r.code) == own) { if (ownRow == null) ownRow = r; continue; }
                result.Add(r);
            }
            // While the hosted room is listed, the local record stands in
            // for its row until the directory reports it.
            if (own != null)
            {
                result.Insert(0, ownRow != null ? ownRow : new MM2OpenRoom
                {
                    code = own, players = online.Players, capacity = 4,
                });
            }
            return result.ToArray();
        }

        public int LobbyRoomPlayers(MM2OpenRoom room)
        {
            // For the player's own connected room, the session's live count replaces the
            // directory's count.
            return online != null && online.Connected
                && MM2OnlineCode.Normalize(room.code) == MM2OnlineCode.Normalize(online.YourCode)
                ? online.Players : room.players;
        }

        // The lobby's focus order, matching what DrawOnline shows.
        List<int> LobbyActions()
        {
            var actions = new List<int>();
            // A missing or busy session yields no actions at all, not even the friend entries, so
            // NormalizeLobbyFocus sets -999.
            if (online == null || online.Busy) return actions;
            if (online.Connected)
            {
                if (MM2MacShare.Available) actions.Add(0);
                // Start joins the order only while it is enabled.
                if (online.IsHost && online.CanStart) actions.Add(1);
                if (online.IsHost && online.Players == 4) { actions.Add(2); actions.Add(3); }
            }
            else actions.Add(-1);
            var rooms = LobbyRooms();
            // Same joinable test as DrawOpenRooms, minus the busy check already made above.
            for (int i = 0; i < rooms.Length; i++)
                if (rooms[i].players < 4
                    || MM2OnlineCode.Normalize(rooms[i].code) == MM2OnlineCode.Normalize(online.YourCode))
                    actions.Add(4 + i);
            FriendLobbyActions(actions);
            return actions;
        }

        void NormalizeLobbyFocus()
        {
            var actions = LobbyActions();
            // A focus no longer offered moves to the first action, or to -999 when none exist.
            if (!actions.Contains(lobbyFocus))
                lobbyFocus = actions.Count == 0 ? -999 : actions[0];
        }

        void LobbyNavigate(int step, bool select)
        {
            // A friend page takes the input first.
            if (FriendNavigate(step, select)) return;
            var actions = LobbyActions();
            if (actions.Count == 0) return;
            int i = actions.IndexOf(lobbyFocus);
            if (i < 0) i = 0;
            // Wraps through the action list. With actions -1, 4, 5, -10, -11 and focus -1, a step
            // of -1 lands on -11.
            if (step != 0) i = (i + (step > 0 ? 1 : -1) + actions.Count) % actions.Count;
            lobbyFocus = actions[i];
            // 108 is the row height in DrawOpenRooms, so the focused room scrolls to the top.
            if (step != 0 && lobbyFocus >= 4) onlineRoomScroll.y = (lobbyFocus - 4) * 108;
            if (!select) return;
            if (FriendLobbySelect(lobbyFocus)) return;
            // Select runs the same action as the matching button in DrawOnline.
            if (lobbyFocus == -1) { online.LeaveRoom(); online.CreateRoom(); }
            else if (lobbyFocus == 0) online.ShareCode();
            else if (lobbyFocus == 1) online.StartMatch();
            else if (lobbyFocus < 4 && online.IsHost && online.Players == 4)
            {
                // Same swap as the lobby buttons in DrawOnline.
                var owners = (int[])online.Owners.Clone();
                int target = owners[0] != 0 ? 0 : 1;
                var held = owners[target]; owners[target] = owners[lobbyFocus]; owners[lobbyFocus] = held;
                online.SetTeams(owners);
            }
            else if (lobbyFocus >= 4)
            {
                var rooms = LobbyRooms();
                int row = lobbyFocus - 4;
                // The room list is re-read, and a row that has gone is ignored.
                if (row < rooms.Length) JoinListedRoom(rooms[row].code);
            }
        }

        public bool OnlineMatchActive { get { return onlineMatch; } }

        // === Remote input ==================================================
        public bool RemoteOwnsInput
        {
            // When true, Update leaves menu navigation to RemoteStep.
            get { return remote != null && remote.isActiveAndEnabled; }
        }

        /// <summary>
        /// True while the remote's focus sits on the settings gear instead of a mode button.
        /// </summary>
        public bool RemoteMainSettings { get; private set; }

        public bool RemoteKeyboardOpen
        {
            get { return joinKeyboard != null; }
        }

        void InitializeRemote()
        {
            // On unsupported platforms no driver is added, so RemoteOwnsInput stays false.
            if (!MM2RemoteDriver.PlatformSupported) return;
            remote = GetComponent<MM2RemoteDriver>();
            if (remote == null) remote = gameObject.AddComponent<MM2RemoteDriver>();
        }

        public void RemoteBack()
        {
            // Back is ignored while pointer aiming is held during play.
            if (Current == Page.Playing && duel.PointerAimHeld) return;
            // Crew, Online and Settings follow Back's rules. Play and the older pages go to
            // Main. Main itself resumes the match.
            if (Current == Page.Crew || Current == Page.Online || SettingsOpen)
            {
                Back();
                return;
            }
            if (Current == Page.Playing || Current == Page.Selector
                || Current == Page.TerrainTrials || Current == Page.Arenas)
            {
                OpenMain();
                return;
            }
            Resume();
        }

        public void RemoteStep(MM2RemoteInput input)
        {
            // A pending join keyboard on Online takes the whole step.
            if (PollJoinKeyboard()) return;
            // The settings focus belongs to Main only and is dropped on every other page.
            if (Current != Page.Main) RemoteMainSettings = false;
            if (Current == Page.Main) { RemoteMain(input); return; }
            if (Current == Page.Crew) { RemoteCrew(input); return; }
            if (Current == Page.Online) { RemoteOnline(input); return; }
            if (input.Back.Pressed) RemoteBack();
        }

        void RemoteMain(MM2RemoteInput input)
        {
            if (SettingsOpen)
            {
                if (input.Select.Pressed) { SetSound(!SoundOn); return; }
                if (input.Back.Pressed) Back();
                return;
            }
            if (input.Back.Pressed) { RemoteBack(); return; }
            // MM2RemoteFocus.Main moves focus from the current mode, or from 3 when the gear has
            // focus; a result of 3 means the gear.
            int focus = MM2RemoteFocus.Main(RemoteMainSettings ? 3 : ModeCursor, input.StepY);
            RemoteMainSettings = focus == 3;
            if (!RemoteMainSettings) ModeCursor = focus;
            if (!input.Select.Pressed) return;
            // Select on the gear opens settings; otherwise it opens the focused mode.
            if (RemoteMainSettings) { ToggleSettings(); return; }
            OpenMode(ModeCursor);
        }

        void RemoteCrew(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back(); return; }
            if (AwaitingHandoff)
            {
                if (input.Select.Pressed) AcceptHandoff();
                return;
            }
            if (CrewSubmitted) return;
            if (input.StepX != 0 || input.StepY != 0)
                crewCursor = (int)MM2Roster.MoveFocus(CrewCursor, input.StepX + input.StepY * 3);
            // Play/Pause and Select both pick the focused carrier.
            if (input.PlayPause.Pressed || input.Select.Pressed) PickCrew(CrewCursor);
        }

        bool RetryOffered
        {
            // True when the session is idle and holds no room code.
            get { return online != null && !online.Busy && string.IsNullOrEmpty(online.YourCode); }
        }

        void RemoteOnline(MM2RemoteInput input)
        {
            if (input.Back.Pressed) { Back(); return; }
            // A vertical step wins when both axes move.
            LobbyNavigate(input.StepY != 0 ? input.StepY : input.StepX, input.Select.Pressed);
        }

        void OpenJoinKeyboard()
        {
            if (!TouchScreenKeyboard.isSupported)
            {
                error = "The on-screen keyboard is unavailable on this device.";
                return;
            }
            error = "";
            // Opens with the current join code, letters and digits, capped at 12 characters.
            joinKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }

        bool PollJoinKeyboard()
        {
            // Returns true whenever a keyboard was pending on Online, so RemoteStep skips that
            // step. Leaving Online closes the keyboard and lets input through.
            if (joinKeyboard == null) return false;
            if (Current != Page.Online)
            {
                joinKeyboard.active = false;
                joinKeyboard = null;
                return false;
            }
            switch (joinKeyboard.status)
            {
                case TouchScreenKeyboard.Status.Visible:
                    return true;
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(joinKeyboard.text);
                    error = "";
                    // A non-empty code moves remote focus to Connect.
                    if (joinCode.Length > 0) RemoteOnlineFocus = MM2RemoteFocus.Online.Connect;
                    break;
            }
            joinKeyboard = null;
            return true;
        }

        // === Pages, terrain and arenas =====================================
        public Page Current { get; private set; }
        public bool SoloMode { get; private set; }
        public MM2TerrainKind SelectedTerrain { get; private set; }
        /// <summary>
        /// Derived from SelectedTerrain each time it is read.
        /// </summary>
        public MM2LayeredPreset SelectedTrial { get { return MM2TerrainSelection.LayeredFor(SelectedTerrain); } }
        public MM2LayoutKind Layout { get { return MM2TerrainSelection.LayoutFor(SelectedTerrain); } }

        public void OpenTerrainTrials()
        {
            Current = Page.TerrainTrials;
            error = "";
            // Each page open clears the error and marks the menu open with duel input blocked.
            Block();
        }

        public void SelectTerrain(MM2TerrainKind kind)
        {
            // Kinds that aren't public throw. A public kind not offered for the current arena only
            // sets the error.
            if (!MM2TerrainSelection.Public(kind)) throw new ArgumentOutOfRangeException("kind");
            if (!MM2TerrainSelection.Offered(arenaId, kind))
            {
                error = MM2TerrainSelection.Unavailable(arenaId, kind);
                return;
            }
            SelectedTerrain = kind;
            SaveTerrainSelection();
            error = "";
        }

        void SaveTerrainSelection()
        {
            // Terrain and arena are saved together and flushed, so a later load restores them as a
            // pair.
            PlayerPrefs.SetInt("mm2.terrain.approved.v1", (int)SelectedTerrain);
            PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaId);
            PlayerPrefs.Save();
        }

        public void SelectLayout(MM2LayoutKind kind)
        {
            // Both route through SelectTerrain, so its checks apply to layouts and trials too.
            SelectTerrain(MM2TerrainSelection.From(kind, MM2LayeredPreset.None, false));
        }

        public void SelectTrial(MM2LayeredPreset preset)
        {
            SelectTerrain(MM2TerrainSelection.From(MM2LayoutKind.Default, preset, false));
        }

        public void SelectMode(bool solo)
        {
            SoloMode = solo;
            // Solo sets one person, otherwise two, and then opens Player 1's selector.
            People = solo ? 1 : 2;
            OpenSelector(0);
        }

        public int TeamSize { get; private set; } = 2;
        public int People { get; private set; } = 2;

        // Every match is two against two; only the number of people varies.
        public void ConfigureMatch(int size, int people)
        {
            // The size argument is ignored and teams are always two. People passes through
            // MM2PublicMatch.Humans, and SoloMode follows the result.
            TeamSize = 2;
            People = MM2PublicMatch.Humans(people);
            SoloMode = People == 1;
        }

        void CyclePeople()
        {
            // Cycles 1, 2, 3, 4, then back to 1, before Humans checks the count.
            ConfigureMatch(2, People % 4 + 1);
        }

        string MatchLabel
        {
            // For example, 2v2 / 1 person + CPU, or 2v2 / 3 people.
            get { return TeamSize + "v" + TeamSize + " / " + People + (People == 1 ? " person + CPU" : " people"); }
        }

        string OwnershipHelp
        {
            get
            {
                if (People == 1) return "P1 owns Team A; CPU owns Team B. Alternate sides, cycle living Carriers.";
                if (People == 2) return "P1 owns Team A; P2 owns Team B. Shared keyboard / mouse, pass at each turn.";
                if (People == 3) return "P1 owns Team A; P2 and P3 split Team B. Pass controls to the named player.";
                return "P1 + P2 share Team A; P3 + P4 share Team B. Pass controls to the named player.";
            }
        }

        /// <summary>
        /// 0 while Team A's leader is being chosen, 1 for Team B's.
        /// </summary>
        public int ChoosingPlayer { get; private set; }
        public CarrierKind P1 { get; private set; }
        public CarrierKind P2 { get; private set; } = CarrierKind.Cargo;
        /// <summary>
        /// The menu counts as open on every page except Playing.
        /// </summary>
        public bool IsOpen { get { return Current != Page.Playing; } }
        public string SelectedArenaId { get { return arenaId; } }

        public void OpenArenas()
        {
            // Availability is recomputed on each open for the current terrain. The reason loses
            // its trailing period because the page adds its own sentence after it.
            for (int i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++)
            {
                MM2ArenaCatalog.Bundle bundle;
                arenaAvailable[i] = MM2ArenaCatalog.TryLoad(MM2ArenaCatalog.PublicIds[i], out bundle, out arenaReasons[i]);
                if (arenaAvailable[i] && !MM2TerrainSelection.Offered(MM2ArenaCatalog.PublicIds[i], SelectedTerrain))
                {
                    arenaAvailable[i] = false;
                    arenaReasons[i] = MM2TerrainSelection.Unavailable(MM2ArenaCatalog.PublicIds[i], SelectedTerrain).TrimEnd('.');
                }
            }
            // The cursor starts on the selected arena, or on the first arena if it is not listed.
            arenaCursor = Mathf.Max(0, Array.IndexOf(MM2ArenaCatalog.PublicIds, arenaId));
            Current = Page.Arenas;
            error = "";
            Block();
        }

        public bool SelectArena(string id)
        {
            // Checks run in order: public id, loadable bundle, then a terrain the arena offers.
            if (!MM2ArenaCatalog.Public(id))
            {
                error = "Choose one of the six approved lunar worlds.";
                return false;
            }
            MM2ArenaCatalog.Bundle bundle;
            string reason;
            if (!MM2ArenaCatalog.TryLoad(id, out bundle, out reason))
            {
                error = "Arena unavailable. " + reason;
                return false;
            }
            // When the current terrain has been retired for this arena, the arena's first offered
            // terrain replaces it instead of refusing.
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain)
                && MM2TerrainSelection.RosterRetired(id, SelectedTerrain)
                && MM2TerrainSelection.Offered(id, MM2TerrainSelection.FirstOffered(id)))
                SelectedTerrain = MM2TerrainSelection.FirstOffered(id);
            if (!MM2TerrainSelection.Offered(id, SelectedTerrain))
            {
                error = MM2TerrainSelection.Unavailable(id, SelectedTerrain) + " Choose Standard first, or another world.";
                return false;
            }
            arenaId = id;
            SaveTerrainSelection();
            error = "";
            return true;
        }

        public void Initialize(MM2Duel value)
        {
            duel = value;
            // The newer hero image is tried first, with the older one as a fallback.
            hero = Resources.Load<Texture2D>("MM2/MenuHero37");
            selectorBackdrop = Resources.Load<Texture2D>("MM2/MenuSelector40");
            if (hero == null) hero = Resources.Load<Texture2D>("MM2/MenuHero");
            ConfigureMatch(TeamSize, People);
            var scene = GetComponent<MM2Scene>();
            arenaId = scene.SelectedArenaId;
            SelectedTerrain = scene.SelectedTerrain;
            // Filled before InitializeParts, whose crew selection and cursor read available.
            foreach (CarrierKind kind in MM2Roster.All)
            {
                previews[(int)kind] = MM2Roster.Preview(kind);
                available[(int)kind] = MM2Roster.Available(kind);
            }
            InitializeParts();
            OpenMain();
        }

        void Block()
        {
            // MenuOpen follows IsOpen, while input is blocked in all cases; Resume lifts the block
            // later.
            duel.MenuOpen = IsOpen;
            duel.InputBlocked = true;
        }

        public void OpenMain()
        {
            // Every return to Main first ends any friend match.
            LeaveFriendMatch();
            // The room is left when coming from the Online page, from an online crew pick, or from
            // an online match.
            if (Current == Page.Online
                || (Current == Page.Crew && Mode == PlayMode.Online)
                || (Current == Page.Playing && onlineMatch))
                LeaveOnline();
            SettingsOpen = false;
            LayoutTestOpen = false;
            MM2LayoutLab.Exit();
            // Leaving a running match restarts the duel with its current leaders, after the
            // scene's selection is set to its loaded arena.
            if (Current == Page.Playing)
            {
                GetComponent<MM2Scene>().SelectedArenaId = GetComponent<MM2Scene>().ArenaId;
                duel.StartDuel(duel.LeftKind, duel.RightKind);
            }
            Current = Page.Main;
            error = "";
            Block();
        }

        public void OpenSelector(int player = 0)
        {
            // Values other than 0 and 1 are clamped, and the cursor starts on that player's
            // current leader.
            ChoosingPlayer = Mathf.Clamp(player, 0, 1);
            cursor = (int)(ChoosingPlayer == 0 ? P1 : P2);
            Current = Page.Selector;
            error = "";
            Block();
        }

        public void Select(CarrierKind kind)
        {
            // Undefined kinds throw; unavailable kinds only set the error.
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException("kind");
            if (!available[(int)kind])
            {
                error = kind + " is unavailable. Choose another Carrier.";
                return;
            }
            if (ChoosingPlayer == 0) P1 = kind;
            else P2 = kind;
            cursor = (int)kind;
            error = "";
        }

        public bool StartPair()
        {
            // Starts a single-leader match, so selected crews are cleared and the crew and online
            // flags reset.
            duel.ClearSelectedCrews();
            CrewMatchActive = false;
            onlineMatch = false;
            ConfigureMatch(TeamSize, People);
            if (!available[(int)P1] || !available[(int)P2])
            {
                error = "Choose an available Carrier for each player.";
                return false;
            }
            MM2ArenaCatalog.Bundle bundle;
            string reason;
            if (!MM2ArenaCatalog.TryLoad(arenaId, out bundle, out reason))
            {
                error = "Arena unavailable. " + reason + " Choose another arena.";
                return false;
            }
            if (!MM2TerrainSelection.Offered(arenaId, SelectedTerrain))
            {
                error = MM2TerrainSelection.Unavailable(arenaId, SelectedTerrain) + " Choose Standard or another world.";
                return false;
            }
            // Scene and duel settings are saved first so they can be restored if StartDuel throws.
            var scene = GetComponent<MM2Scene>();
            string oldArena = scene.SelectedArenaId;
            MM2LayoutKind oldLayout = scene.SelectedLayout;
            MM2LayeredPreset oldPreset = scene.SelectedLayeredPreset;
            bool oldBoulder = scene.SelectedBoulder;
            // If reading SelectedTerrain throws, Standard stands in for the old terrain.
            MM2TerrainKind oldTerrain = MM2TerrainKind.Standard;
            try { oldTerrain = scene.SelectedTerrain; }
            catch (Exception) { }
            scene.SelectedArenaId = arenaId;
            scene.SelectedTerrain = SelectedTerrain;
            bool oldSolo = duel.Solo;
            int oldTeamSize = duel.TeamSize;
            int oldHumans = duel.HumanCount;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            try
            {
                duel.StartDuel(P1, P2);
            }
            catch (Exception e)
            {
                scene.SelectedArenaId = oldArena;
                scene.SelectedLayout = oldLayout;
                scene.SelectedLayeredPreset = oldPreset;
                scene.SelectedBoulder = oldBoulder;
                // The old terrain is written back only when SuiteOnly accepts it; otherwise the
                // scene keeps the new one.
                if (MM2TerrainSelection.SuiteOnly(oldTerrain)) scene.SelectedTerrain = oldTerrain;
                duel.SetSolo(oldSolo);
                duel.ConfigureTeams(oldTeamSize, oldHumans);
                error = "Could not load arena: " + e.Message;
                return false;
            }
            hasPlayed = true;
            Resume();
            return true;
        }

        public void Rematch()
        {
            // Online rematches are refused here; RematchOnline handles them.
            if (onlineMatch)
            {
                error = "An online rematch needs both players. Return to the menu and connect again.";
                return;
            }
            // A crew match restarts the last crews on the same cell, and anything else restarts
            // the chosen pair.
            if (CrewMatchActive) { RematchCrew(); return; }
            StartPair();
        }

        public void Resume()
        {
            // Before any match has started, Resume does nothing.
            if (!hasPlayed) return;
            ConfigureMatch(TeamSize, People);
            // The duel is reconfigured and restarted only when its team size or human count no
            // longer matches the menu's.
            if (duel.TeamSize != 2 || duel.HumanCount != People)
            {
                duel.ConfigureTeams(TeamSize, People);
                duel.StartDuel(P1, P2);
            }
            Current = Page.Playing;
            duel.MenuOpen = false;
            duel.InputBlocked = true;
            // For example, at frame 100 unlockFrame is 101. Input stays blocked on frames 100 and
            // 101, and from 102 on it unblocks once no key, button or touch is held.
            unlockFrame = Time.frameCount + 1;
            releaseKeys = true;
        }

        void Update()
        {
            // Order: Tick, the touch keyboard, Escape, the in-match input gate, remote input, then
            // keys for each page.
            if (duel == null) return;
            Tick();
            // An open touch keyboard swallows the rest of the frame.
            if (MM2TouchProfile.Active && PollTouchKeyboard()) return;
            // Escape goes through RemoteBack, so keyboard and remote share the same Back rules.
            if (!RemoteOwnsInput && Input.GetKeyDown(KeyCode.Escape))
            {
                RemoteBack();
                return;
            }
            if (!IsOpen)
            {
                // releaseKeys clears only after the unlock frame has passed with nothing held.
                if (releaseKeys && !HeldActionKey() && Time.frameCount > unlockFrame) releaseKeys = false;
                duel.InputBlocked = releaseKeys || Time.frameCount <= unlockFrame;
                return;
            }
            if (RemoteOwnsInput) return;
            if (Current == Page.Main) { Keys(); return; }
            if (Current == Page.Crew || Current == Page.Online) { Keys(); return; }
            if (Current == Page.TerrainTrials)
            {
                // Keys 1 to 5 pick the entry of PublicKinds at the same index.
                KeyCode[] keys = { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha5 };
                for (int i = 0; i < keys.Length; i++)
                    if (Input.GetKeyDown(keys[i])) SelectTerrain(MM2TerrainSelection.PublicKinds[i]);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) OpenSelector(0);
                return;
            }
            if (Current == Page.Arenas)
            {
                // Wraps through the arenas. Rows are 72 pixels apart, and the scroll keeps two
                // rows above the cursor: cursor 5 scrolls to 216.
                int move = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                arenaCursor = (arenaCursor + move + MM2ArenaCatalog.PublicIds.Length) % MM2ArenaCatalog.PublicIds.Length;
                if (move != 0) arenaScroll.y = Mathf.Max(0, arenaCursor * 72 - 144);
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space))
                    if (SelectArena(MM2ArenaCatalog.PublicIds[arenaCursor])) OpenMain();
                return;
            }
            // Tab switches the player being chosen, and H cycles the number of people.
            if (Input.GetKeyDown(KeyCode.Tab)) OpenSelector(1 - ChoosingPlayer);
            if (Input.GetKeyDown(KeyCode.H)) CyclePeople();
            // The selector grid has four columns, so Down and Up step by 4. Rows are 190 pixels,
            // and the scroll keeps one row above: index 9 is on row 2, giving 380 - 190 = 190.
            int step = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                : Input.GetKeyDown(KeyCode.DownArrow) ? 4 : Input.GetKeyDown(KeyCode.UpArrow) ? -4 : 0;
            if (step != 0)
            {
                cursor = (int)MM2Roster.MoveFocus((CarrierKind)cursor, step);
                scroll.y = Mathf.Max(0, Array.IndexOf(MM2Roster.Selectable, (CarrierKind)cursor) / 4 * 190 - 190);
            }
            if (Input.GetKeyDown(KeyCode.Space)) Select((CarrierKind)cursor);
            // Enter confirms the cursor. For Player 1 it moves on to Player 2; for Player 2 it
            // starts the match.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                Select((CarrierKind)cursor);
                if (ChoosingPlayer == 0) { OpenSelector(1); return; }
                StartPair();
            }
        }

        void MenuMatrix(out float w, out float h)
        {
            // The touch profile supplies its own frame, scale and offset.
            if (MM2TouchProfile.Active)
            {
                float scale;
                Vector2 offset;
                MM2TouchProfile.MenuFrame(out scale, out offset, out w, out h, out bleed);
                GUI.matrix = Matrix4x4.TRS(new Vector3(offset.x, offset.y, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
                return;
            }
            // The design frame is 1440 by 900, scaled uniformly by the smaller ratio, and w and h
            // become the virtual size. At 2880 by 1600, s is min(2, 1.78) = 1.78, giving w 1620
            // and h 900.
            float s = Mathf.Min(Screen.width / 1440f, Screen.height / 900f);
            w = Screen.width / s;
            h = Screen.height / s;
            bleed = new Rect(0f, 0f, w, h);
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
        }

        static bool HeldActionKey()
        {
            // Any touch, a held left or right mouse button, or a held action key keeps the match's
            // input blocked.
            if (Input.touchCount > 0) return true;
            var mouse = Mouse.current;
            if (mouse != null && (mouse.leftButton.isPressed || mouse.rightButton.isPressed)) return true;
            foreach (var key in new[] { KeyCode.Space, KeyCode.Return, KeyCode.KeypadEnter, KeyCode.R, KeyCode.A, KeyCode.D,
                KeyCode.W, KeyCode.S, KeyCode.LeftArrow, KeyCode.RightArrow, KeyCode.UpArrow, KeyCode.DownArrow })
                if (Input.GetKey(key)) return true;
            return false;
        }

        void Styles()
        {
            // Built once, inside OnGUI, because Unity's GUI.skin can only be read during OnGUI.
            if (body != null) return;
            scrim = new Texture2D(256, 1, TextureFormat.RGBA32, false);
            scrim.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 256; x++)
            {
                float t = x / 255f;
                Color c = Ink;
                // Alpha is 0.9 over the left half and fades smoothly to 0 at the right edge. At t
                // = 0.75, InverseLerp gives 0.5 and SmoothStep 0.5, so alpha is 0.45.
                c.a = 0.9f * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.5f, 1f, t)));
                scrim.SetPixel(x, 0, c);
            }
            scrim.Apply();
            body = new GUIStyle(GUI.skin.label) { fontSize = 20, wordWrap = true };
            body.normal.textColor = Cream;
            heading = new GUIStyle(body) { fontSize = 62, fontStyle = FontStyle.Bold };
            quiet = new GUIStyle(body) { fontSize = 16 };
            quiet.normal.textColor = new Color(0.73f, 0.85f, 0.81f);
            nameStyle = new GUIStyle(body) { fontStyle = FontStyle.Bold, fontSize = 22 };
            action = new GUIStyle(GUI.skin.button) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            action.normal.background = action.hover.background =
                action.focused.background = action.active.background = Texture2D.whiteTexture;
            action.normal.textColor = action.hover.textColor =
                action.focused.textColor = action.active.textColor = Ink;
        }

        public static void Fill(Rect rect, Color color)
        {
            // Tints the white texture and then restores GUI.color.
            Color kept = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = kept;
        }

        bool Button(Rect rect, string label, Color tint, string id)
        {
            // The name lets focus be detected. A focused button gets a 3-pixel cream outline, a
            // disabled one is grey, and hover lightens the tint by 12%.
            GUI.SetNextControlName(id);
            if (GUI.GetNameOfFocusedControl() == id)
                Fill(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), Cream);
            Color kept = GUI.backgroundColor;
            GUI.backgroundColor = !GUI.enabled ? new Color(0.53f, 0.64f, 0.61f)
                : rect.Contains(Event.current.mousePosition) ? Color.Lerp(tint, Color.white, 0.12f) : tint;
            bool pressed = GUI.Button(rect, label, action);
            GUI.backgroundColor = kept;
            return pressed;
        }

        void OnGUI()
        {
            // During an online match that has ended, only the connection-ended panel is drawn,
            // even though the menu is closed.
            if (duel != null && Current == Page.Playing && onlineMatch && !string.IsNullOrEmpty(duel.NetworkEndReason))
            {
                DrawConnectionEnded();
                return;
            }
            if (duel == null || !IsOpen) return;
            Styles();
            // GUI state is saved here and restored in finally, so early returns from each page
            // can't leak matrix, colour or enabled changes into other OnGUI code.
            Matrix4x4 keptMatrix = GUI.matrix;
            Color keptColor = GUI.color;
            Color keptBackground = GUI.backgroundColor;
            Color keptContent = GUI.contentColor;
            bool keptEnabled = GUI.enabled;
            float w, h;
            MenuMatrix(out w, out h);
            GUI.contentColor = GUI.color = Color.white;
            GUI.enabled = true;
            try
            {
                if (Current == Page.Main) { DrawMain(w, h); return; }
                if (Current == Page.Crew) { DrawCrew(w, h); return; }
                if (Current == Page.Online) { DrawOnline(w, h); return; }
                if (Current == Page.Arenas)
                {
                    Fill(new Rect(0f, 0f, w, h), Ink);
                    GUI.Label(new Rect(42f, 22f, w - 84f, 75f), "Choose your arena", new GUIStyle(heading) { fontSize = 44 });
                    arenaScroll = GUI.BeginScrollView(new Rect(30f, 115f, w - 60f, h - 245f), arenaScroll,
                        new Rect(0f, 0f, w - 85f, MM2ArenaCatalog.PublicIds.Length * 72));
                    for (int i = 0; i < MM2ArenaCatalog.PublicIds.Length; i++)
                    {
                        string id = MM2ArenaCatalog.PublicIds[i];
                        bool wasEnabled = GUI.enabled;
                        // Unavailable arenas are disabled, and their label says why.
                        GUI.enabled = arenaAvailable[i];
                        string label = MM2ArenaCatalog.Label(id) + (id == arenaId ? " / Selected" : "")
                            + (arenaAvailable[i] ? "" : " / Unavailable for " + MM2TerrainSelection.Label(SelectedTerrain));
                        if (Button(new Rect(12f, i * 72, w - 120f, 58f), label, i == arenaCursor ? Aqua : Cream, "arena" + i)
                            && SelectArena(id))
                            OpenMain();
                        GUI.enabled = wasEnabled;
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42f, h - 94f, 165f, 50f), "Back", Cream, "arena-back")) OpenMain();
                    // Footer priority: the error, then the reason the arena under the cursor is
                    // unavailable, then the key help.
                    GUI.Label(new Rect(230f, h - 110f, w - 280f, 84f), error.Length > 0 ? error
                        : !arenaAvailable[arenaCursor] ? "Unavailable: " + arenaReasons[arenaCursor] + ". Choose an available arena."
                        : "Six approved worlds  ·  Up / Down browse  ·  Enter selects  ·  Esc returns", quiet);
                    return;
                }
                if (Current == Page.TerrainTrials)
                {
                    Fill(new Rect(0f, 0f, w, h), Ink);
                    GUI.Label(new Rect(42f, 22f, w - 84f, 75f), "Terrain", new GUIStyle(heading) { fontSize = 44 });
                    // The list shows kinds PairAllowed accepts for the arena; Offered then decides
                    // which of them can be chosen.
                    var kinds = Array.FindAll(MM2TerrainSelection.PublicKinds, (k) => MM2TerrainSelection.PairAllowed(arenaId, k));
                    GUI.Label(new Rect(42f, 108f, w - 84f, 66f),
                        kinds.Length + " approved layouts for " + MM2ArenaCatalog.Label(arenaId) + ".\nChoose terrain, then teams.", body);
                    terrainScroll = GUI.BeginScrollView(new Rect(30f, 192f, w - 60f, h - 310f), terrainScroll,
                        new Rect(0f, 0f, w - 85f, kinds.Length * 112));
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        var kind = kinds[i];
                        float y = i * 112;
                        bool offered = MM2TerrainSelection.Offered(arenaId, kind);
                        bool wasEnabled = GUI.enabled;
                        GUI.enabled = offered;
                        string label = (i + 1) + " / " + MM2TerrainSelection.Label(kind)
                            + (SelectedTerrain == kind ? " / Selected" : "") + (offered ? "" : " / Not installed");
                        if (Button(new Rect(12f, y, w - 120f, 50f), label, SelectedTerrain == kind ? Aqua : Cream, "trial" + i))
                            SelectTerrain(kind);
                        GUI.enabled = wasEnabled;
                        // Standard names its art source when the arena has no suite version of it.
                        GUI.Label(new Rect(12f, y + 58f, w - 120f, 44f), offered
                            ? MM2TerrainSelection.Description(kind)
                                + (kind == MM2TerrainKind.Standard && !MM2TerrainSelection.SuiteAvailable(arenaId, kind)
                                    ? " (" + MM2TerrainSelection.ArtLabel(arenaId, kind) + ")" : "")
                            : MM2TerrainSelection.Unavailable(arenaId, kind), quiet);
                    }
                    GUI.EndScrollView();
                    if (Button(new Rect(42f, h - 94f, 165f, 50f), "Back", Cream, "trials-back")) OpenMain();
                    if (Button(new Rect(w - 330f, h - 94f, 288f, 50f), "Choose teams", Orange, "trials-teams")) OpenSelector(0);
                    GUI.Label(new Rect(230f, h - 94f, w - 590f, 64f),
                        error.Length > 0 ? error : "1–5 choose terrain  ·  Enter chooses teams  ·  Esc returns", quiet);
                    return;
                }
                Fill(new Rect(0f, 0f, w, h), Ink);
                GUI.Label(new Rect(42f, 22f, w - 84f, 75f), "Choose your teams", new GUIStyle(heading) { fontSize = 44 });
                // Two leader buttons share the width, with a 24-pixel gap.
                float half = (w - 108f) / 2f;
                if (Button(new Rect(42f, 110f, half, 58f), "Team A leader / " + P1 + (ChoosingPlayer == 0 ? "  -  choosing" : ""),
                    ChoosingPlayer == 0 ? Aqua : Cream, "p1"))
                    OpenSelector(0);
                if (Button(new Rect(66f + half, 110f, half, 58f), "Team B leader / " + P2 + (ChoosingPlayer == 1 ? "  -  choosing" : ""),
                    ChoosingPlayer == 1 ? Orange : Cream, "p2"))
                    OpenSelector(1);
                GUI.Label(new Rect(42f, 178f, 235f, 34f), "2v2 / four Carriers", body);
                if (Button(new Rect(290f, 178f, 235f, 34f), "People / " + People + " · H", Cream, "team-people")) CyclePeople();
                GUI.Label(new Rect(545f, 178f, w - 587f, 34f), "Terrain / " + MM2TerrainSelection.Label(SelectedTerrain), quiet);
                GUI.Label(new Rect(42f, 216f, w - 84f, 32f), OwnershipHelp, quiet);
                // Four columns of 190-pixel cells, with three rows of scroll content.
                float cellW = (w - 108f) / 4f;
                const float cellH = 190f;
                float viewH = h - 370f;
                scroll = GUI.BeginScrollView(new Rect(30f, 252f, w - 60f, viewH), scroll, new Rect(0f, 0f, w - 85f, cellH * 3f));
                int index = 0;
                foreach (CarrierKind kind in MM2Roster.Selectable)
                {
                    int k = (int)kind;
                    int n = index++;
                    float x = 12f + n % 4 * cellW;
                    float y = n / 4 * cellH;
                    var card = new Rect(x, y, cellW - 20f, cellH - 14f);
                    bool chosen = (ChoosingPlayer == 0 ? P1 : P2) == kind;
                    Fill(card, chosen ? new Color(0.12f, 0.34f, 0.34f) : new Color(0.05f, 0.22f, 0.24f));
                    // The cursor or focused card gets cream bars top and bottom.
                    if (cursor == k || GUI.GetNameOfFocusedControl() == "carrier" + k)
                    {
                        Fill(new Rect(card.x, card.y, card.width, 2f), Cream);
                        Fill(new Rect(card.x, card.yMax - 2f, card.width, 2f), Cream);
                    }
                    if (card.Contains(Event.current.mousePosition)) Fill(card, new Color(0.43f, 0.88f, 0.81f, 0.12f));
                    GUI.SetNextControlName("carrier" + k);
                    bool wasEnabled = GUI.enabled;
                    GUI.enabled = available[k];
                    // Clicking selects the carrier and focuses its named control, so the outline
                    // follows the mouse.
                    if (GUI.Button(card, GUIContent.none, GUIStyle.none))
                    {
                        Select(kind);
                        GUI.FocusControl("carrier" + k);
                    }
                    GUI.enabled = wasEnabled;
                    var preview = previews[k];
                    if (preview) GUI.DrawTexture(new Rect(x + 8f, y + 6f, 118f, 154f), preview, ScaleMode.ScaleToFit);
                    GUI.Label(new Rect(x + 132f, y + 35f, cellW - 160f, 34f), kind.ToString(), nameStyle);
                    // The owner line names who holds the carrier, in solo or two-player wording.
                    string owner = P1 == kind && P2 == kind ? (SoloMode ? "You + Computer" : "Both players")
                        : P1 == kind ? (SoloMode ? "You" : "Player 1")
                        : P2 == kind ? (SoloMode ? "Computer" : "Player 2") : "";
                    GUI.Label(new Rect(x + 132f, y + 73f, cellW - 160f, 30f), owner, body);
                    GUI.Label(new Rect(x + 132f, y + 112f, cellW - 160f, 48f),
                        !available[k] ? "Unavailable" : chosen ? "Selected" : "Choose Carrier", quiet);
                }
                GUI.EndScrollView();
                if (Button(new Rect(42f, h - 94f, 165f, 50f), "Back", Cream, "back")) OpenMain();
                // Player 1's button moves on to Team B; Player 2's starts the match.
                if (Button(new Rect(w - 330f, h - 94f, 288f, 50f), ChoosingPlayer == 0 ? "Choose Team B" : "Start " + MatchLabel, Orange, "start"))
                {
                    if (ChoosingPlayer == 0) OpenSelector(1);
                    else StartPair();
                }
                GUI.Label(new Rect(230f, h - 94f, w - 590f, 52f), error.Length > 0 ? error
                    : "Arrows browse  ·  Space selects  ·  Tab switches player\nEnter confirms  ·  Esc returns", quiet);
            }
            finally
            {
                GUI.matrix = keptMatrix;
                GUI.color = keptColor;
                GUI.backgroundColor = keptBackground;
                GUI.contentColor = keptContent;
                GUI.enabled = keptEnabled;
            }
        }

        void OnDestroy()
        {
            // The scrim is created in Styles and the QR code in Qr, both owned here. The art
            // textures are released through their own classes.
            if (scrim) Destroy(scrim);
            if (friendQr != null) Destroy(friendQr);
            if (carrierPreview != null) carrierPreview.Dispose();
            MM2MenuArt.ReleaseTextures();
            MM2MenuWidgets.ReleaseTextures();
        }

        // === Modes and crews ===============================================
        public PlayMode Mode { get; private set; }
        public MM2CrewSelection CrewPicks { get; private set; }
        public int CrewSide { get; private set; }
        public bool AwaitingHandoff { get; private set; }
        public bool CrewSubmitted { get; private set; }
        public bool SettingsOpen { get; private set; }
        public int ModeCursor { get; private set; }
        public CarrierKind CrewCursor { get { return (CarrierKind)crewCursor; } }
        public string LastRandomArena { get; private set; } = "";
        public MM2TerrainKind LastRandomTerrain { get; private set; }
        public bool CrewMatchActive { get; private set; }
        public bool SoundOn { get; private set; } = true;
        public MM2OnlineSession Online { get { return online; } }

        void InitializeParts()
        {
            // Crew selection accepts only installed carriers.
            CrewPicks = new MM2CrewSelection((k) => available[(int)k]);
            carrierPreview = GetComponent<MM2MenuCarrierPreview>();
            if (carrierPreview == null) carrierPreview = gameObject.AddComponent<MM2MenuCarrierPreview>();
            // Sound defaults to on, and the listener volume is set to match.
            SoundOn = PlayerPrefs.GetInt(SoundPreferenceKey, 1) != 0;
            AudioListener.volume = SoundOn ? 1f : 0f;
            if (duel != null) duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            InitializeRemote();
        }

        public void OpenOnePlayer()
        {
            BeginCrew(PlayMode.Solo, 0);
        }

        public void OpenLocal()
        {
            BeginCrew(PlayMode.Local, 0);
        }

        public void OpenMode(int index)
        {
            // Indexes outside 0 to 2 are clamped.
            ModeCursor = Mathf.Clamp(index, 0, 2);
            if (ModeCursor == 0) { OpenOnePlayer(); return; }
            if (ModeCursor == 1) { OpenLocal(); return; }
            OpenOnline();
        }

        void BeginCrew(PlayMode mode, int side)
        {
            // Clears the lab and any earlier picks, handoff and pending advance, then puts the
            // cursor on the first available carrier.
            MM2LayoutLab.Exit();
            LayoutTestOpen = false;
            Mode = mode;
            SoloMode = mode == PlayMode.Solo;
            People = SoloMode ? 1 : 2;
            CrewPicks.Clear();
            CrewSide = side;
            AwaitingHandoff = false;
            CrewSubmitted = false;
            SettingsOpen = false;
            CrewAdvancePending = false;
            crewCursor = FirstAvailable();
            error = "";
            Current = Page.Crew;
            Block();
        }

        int FirstAvailable()
        {
            // Falls back to 0 when no carrier is available.
            for (int i = 0; i < available.Length; i++)
                if (available[i]) return i;
            return 0;
        }

        public void FocusCrew(CarrierKind kind)
        {
            // Undefined kinds throw, and kinds not approved are ignored.
            if (!Enum.IsDefined(typeof(CarrierKind), kind)) throw new ArgumentOutOfRangeException("kind");
            if (!MM2Roster.Approved(kind)) return;
            crewCursor = (int)kind;
        }

        public bool ToggleCrewPick(CarrierKind kind)
        {
            return PickCrew(kind);
        }

        public bool CrewAdvancePending { get; private set; }

        public bool PickCrew(CarrierKind kind)
        {
            // Nothing can be picked while the handoff is showing, after the crew has been sent, or
            // while an advance is pending.
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted || CrewAdvancePending) return false;
            FocusCrew(kind);
            // Picking a carrier already in the crew only refocuses it and reports success.
            if (CrewPicks.Contains(CrewSide, kind)) { error = ""; return true; }
            if (CrewPicks.Full(CrewSide)) { error = ""; return false; }
            error = CrewPicks.Pick(CrewSide, kind);
            // In solo, a full player crew draws a random computer crew once. A player crew that is
            // not full clears the computer's crew, so it is drawn again later.
            if (Mode == PlayMode.Solo)
            {
                if (CrewPicks.Full(0) && !CrewPicks.Full(1))
                {
                    var computer = MM2CrewSelection.RandomPair(menuRandom, (k) => available[(int)k]);
                    if (computer == null) error = "Not enough carriers are installed for the computer crew.";
                    else CrewPicks.Assign(1, computer);
                }
                else if (!CrewPicks.Full(0)) CrewPicks.Clear(1);
            }
            // A successful pick that fills the side schedules ConfirmCrew after
            // CrewAdvanceSeconds.
            if (error.Length == 0 && CrewPicks.Full(CrewSide))
            {
                CrewAdvancePending = true;
                crewAdvanceSide = CrewSide;
                crewAdvanceAt = Time.unscaledTime + CrewAdvanceSeconds;
            }
            return error.Length == 0;
        }

        void TickCrewAdvance()
        {
            if (!CrewAdvancePending) return;
            // The advance is cancelled when the page, handoff, submit state, side or crew size has
            // changed since it was scheduled.
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted
                || CrewSide != crewAdvanceSide || !CrewPicks.Full(CrewSide))
            {
                CrewAdvancePending = false;
                return;
            }
            if (Time.unscaledTime < crewAdvanceAt) return;
            CrewAdvancePending = false;
            ConfirmCrew();
        }

        public void RemoveCrewSlot(int slot)
        {
            if (Current != Page.Crew || AwaitingHandoff || CrewSubmitted) return;
            CrewPicks.Remove(CrewSide, slot);
            // In solo, removing a pick also clears the computer crew.
            if (Mode == PlayMode.Solo) CrewPicks.Clear(1);
            error = "";
        }

        public bool ConfirmCrew()
        {
            if (Current != Page.Crew) return false;
            CrewAdvancePending = false;
            // While the handoff is showing, confirming accepts it.
            if (AwaitingHandoff) { AcceptHandoff(); return true; }
            if (!CrewPicks.Full(CrewSide))
            {
                error = "Pick two carriers for your crew.";
                return false;
            }
            switch (Mode)
            {
                case PlayMode.Solo:
                    if (!CrewPicks.Full(1))
                    {
                        error = "The computer crew is not ready. Pick again.";
                        return false;
                    }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                case PlayMode.Local:
                    // In pass and play, Player 1's full crew shows the handoff; Player 2's starts
                    // the match.
                    if (CrewSide == 0)
                    {
                        AwaitingHandoff = true;
                        error = "";
                        return true;
                    }
                    return StartCrewMatch(CrewPicks.Crew(0), CrewPicks.Crew(1));
                case PlayMode.Online:
                    if (online == null || !online.Connected)
                    {
                        error = "Not connected. Go back and connect with a code.";
                        return false;
                    }
                    // The online match starts later, from Tick, once the room reports
                    // MatchReady.
                    online.SubmitCrew(CrewPicks.Crew(CrewSide));
                    CrewSubmitted = true;
                    error = "";
                    return true;
                default:
                    return false;
            }
        }

        public void AcceptHandoff()
        {
            // Player 2 takes side 1 with a fresh cursor.
            if (!AwaitingHandoff) return;
            AwaitingHandoff = false;
            CrewSide = 1;
            crewCursor = FirstAvailable();
            error = "";
        }

        public void CancelHandoff()
        {
            AwaitingHandoff = false;
            CrewSide = 0;
            // Player 1 picks again from an empty crew.
            CrewPicks.Clear(0);
            CrewAdvancePending = false;
            error = "";
        }

        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB)
        {
            // Prefers cells that fit the selected spacing, falling back to all offered cells when
            // none fit.
            var cells = MM2CrewSelection.OfferedCells(null);
            var fitting = cells.FindAll((c) => MM2Spacing.Fits(
                MM2TerrainSelection.CellId(c.Key, c.Value), MM2Spacing.Selected));
            if (fitting.Count > 0) cells = fitting;
            string arena;
            MM2TerrainKind terrain;
            if (!MM2CrewSelection.PickCell(menuRandom, cells, out arena, out terrain))
            {
                error = "No approved arena is installed. Reinstall Moon Mail and try again.";
                return false;
            }
            return StartCrewMatch(teamA, teamB, arena, terrain);
        }

        public bool StartCrewMatch(CarrierKind[] teamA, CarrierKind[] teamB, string arena, MM2TerrainKind terrain)
        {
            // Checks run before any scene change: valid crews, installed carriers, a public arena
            // and terrain, a loadable bundle, and an offered pair.
            if (!MM2CrewSelection.ValidCrew(teamA) || !MM2CrewSelection.ValidCrew(teamB))
            {
                error = "Each crew needs two different carriers.";
                return false;
            }
            foreach (var kind in teamA)
                if (!available[(int)kind])
                {
                    error = kind + " is unavailable. Choose another carrier.";
                    return false;
                }
            foreach (var kind in teamB)
                if (!available[(int)kind])
                {
                    error = kind + " is unavailable. Choose another carrier.";
                    return false;
                }
            if (!MM2ArenaCatalog.Public(arena) || !MM2TerrainSelection.Public(terrain))
            {
                error = "That arena is not one of the approved worlds.";
                return false;
            }
            MM2ArenaCatalog.Bundle bundle;
            string reason;
            if (!MM2ArenaCatalog.TryLoad(arena, out bundle, out reason))
            {
                error = "Arena unavailable. " + reason;
                return false;
            }
            if (!MM2TerrainSelection.Offered(arena, terrain))
            {
                error = MM2TerrainSelection.Unavailable(arena, terrain);
                return false;
            }
            var scene = GetComponent<MM2Scene>();
            string oldArena = scene.SelectedArenaId;
            MM2LayoutKind oldLayout = scene.SelectedLayout;
            MM2LayeredPreset oldPreset = scene.SelectedLayeredPreset;
            bool oldBoulder = scene.SelectedBoulder;
            MM2TerrainKind oldTerrain = MM2TerrainKind.Standard;
            try { oldTerrain = scene.SelectedTerrain; }
            catch (Exception) { }
            bool oldSolo = duel.Solo;
            int oldTeamSize = duel.TeamSize;
            int oldHumans = duel.HumanCount;
            // Online and pass and play count two people; solo counts one.
            int people = Mode == PlayMode.Solo ? 1 : 2;
            ConfigureMatch(2, people);
            scene.SelectedArenaId = arena;
            scene.SelectedTerrain = terrain;
            duel.SetSolo(SoloMode);
            duel.ConfigureTeams(TeamSize, People);
            duel.SetSelectedCrews(teamA, teamB);
            duel.PreferHumanOnRight = MM2Handedness.RightHanded;
            try
            {
                // The first carrier of each crew leads.
                duel.StartDuel(teamA[0], teamB[0]);
            }
            catch (Exception e)
            {
                // On failure the crews, scene selection, solo flag and teams are restored, and the
                // message carries the exception text.
                duel.ClearSelectedCrews();
                scene.SelectedArenaId = oldArena;
                scene.SelectedLayout = oldLayout;
                scene.SelectedLayeredPreset = oldPreset;
                scene.SelectedBoulder = oldBoulder;
                if (MM2TerrainSelection.SuiteOnly(oldTerrain)) scene.SelectedTerrain = oldTerrain;
                duel.SetSolo(oldSolo);
                duel.ConfigureTeams(oldTeamSize, oldHumans);
                error = "Could not load arena: " + e.Message;
                return false;
            }
            P1 = teamA[0];
            P2 = teamB[0];
            // Arena and terrain are read back from the scene, so the records hold what actually
            // loaded.
            arena = scene.SelectedArenaId;
            terrain = scene.SelectedTerrain;
            LastRandomArena = arena;
            LastRandomTerrain = terrain;
            lastCrewA = (CarrierKind[])teamA.Clone();
            lastCrewB = (CarrierKind[])teamB.Clone();
            lastCrewArena = arena;
            lastCrewTerrain = terrain;
            CrewMatchActive = true;
            // A crew match counts as online only when started in Online mode.
            onlineMatch = Mode == PlayMode.Online;
            hasPlayed = true;
            Resume();
            return true;
        }

        bool RematchCrew()
        {
            // Only an offline crew match with recorded crews can be restarted.
            if (!CrewMatchActive || lastCrewA == null || onlineMatch) return false;
            return StartCrewMatch(lastCrewA, lastCrewB, lastCrewArena, lastCrewTerrain);
        }

        /// <summary>
        /// The R-key rematch of an offline crew match, on another cell (Layout Test keeps its
        /// cell). False leaves the duel to restart the same leaders.
        /// </summary>
        public bool RematchNewArena()
        {
            if (!CrewMatchActive || lastCrewA == null || onlineMatch) return false;
            // A Layout Test keeps its cell.
            if (MM2LayoutLab.ActiveForMatch) return RematchCrew();
            LastRematchFrom = MM2RematchRotation.Key(lastCrewArena, lastCrewTerrain);
            var cells = RematchCells();
            // Counts the cells that are neither the one just left nor among the recent ones.
            LastRematchOffered = cells.FindAll((c) => MM2RematchRotation.Key(c.Key, c.Value) != LastRematchFrom
                && !rematchRecent.Contains(MM2RematchRotation.Key(c.Key, c.Value))).Count;
            int before = duel.MatchId;
            for (int attempt = 1; attempt <= MaxRematchAttempts; attempt++)
            {
                KeyValuePair<string, MM2TerrainKind> cell;
                int tier;
                // When the rotation has no pick, the method gives up at once, even before all
                // attempts are used.
                if (!MM2RematchRotation.Pick(cells, LastRematchFrom, rematchRecent, menuRandom, out cell, out tier)) return false;
                if (StartCrewMatch(lastCrewA, lastCrewB, cell.Key, cell.Value))
                {
                    RematchStarted(before, attempt, tier);
                    RematchRotations++;
                    // The last three cells left are kept out of the next picks.
                    rematchRecent.Add(LastRematchFrom);
                    // The list is capped at three. With recent cells a, b, c, leaving d gives b,
                    // c, d.
                    if (rematchRecent.Count > 3) rematchRecent.RemoveAt(0);
                    return true;
                }
                // A cell that failed to start is removed, so the next attempt can't pick it again.
                cells.Remove(cell);
            }
            return false;
        }

        // === Online rooms ==================================================
        public void OpenOnline()
        {
            OpenOnline(true);
        }

        /// <summary>
        /// Resets crew and lab state, adds the session and directory components if missing, and
        /// starts listing rooms. A room is created only when asked for and none is held or being
        /// made.
        /// </summary>
        void OpenOnline(bool create)
        {
            MM2LayoutLab.Exit();
            LayoutTestOpen = false;
            Mode = PlayMode.Online;
            SoloMode = false;
            People = 2;
            SettingsOpen = false;
            error = "";
            joinCode = "";
            focusJoinField = true;
            CrewPicks.Clear();
            CrewSubmitted = false;
            AwaitingHandoff = false;
            if (online == null) online = GetComponent<MM2OnlineSession>();
            if (online == null) online = gameObject.AddComponent<MM2OnlineSession>();
            Current = Page.Online;
            Block();
            if (create && !online.Connected && !online.Busy && string.IsNullOrEmpty(online.YourCode))
                online.CreateRoom(true);
            if (roomDirectory == null) roomDirectory = GetComponent<MM2RoomDirectory>();
            if (roomDirectory == null) roomDirectory = gameObject.AddComponent<MM2RoomDirectory>();
            // Begin runs every time the page opens. TickFriend's page paths and Tick end it when
            // the page is left.
            roomDirectory.Begin();
        }

        public void OpenInvite(string code)
        {
            // On the Online page without a ready match, the code is joined in place; otherwise the
            // menu walks there without creating a room first.
            if (Current == Page.Online && online != null && !online.MatchReady)
            {
                online.JoinRoom(code);
                return;
            }
            OpenMain();
            OpenOnline(false);
            online.JoinRoom(code);
        }

        public MM2RoomDirectory RoomDirectory { get { return roomDirectory; } }

        public void JoinListedRoom(string code)
        {
            if (online == null)
            {
                error = "Online play is not ready.";
                return;
            }
            error = "";
            // The listed code is passed through unchanged, matching what the joiner's field
            // accepts.
            online.JoinListedRoom(code);
        }

        public void SetJoinCode(string code)
        {
            joinCode = Sanitize(code);
        }

        public string JoinCode { get { return joinCode; } }

        static string Sanitize(string code)
        {
            // Keeps letters and digits in upper case, up to 12: "ab-12 cd" becomes "AB12CD". Null
            // or empty gives empty.
            if (string.IsNullOrEmpty(code)) return "";
            var result = new StringBuilder();
            string upper = code.ToUpperInvariant();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                if (char.IsLetterOrDigit(c) && result.Length < 12) result.Append(c);
            }
            return result.ToString();
        }

        public void JoinOnline()
        {
            if (online == null)
            {
                error = "Online play is not ready.";
                return;
            }
            if (joinCode.Length == 0)
            {
                error = "Type your friend's code first.";
                return;
            }
            // Compared exactly against the session's code.
            if (joinCode == online.YourCode)
            {
                error = "That is your own code. Enter your friend's code.";
                return;
            }
            error = "";
            online.JoinRoom(joinCode);
        }

        void LeaveOnline()
        {
            // Stops the room listing and, in Online mode, leaves the room. After an online match,
            // hasPlayed is cleared so Main can't resume it.
            if (roomDirectory != null) roomDirectory.End();
            if (online != null && Mode == PlayMode.Online) online.LeaveRoom();
            if (onlineMatch)
            {
                hasPlayed = false;
                CrewMatchActive = false;
            }
            onlineMatch = false;
            CrewSubmitted = false;
            if (Mode == PlayMode.Online) Mode = PlayMode.None;
        }

        void Tick()
        {
            TickFriend();
            // A cursor resting on a carrier that is not approved moves to the first available one.
            if (!MM2Roster.Approved(CrewCursor)) crewCursor = FirstAvailable();
            TickCrewAdvance();
            // Directory polling stops as soon as the menu is off the Online page.
            if (roomDirectory != null && Current != Page.Online && roomDirectory.Active) roomDirectory.End();
            bool wantPreview = Current == Page.Crew && !AwaitingHandoff && carrierPreview != null;
            // The preview is shown on the crew page, outside the handoff, and updated when the
            // cursor moves to another carrier.
            if (wantPreview && (!previewShowing || carrierPreview.Kind != CrewCursor))
            {
                try
                {
                    carrierPreview.Show(CrewCursor);
                }
                catch (Exception e)
                {
                    // A preview failure is logged as a warning and the menu carries on;
                    // previewShowing is still set.
                    Debug.LogWarning("Moon Mail menu preview: " + e.Message);
                }
                previewShowing = true;
            }
            else if (!wantPreview && previewShowing)
            {
                if (carrierPreview != null) carrierPreview.Hide();
                previewShowing = false;
            }
            if (Mode != PlayMode.Online || online == null) return;
            // Starts the network match from the Online page only once the room reports MatchReady.
            if (Current == Page.Online && online.MatchReady) StartOnlineMatch();
        }

        bool StartOnlineMatch()
        {
            ConfigureMatch(2, online.Players);
            // The duel writes its failure reason straight into error, and CrewSubmitted is cleared
            // so the crew can be sent again.
            if (!duel.StartNetworkMatch(online, out error))
            {
                CrewSubmitted = false;
                return false;
            }
            // Leaders and the last cell come from the room's crews and arena.
            P1 = online.CrewA[0];
            P2 = online.CrewB[0];
            LastRandomArena = online.ArenaId;
            LastRandomTerrain = online.Terrain;
            CrewMatchActive = true;
            onlineMatch = true;
            hasPlayed = true;
            Resume();
            return true;
        }

        // === Settings ======================================================
        public void ToggleSettings()
        {
            SettingsOpen = !SettingsOpen;
        }

        public void SetSound(bool on)
        {
            SoundOn = on;
            // Mutes through the listener volume and saves the choice at once.
            AudioListener.volume = on ? 1f : 0f;
            PlayerPrefs.SetInt(SoundPreferenceKey, on ? 1 : 0);
            PlayerPrefs.Save();
        }

        public bool RightHanded { get { return MM2Handedness.RightHanded; } }

        public void SetRightHanded(bool right)
        {
            MM2Handedness.RightHanded = right;
            // The duel gets the new side straight away when it exists.
            if (duel != null) duel.PreferHumanOnRight = right;
        }

        public void QuitGame()
        {
            Application.Quit();
        }

        void Back()
        {
            // Back's precedence: settings, then a friend page, then the layout test, then a
            // guest's room, then the crew page's cases, then Main.
            if (SettingsOpen) { SettingsOpen = false; return; }
            if (FriendBack()) return;
            if (LayoutTestOpen) { LayoutTestOpen = false; return; }
            // A guest (seat above 0) leaves the room and reopens Online with a fresh room of their
            // own.
            if (Current == Page.Online && online != null && online.LocalSeat > 0 && !online.MatchReady)
            {
                online.LeaveRoom();
                OpenOnline();
                return;
            }
            if (Current == Page.Crew && AwaitingHandoff) { CancelHandoff(); return; }
            // Back from Player 2's picks returns to the handoff screen instead of leaving.
            if (Current == Page.Crew && Mode == PlayMode.Local && CrewSide == 1)
            {
                CrewSide = 0;
                AwaitingHandoff = true;
                return;
            }
            // An online crew that hasn't been sent leaves the room and returns to Main.
            if (Current == Page.Crew && Mode == PlayMode.Online && !CrewSubmitted)
            {
                LeaveOnline();
                OpenMain();
                return;
            }
            OpenMain();
        }

        void Keys()
        {
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (Current == Page.Main)
            {
                if (SettingsOpen)
                {
                    if (enter || Input.GetKeyDown(KeyCode.Space)) SetSound(!SoundOn);
                    return;
                }
                // Up and Down wrap through the three modes; the keys 1 to 3 open a mode directly.
                int move = Input.GetKeyDown(KeyCode.DownArrow) ? 1 : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0;
                if (move != 0) ModeCursor = (ModeCursor + move + 3) % 3;
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) { OpenMode(0); return; }
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) { OpenMode(1); return; }
                if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) { OpenMode(2); return; }
                if (enter || Input.GetKeyDown(KeyCode.Space)) OpenMode(ModeCursor);
                return;
            }
            if (Current == Page.Online)
            {
                // Tab steps like Down through the lobby.
                LobbyNavigate(Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.Tab) ? 1
                    : Input.GetKeyDown(KeyCode.UpArrow) ? -1 : 0, enter);
                return;
            }
            if (Current != Page.Crew) return;
            if (AwaitingHandoff)
            {
                if (enter) AcceptHandoff();
                return;
            }
            // The crew grid has three columns, so Down and Up step by 3.
            int step = Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1
                : Input.GetKeyDown(KeyCode.DownArrow) ? 3 : Input.GetKeyDown(KeyCode.UpArrow) ? -3 : 0;
            if (step != 0) crewCursor = (int)MM2Roster.MoveFocus(CrewCursor, step);
            if (Input.GetKeyDown(KeyCode.Space) || enter) PickCrew(CrewCursor);
        }

        // === Drawing =======================================================
        void Backdrop(float w, float h, float scrimWidth)
        {
            // The crew and Online pages use the selector art when it loaded; other pages use the
            // hero image, or a flat fill when there is none.
            var art = (Current == Page.Crew || Current == Page.Online) && selectorBackdrop ? selectorBackdrop : hero;
            if (art) MM2MenuArt.Image(bleed, art, ScaleMode.ScaleAndCrop, 1f);
            else MM2MenuArt.Fill(bleed, MM2MenuArt.TealDeep);
            if (scrimWidth > 0f && scrim)
                GUI.DrawTexture(new Rect(bleed.x, bleed.y, scrimWidth - bleed.x, bleed.height), scrim, ScaleMode.StretchToFill);
        }

        public Rect LastModeRect(int i)
        {
            // Out-of-range indexes return an empty rect.
            if (i < 0 || i >= modeRects.Length) return default(Rect);
            return modeRects[i];
        }

        void DrawMain(float w, float h)
        {
            if (SettingsOpen) { DrawSettingsPage(w, h); return; }
            if (LayoutTestOpen) { DrawLayoutTestPage(w, h); return; }
            Backdrop(w, h, w * 0.55f);
            const float left = 84f, buttonH = 112f, gap = 28f, logoH = 104f;
            float buttonW = Mathf.Min(560f, w * 0.4f);
            float footer = h - 104f;
            // The stack is logo, gap and three buttons: 104 + 64 + 336 + 56 = 560. With h 900 the
            // footer is at 796, and the top is max(44, (796 - 24 - 560) / 2) = 106.
            float stack = logoH + 64f + 3f * buttonH + 2f * gap;
            float top = Mathf.Max(44f, (footer - 24f - stack) * 0.5f);
            MM2MenuWidgets.Logo(left, top, logoH);
            float y = top + logoH + 64f;
            for (int i = 0; i < 3; i++)
            {
                var rect = new Rect(left, y + i * (buttonH + gap), buttonW, buttonH);
                modeRects[i] = rect;
                // Remote focus shows on a mode only when the gear doesn't hold it; otherwise focus
                // shows only on the keyboard profile.
                bool focused = ModeCursor == i && (RemoteOwnsInput ? !RemoteMainSettings : keyboardFocusShown);
                // Mouse movement over a mode moves the cursor there.
                if (rect.Contains(Event.current.mousePosition) && Event.current.type == EventType.MouseMove) ModeCursor = i;
                if (MM2MenuWidgets.Button(rect, ModeLabels[i], 46, MM2MenuWidgets.Tone.Cream, focused, true, false)) OpenMode(i);
            }
            var gear = new Rect(left, footer, 72f, 72f);
            if (MM2MenuWidgets.IconButton(gear, MM2MenuWidgets.Gear, "Settings", 30, RemoteMainSettings, MM2TouchProfile.Active ? 12f : 0f))
                ToggleSettings();
            // The Layout Test entry follows the gear's label at a measured distance.
            LayoutTestEntryRect = LayoutTestEntryAfterSettings(gear,
                MM2MenuArt.Text(30, TextAnchor.MiddleLeft).CalcSize(new GUIContent("Settings")).x,
                MM2TouchProfile.Active ? 12f : 0f);
            if (MM2TouchProfile.Active)
            {
                // On touch the entry is at least 96 tall, or 48 divided by the GUI scale in
                // points. At a scale of 0.25 that is 192.
                float scale = Mathf.Abs(GUI.matrix.m11) / MM2TouchProfile.PixelsPerPoint;
                float height = Mathf.Max(96f, 48f / Mathf.Max(0.01f, scale));
                var entry = LayoutTestEntryRect;
                LayoutTestEntryRect = new Rect(entry.x, gear.center.y - height * 0.5f, entry.width, height);
            }
            // Without diagnostics the entry rect is empty and no button is drawn.
            if (!MM2LayoutLab.DiagnosticsAvailable) LayoutTestEntryRect = default(Rect);
            if (MM2LayoutLab.DiagnosticsAvailable && !RemoteOwnsInput
                && MM2MenuWidgets.Button(LayoutTestEntryRect, "Layout Test", 26, MM2MenuWidgets.Tone.Quiet, false, true, false))
                OpenLayoutTest();
            // Quit appears only for keyboard and mouse on a non-touch profile.
            if (!RemoteOwnsInput && !MM2TouchProfile.Active
                && MM2MenuWidgets.IconButton(new Rect(gear.xMax + 320f, footer, 72f, 72f), MM2MenuWidgets.Close, "Quit", 30, false, 0f))
                QuitGame();
            if (error.Length > 0) ErrorBanner(new Rect(left, footer - 72f, buttonW, 52f));
        }

        public Rect LayoutTestEntryRect { get; private set; }

        public static Rect LayoutTestEntryAfterSettings(Rect gear, float settingsTextWidth, float hitMargin)
        {
            // For example, with gear.xMax 156, a label 110 wide and no margin, x is 156 + 110 + 18
            // + 14 + 24 = 322.
            return new Rect(gear.xMax + settingsTextWidth + 18f + Mathf.Max(14f, hitMargin) + 24f, gear.y, 180f, gear.height);
        }

        bool keyboardFocusShown
        {
            // Keyboard focus highlights are hidden on the touch profile.
            get { return !MM2TouchProfile.Active; }
        }

        void DrawSettingsPage(float w, float h)
        {
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.5f, MM2MenuArt.TealDeep.g * 0.5f, MM2MenuArt.TealDeep.b * 0.5f, 0.78f));
            PageHeader("Settings", "");
            const float labelX = 120f, labelW = 330f, rowH = 80f, gap = 10f;
            float rowX = labelX + labelW;
            float rowW = Mathf.Min(760f, w - rowX - 90f);
            float y = 154f;
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Sound", MM2MenuArt.Text(40, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            float half = (rowW - 20f) * 0.5f;
            // Each button acts only when it changes the setting.
            if (MM2MenuWidgets.Button(new Rect(rowX, y, half, rowH), "On", 36, MM2MenuWidgets.Tone.Quiet, false, true, SoundOn) && !SoundOn)
                SetSound(true);
            if (MM2MenuWidgets.Button(new Rect(rowX + half + 20f, y, half, rowH), "Off", 36, MM2MenuWidgets.Tone.Quiet, false, true, !SoundOn) && SoundOn)
                SetSound(false);
            y += rowH + 46f + gap;
            bool right = RightHanded;
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Playing hand", MM2MenuArt.Text(40, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            if (MM2MenuWidgets.Button(new Rect(rowX, y, half, rowH), "Left", 36, MM2MenuWidgets.Tone.Quiet, false, true, !right) && right)
                SetRightHanded(false);
            if (MM2MenuWidgets.Button(new Rect(rowX + half + 20f, y, half, rowH), "Right", 36, MM2MenuWidgets.Tone.Quiet, false, true, right) && !right)
                SetRightHanded(true);
            MM2MenuArt.Label(new Rect(rowX, y + rowH + 12f, rowW, 30f),
                right ? "Your team plays from the right." : "Your team plays from the left.",
                MM2MenuArt.Text(24, TextAnchor.MiddleLeft),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
            y += rowH + 46f + gap;
            // The spacing row appears only with diagnostics, and sits one extra row lower.
            if (!MM2LayoutLab.DiagnosticsAvailable) return;
            y += rowH + 74f;
            var spacing = MM2Spacing.Selected;
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Spacing", MM2MenuArt.Text(40, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            int count = Mathf.Max(1, MM2Spacing.Options.Length);
            const float optionGap = 16f;
            // Options share the row width evenly, with 16-pixel gaps.
            float optionW = (rowW - (count - 1) * optionGap) / count;
            for (int i = 0; i < MM2Spacing.Options.Length; i++)
            {
                var option = MM2Spacing.Options[i];
                bool selected = option == spacing;
                string label = option == MM2SpacingOption.Original ? "Original" : MM2Spacing.Short(option);
                if (MM2MenuWidgets.Button(new Rect(rowX + i * (optionW + optionGap), y, optionW, rowH), label, 32,
                    MM2MenuWidgets.Tone.Quiet, false, true, selected) && !selected)
                    MM2Spacing.TrySelectFromUi(option);
            }
            MM2MenuArt.Label(new Rect(rowX, y + rowH + 12f, rowW, 64f),
                MM2Spacing.Label(spacing) + ". " + MM2Spacing.Meaning(spacing) + " Plays in " + MM2Spacing.Bank(spacing).Length
                    + " arenas. Online always uses Original.",
                MM2MenuArt.Text(22, TextAnchor.UpperLeft, wrap: true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.8f));
        }

        void PageHeader(string title, string subtitle)
        {
            // The back arrow runs Back, so it follows the same precedence as Escape. The title is
            // drawn twice, with a dark shadow offset by 2 and 3 pixels.
            if (MM2MenuWidgets.IconButton(new Rect(36f, 30f, 72f, 72f), MM2MenuWidgets.Back, "", 0, false, MM2TouchProfile.Active ? 14f : 0f))
                Back();
            MM2MenuArt.Label(new Rect(134f, 33f, 900f, 72f), title, MM2MenuArt.Text(58, TextAnchor.MiddleLeft), new Color(0f, 0f, 0f, 0.25f));
            MM2MenuArt.Label(new Rect(132f, 30f, 900f, 72f), title, MM2MenuArt.Text(58, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            if (!string.IsNullOrEmpty(subtitle))
                MM2MenuArt.Label(new Rect(134f, 100f, 900f, 36f), subtitle, MM2MenuArt.Text(28, TextAnchor.MiddleLeft),
                    new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.86f));
        }

        void DrawConnectionEnded()
        {
            // Called before OnGUI's saved-state block, so it saves and restores the matrix itself.
            Matrix4x4 kept = GUI.matrix;
            float w, h;
            MenuMatrix(out w, out h);
            var panel = new Rect((w - 660f) * 0.5f, (h - 280f) * 0.5f, 660f, 280f);
            MM2MenuWidgets.Surface(panel, 28f, 0.95f);
            MM2MenuArt.Label(new Rect(panel.x + 40f, panel.y + 28f, 580f, 56f), "Connection ended",
                MM2MenuArt.Text(42, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(panel.x + 40f, panel.y + 90f, 580f, 80f), duel.NetworkEndReason,
                MM2MenuArt.Text(26, TextAnchor.UpperLeft, wrap: true), MM2MenuArt.Cream);
            if (MM2MenuWidgets.Button(new Rect(panel.x + 40f, panel.yMax - 106f, 580f, 76f), "Main Menu", 34,
                MM2MenuWidgets.Tone.Orange, false, true, false))
                OpenMain();
            GUI.matrix = kept;
        }

        void ErrorBanner(Rect r)
        {
            // Draws the error field only; callers that show other text swap it in first.
            MM2MenuArt.Round(r, MM2MenuArt.Cream, 16f);
            MM2MenuArt.Round(new Rect(r.x + 14f, r.y + r.height * 0.5f - 9f, 18f, 18f), MM2MenuArt.Orange, 9f);
            MM2MenuArt.Label(new Rect(r.x + 44f, r.y, r.width - 56f, r.height), error,
                MM2MenuArt.Text(20, TextAnchor.MiddleLeft, wrap: true), MM2MenuArt.OrangeDeep);
        }

        string CrewSubtitle()
        {
            int count = CrewPicks.Count(CrewSide);
            // Online and solo say You; pass and play names the player on the current side.
            string who = Mode == PlayMode.Online || Mode == PlayMode.Solo ? "You"
                : CrewSide == 0 ? "Player 1" : "Player 2";
            if (Mode == PlayMode.Online && CrewSubmitted) return "Crew sent. Waiting for the other player…";
            if (count >= 2) return who + ": crew ready";
            return who + ": tap " + (count == 0 ? "two carriers" : "one more carrier");
        }

        public Rect CrewCardRect(CarrierKind kind)
        {
            int i = (int)kind;
            // Kinds outside the array return an empty rect.
            if (i < 0 || i >= crewRects.Length) return default(Rect);
            return crewRects[i];
        }

        void DrawCrew(float w, float h)
        {
            // Cleared so kinds not drawn this pass report no rect.
            Array.Clear(crewRects, 0, crewRects.Length);
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.45f, MM2MenuArt.TealDeep.g * 0.45f, MM2MenuArt.TealDeep.b * 0.45f, 0.62f));
            PageHeader("Pick your crew", CrewSubtitle());
            // The grid takes no picks while the handoff is showing, the crew has been sent, or an
            // advance is pending.
            bool locked = AwaitingHandoff || CrewSubmitted || CrewAdvancePending;
            var crew = CrewPicks.Crew(CrewSide);
            const float slotX = 40f, slotTop = 168f, slotW = 300f;
            // Slots are at most 230 tall, and two of them with a 20-pixel gap fit below the
            // header.
            float slotH = Mathf.Min(230f, (h - slotTop - 40f - 20f) * 0.5f);
            for (int t = 0; t < 2; t++)
            {
                var slot = new Rect(slotX, slotTop + t * (slotH + 20f), slotW, slotH);
                bool filled = t < crew.Length;
                MM2MenuWidgets.Surface(slot, 22f, filled ? 0.9f : 0.6f);
                if (filled) MM2MenuArt.Round(slot, MM2MenuArt.Orange, 22f, 4f);
                var badge = new Rect(slot.x + 16f, slot.y + 16f, 52f, 52f);
                MM2MenuArt.Round(badge, filled ? MM2MenuArt.Orange : new Color(1f, 1f, 1f, 0.14f), 26f);
                MM2MenuArt.Label(badge, (t + 1).ToString(), MM2MenuArt.Text(32, TextAnchor.MiddleCenter),
                    filled ? MM2MenuArt.Ink : MM2MenuArt.Cream);
                if (filled)
                {
                    var kind = crew[t];
                    if (previews[(int)kind])
                        MM2MenuArt.Image(new Rect(slot.x + 80f, slot.y + 10f, slot.width - 92f, slot.height - 58f),
                            previews[(int)kind], ScaleMode.ScaleToFit, 1f);
                    MM2MenuArt.Label(new Rect(slot.x, slot.yMax - 48f, slot.width, 40f), kind.ToString(),
                        MM2MenuArt.Text(30, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                }
                else
                    MM2MenuArt.Label(new Rect(slot.x + 80f, slot.y, slot.width - 96f, slot.height),
                        t == crew.Length ? "Tap a carrier" : "Next pick", MM2MenuArt.Text(26, TextAnchor.MiddleCenter),
                        new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.7f));
            }
            // A 540-wide grid at the right, three cards per row: (540 - 28) / 3 gives about 170.7
            // each.
            float gridX = w - 40f - 540f;
            const float gridTop = 150f, gridW = 540f, gap = 14f;
            float cardW = (gridW - 2f * gap) / 3f;
            float cardH = Mathf.Min(cardW * 1.02f, (h - gridTop - 34f - 2f * gap) / 3f);
            bool full = CrewPicks.Full(CrewSide);
            int index = 0;
            foreach (CarrierKind kind in MM2Roster.Selectable)
            {
                int k = (int)kind;
                int n = index++;
                var card = new Rect(gridX + n % 3 * (cardW + gap), gridTop + n / 3 * (cardH + gap), cardW, cardH);
                crewRects[k] = card;
                int slotIndex = CrewPicks.SlotOf(CrewSide, kind);
                bool usable = available[k];
                bool picked = slotIndex >= 0;
                bool focused = crewCursor == k && keyboardFocusShown;
                // Hover counts only on usable cards when the grid is unlocked; hovering an
                // unpicked card moves the cursor.
                bool hover = !locked && usable && card.Contains(Event.current.mousePosition);
                if (hover && Event.current.type == EventType.MouseMove && !picked) crewCursor = k;
                if (focused) MM2MenuArt.Round(MM2MenuArt.Inset(card, -6f), MM2MenuArt.Yellow, 22f, 4f);
                Color fill = picked ? MM2MenuArt.Orange
                    : !usable ? new Color(0.4f, 0.45f, 0.45f, 0.6f)
                    : hover ? Color.white
                    : new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, full ? 0.62f : 0.94f);
                MM2MenuArt.Round(card, fill, 18f);
                if (previews[k])
                    MM2MenuArt.Image(new Rect(card.x + 8f, card.y + 6f, card.width - 16f, card.height - 44f), previews[k],
                        ScaleMode.ScaleToFit, usable ? (full && !picked ? 0.6f : 1f) : 0.35f);
                MM2MenuArt.Label(new Rect(card.x + (picked ? 38f : 0f), card.yMax - 40f, card.width - (picked ? 44f : 0f), 34f),
                    usable ? kind.ToString() : "Unavailable", MM2MenuArt.Text(usable ? 24 : 18, TextAnchor.MiddleCenter), MM2MenuArt.Ink);
                if (picked)
                {
                    var number = new Rect(card.x + 8f, card.yMax - 36f, 28f, 28f);
                    MM2MenuArt.Round(number, MM2MenuArt.Ink, 14f);
                    MM2MenuArt.Label(number, (slotIndex + 1).ToString(), MM2MenuArt.Text(20, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
                }
                bool wasEnabled = GUI.enabled;
                // A card takes clicks only when the grid is unlocked, the carrier is usable and
                // unpicked, and the crew is not full.
                GUI.enabled = wasEnabled && !locked && usable && !picked && !full;
                if (GUI.Button(card, GUIContent.none, GUIStyle.none)) PickCrew(kind);
                GUI.enabled = wasEnabled;
            }
            float stageX = slotX + slotW + 24f;
            float stageW = gridX - 24f - stageX;
            var stage = new Rect(stageX, 140f, stageW, h - 140f - 120f);
            bool drawn = false;
            // The 3D preview draws only when it already shows the cursor's carrier; otherwise the
            // static preview image fills the stage.
            if (carrierPreview != null && previewShowing && carrierPreview.Showing
                && carrierPreview.Kind == CrewCursor && !AwaitingHandoff)
            {
                carrierPreview.Draw(stage);
                drawn = carrierPreview.PreviewTexture != null;
            }
            if (!drawn && previews[crewCursor]) MM2MenuArt.Image(stage, previews[crewCursor], ScaleMode.ScaleToFit, 1f);
            // The name size is 13% of the stage width, clamped between 44 and 80.
            int nameSize = Mathf.RoundToInt(Mathf.Clamp(stageW * 0.13f, 44f, 80f));
            MM2MenuArt.Label(new Rect(stageX + 2f, h - 118f + 3f, stageW, 90f), CrewCursor.ToString(),
                MM2MenuArt.Text(nameSize, TextAnchor.MiddleCenter), new Color(0f, 0f, 0f, 0.25f));
            MM2MenuArt.Label(new Rect(stageX, h - 118f, stageW, 90f), CrewCursor.ToString(),
                MM2MenuArt.Text(nameSize, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
            // The ready banner shows during an advance, after a submit, or once the solo computer
            // crew is set.
            if (CrewAdvancePending || CrewSubmitted || (Mode == PlayMode.Solo && CrewPicks.Full(1)))
                CrewReadyBanner(stage);
            if (error.Length > 0) ErrorBanner(new Rect(stageX, 140f, stageW, 52f));
            else if (Mode == PlayMode.Online && online != null && !string.IsNullOrEmpty(online.Status) && !CrewAdvancePending)
                Hint(new Rect(stageX, 140f, stageW, 44f), online.Status);
            if (AwaitingHandoff) DrawHandoff(w, h);
        }

        void CrewReadyBanner(Rect stage)
        {
            // Solo names the computer's crew, pass and play says what comes next, and online
            // reports the send state.
            string line = Mode == PlayMode.Solo
                ? (CrewPicks.Full(1) ? "Computer crew: " + CrewPicks.Crew(1)[0] + " + " + CrewPicks.Crew(1)[1] : "")
                : Mode == PlayMode.Local
                    ? (CrewSide == 0 ? "Passing to Player 2" : "Launching the match")
                    : (CrewSubmitted ? "Waiting for the other player" : "Sending your crew");
            var banner = new Rect(stage.x + 20f, stage.center.y - 70f, stage.width - 40f, 140f);
            MM2MenuWidgets.Surface(banner, 26f, 0.9f);
            MM2MenuArt.Label(new Rect(banner.x, banner.y + 16f, banner.width, 64f), "Crew ready",
                MM2MenuArt.Text(50, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
            MM2MenuArt.Label(new Rect(banner.x, banner.y + 80f, banner.width, 40f), line,
                MM2MenuArt.Text(28, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
        }

        void Hint(Rect r, string text)
        {
            // A pill-shaped hint with its radius set to half its height.
            MM2MenuArt.Round(r, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.82f), r.height * 0.5f);
            MM2MenuArt.Label(r, text, MM2MenuArt.Text(20, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
        }

        void DrawHandoff(float w, float h)
        {
            MM2MenuArt.Fill(bleed, new Color(0f, 0.05f, 0.07f, 0.7f));
            var panel = new Rect(w * 0.5f - 360f, h * 0.5f - 226f, 720f, 452f);
            MM2MenuWidgets.Surface(panel, 30f, 0.97f);
            MM2MenuArt.Label(new Rect(panel.x, panel.y + 40f, panel.width, 80f), "Pass to Player 2",
                MM2MenuArt.Text(60, TextAnchor.MiddleCenter), MM2MenuArt.Cream);
            var first = CrewPicks.Crew(0);
            // Player 1's picks are named only when both slots are filled.
            string picked = first.Length == 2 ? "Player 1 picked " + first[0] + " + " + first[1] + "." : "";
            MM2MenuArt.Label(new Rect(panel.x + 60f, panel.y + 132f, panel.width - 120f, 70f), picked + "\nHand over the device.",
                MM2MenuArt.Text(28, TextAnchor.MiddleCenter, wrap: true),
                new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.88f));
            if (MM2MenuWidgets.Button(new Rect(panel.x + 90f, panel.y + 236f, panel.width - 180f, 92f), "I'm Player 2", 40,
                MM2MenuWidgets.Tone.Orange, keyboardFocusShown, true, false))
                AcceptHandoff();
            if (MM2MenuWidgets.Button(new Rect(panel.center.x - 190f, panel.y + 346f, 380f, 64f), "Player 1 picks again", 26,
                MM2MenuWidgets.Tone.Quiet, false, true, false))
                CancelHandoff();
        }

        static bool TouchHit(Rect icon)
        {
            if (!MM2TouchProfile.Active) return false;
            // Grows an icon's hit area by 18 pixels on each side, and only on the touch profile.
            return GUI.Button(MM2MenuArt.Inset(icon, -18f), GUIContent.none, GUIStyle.none);
        }

        public bool TouchKeyboardOpen { get { return touchKeyboard != null; } }

        void OpenTouchKeyboard()
        {
            // One join keyboard at a time; opening it clears any error.
            if (touchKeyboard != null) return;
            if (!TouchScreenKeyboard.isSupported)
            {
                error = "The on-screen keyboard is unavailable on this device.";
                return;
            }
            error = "";
            TouchScreenKeyboard.hideInput = false;
            touchKeyboard = TouchScreenKeyboard.Open(joinCode, TouchScreenKeyboardType.ASCIICapable,
                false, false, false, false, "Friend's code", 12);
        }

        bool PollTouchKeyboard()
        {
            // Unlike PollJoinKeyboard, a visible keyboard keeps joinCode in step with the typed
            // text. Leaving Online closes it and lets the frame continue.
            if (touchKeyboard == null) return false;
            if (Current != Page.Online)
            {
                touchKeyboard.active = false;
                touchKeyboard = null;
                return false;
            }
            switch (touchKeyboard.status)
            {
                case TouchScreenKeyboard.Status.Visible:
                    SetJoinCode(touchKeyboard.text);
                    return true;
                case TouchScreenKeyboard.Status.Done:
                    SetJoinCode(touchKeyboard.text);
                    error = "";
                    break;
                case TouchScreenKeyboard.Status.Canceled:
                case TouchScreenKeyboard.Status.LostFocus:
                    break;
            }
            touchKeyboard = null;
            return true;
        }

        static string Spaced(string code)
        {
            // Puts a space between characters: "ABC" becomes "A B C".
            var result = new StringBuilder();
            for (int i = 0; i < code.Length; i++)
            {
                if (i > 0) result.Append(' ');
                result.Append(code[i]);
            }
            return result.ToString();
        }

        // === Layout Test ===================================================
        public bool LayoutTestOpen { get; private set; }
        public bool LayoutTestSolo { get; private set; } = true;
        public MM2LabOption LayoutTestPick { get { return labPick; } }
        public string LayoutTestCellPick { get { return labCellPick; } }

        public void OpenLayoutTest()
        {
            // Comes from Main, and copies the lab's current option and cell as the starting picks.
            if (Current != Page.Main) OpenMain();
            SettingsOpen = false;
            LayoutTestOpen = true;
            error = "";
            labPick = MM2LayoutLab.Option;
            labCellPick = MM2LayoutLab.Cell;
        }

        public void CloseLayoutTest()
        {
            LayoutTestOpen = false;
        }

        public void PickLayoutTest(MM2LabOption option)
        {
            // Options the lab doesn't list are ignored.
            if (Array.IndexOf(MM2LayoutLab.Options, option) >= 0) labPick = option;
        }

        public void PickLayoutTestCell(string cell)
        {
            // Cells the lab doesn't recognise are ignored.
            if (MM2LayoutLab.IsLabCell(cell)) labCellPick = cell;
        }

        public void PickLayoutTestMode(bool solo)
        {
            LayoutTestSolo = solo;
        }

        CarrierKind[] LabCrew(CarrierKind[] want, CarrierKind[] avoid)
        {
            // Takes available kinds from want first, then fills from the roster while skipping
            // avoid and a repeat of the first pick. Returns null when two can't be found.
            var crew = new CarrierKind[2];
            int count = 0;
            foreach (var kind in want)
                if (available[(int)kind] && count < 2) crew[count++] = kind;
            foreach (CarrierKind kind in MM2Roster.All)
            {
                if (count >= 2) break;
                if (available[(int)kind] && Array.IndexOf(avoid, kind) < 0
                    && (count <= 0 || crew[0] != kind))
                    crew[count++] = kind;
            }
            return count == 2 ? crew : null;
        }

        public bool StartLayoutTest()
        {
            return StartLayoutTest(labPick, labCellPick, LayoutTestSolo);
        }

        public bool StartLayoutTest(MM2LabOption option, string cell)
        {
            labPick = option;
            labCellPick = cell;
            return StartLayoutTest(option, cell, LayoutTestSolo);
        }

        public bool SwitchLayoutTest(MM2LabOption option)
        {
            // Switches within the cell the lab has already applied.
            return SwitchLayoutTest(option, MM2LayoutLab.AppliedCell);
        }

        public bool SwitchLayoutTest(MM2LabOption option, string cell)
        {
            var hud = GetComponent<MM2Hud>();
            // Works only during a running lab match with a HUD. A successful switch records the
            // new cell, so a rematch restarts there.
            if (Current != Page.Playing || !MM2LayoutLab.ActiveForMatch || hud == null) return false;
            bool switched = hud.SwitchLayoutTest(option, cell);
            if (switched)
            {
                lastCrewArena = Scene.SelectedArenaId;
                lastCrewTerrain = Scene.SelectedTerrain;
            }
            return switched;
        }

        MM2Scene Scene { get { return GetComponent<MM2Scene>(); } }

        public void ExitLayoutTest()
        {
            // OpenMain ends the match, then the Layout Test page reopens.
            OpenMain();
            OpenLayoutTest();
        }

        public bool OnLayoutTestPage { get { return Current == Page.Main && LayoutTestOpen; } }

        public bool StartLayoutTest(MM2LabOption option, string cell, bool solo)
        {
            string arena, model;
            MM2TerrainKind terrain;
            // The cell must be a lab cell that splits into arena, model and terrain.
            if (!MM2LayoutLab.IsLabCell(cell) || !MM2ArenaSuiteProof.TrySplit(cell, out arena, out model, out terrain))
            {
                error = "Unknown Layout Test scene.";
                return false;
            }
            // A connected room is left before the offline lab match.
            if (online != null && online.Connected) LeaveOnline();
            var teamA = LabCrew(LabCrewA, LabCrewB);
            // Team B avoids Team A's carriers.
            var teamB = teamA == null ? null : LabCrew(LabCrewB, teamA);
            if (teamA == null || teamB == null)
            {
                error = "Layout Test needs four available carriers.";
                return false;
            }
            Mode = solo ? PlayMode.Solo : PlayMode.Local;
            SoloMode = solo;
            People = solo ? 1 : 2;
            // The lab is entered before the match starts, so the match loads with it applied. A
            // failed start exits the lab and reopens the page.
            MM2LayoutLab.Enter(option, cell);
            LayoutTestOpen = false;
            SettingsOpen = false;
            if (!StartCrewMatch(teamA, teamB, arena, terrain))
            {
                MM2LayoutLab.Exit();
                LayoutTestOpen = true;
                return false;
            }
            // A match that started without the lab taking effect is abandoned back to Main.
            if (!MM2LayoutLab.ActiveForMatch)
            {
                error = "Layout Test did not apply.";
                MM2LayoutLab.Exit();
                OpenMain();
                return false;
            }
            return true;
        }

        void DrawLayoutTestPage(float w, float h)
        {
            Backdrop(w, h, 0f);
            MM2MenuArt.Fill(bleed, new Color(MM2MenuArt.TealDeep.r * 0.5f, MM2MenuArt.TealDeep.g * 0.5f, MM2MenuArt.TealDeep.b * 0.5f, 0.84f));
            PageHeader("Layout Test", "Offline comparison · same crews, wind and terrain on every switch");
            const float labelX = 120f, labelW = 250f, rowH = 90f, gap = 18f;
            float rowX = labelX + labelW;
            float rowW = Mathf.Min(1180f, w - rowX - 80f);
            float y = 160f;
            var soft = new Color(MM2MenuArt.Cream.r, MM2MenuArt.Cream.g, MM2MenuArt.Cream.b, 0.82f);
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Mode", MM2MenuArt.Text(36, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            float modeW = Mathf.Min(360f, (rowW - 20f) * 0.5f);
            if (MM2MenuWidgets.Button(new Rect(rowX, y, modeW, rowH), "Single Player", 32, MM2MenuWidgets.Tone.Quiet, false, true, LayoutTestSolo))
                LayoutTestSolo = true;
            if (MM2MenuWidgets.Button(new Rect(rowX + modeW + 20f, y, modeW, rowH), "Pass and Play", 32, MM2MenuWidgets.Tone.Quiet, false, true, !LayoutTestSolo))
                LayoutTestSolo = false;
            y += rowH + gap;
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Scene", MM2MenuArt.Text(36, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            int cells = MM2LayoutLab.Cells.Length;
            const float cellGap = 16f;
            // Scene buttons share the row width, with 16-pixel gaps.
            float cellW = (rowW - (cells - 1) * cellGap) / cells;
            for (int i = 0; i < cells; i++)
            {
                string cell = MM2LayoutLab.Cells[i];
                // Long scene names are shortened to fit their buttons.
                string label = MM2LayoutLab.CellLabel(cell).Replace("Turquoise Quarry · ", "Turquoise · ").Replace("Silica Works · ", "Silica · ");
                if (MM2MenuWidgets.Button(new Rect(rowX + i * (cellW + cellGap), y, cellW, rowH), label, 26,
                    MM2MenuWidgets.Tone.Quiet, false, true, cell == labCellPick))
                    labCellPick = cell;
            }
            y += rowH + gap;
            float originalW = Mathf.Min(210f, rowW * 0.23f);
            float optionsX = rowX + originalW + 20f;
            float optionsW = rowW - originalW - 20f;
            MM2MenuArt.Label(new Rect(labelX, y, labelW, rowH), "Carriers", MM2MenuArt.Text(36, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
            // Original spans both option rows.
            if (MM2MenuWidgets.Button(new Rect(rowX, y, originalW, rowH * 2f + 12f), "Original", 30,
                MM2MenuWidgets.Tone.Quiet, false, true, labPick == MM2LabOption.Baseline61))
                labPick = MM2LabOption.Baseline61;
            const float rowLabelW = 180f;
            float optionW = (optionsW - rowLabelW - 24f) / 3f;
            for (int r = 0; r < 2; r++)
            {
                float ry = y + r * (rowH + 12f);
                MM2MenuArt.Label(new Rect(optionsX, ry, rowLabelW, rowH), r == 0 ? "10% closer" : "20% closer",
                    MM2MenuArt.Text(26, TextAnchor.MiddleLeft), MM2MenuArt.Cream);
                for (int c = 0; c < 3; c++)
                {
                    // Row r and column c read Options[1 + r * 3 + c], so the first row uses
                    // entries 1 to 3 and the second 4 to 6, labelled +10%, +20% and +30%.
                    var option = MM2LayoutLab.Options[1 + r * 3 + c];
                    if (MM2MenuWidgets.Button(new Rect(optionsX + rowLabelW + c * (optionW + 12f), ry, optionW, rowH),
                        "+" + (10 + c * 10) + "%", 30, MM2MenuWidgets.Tone.Quiet, false, true, option == labPick))
                        labPick = option;
                }
            }
            y += 2f * rowH + 12f;
            MM2MenuArt.Label(new Rect(rowX, y + 8f, rowW, 34f), MM2LayoutLab.Label(labPick) + ": " + MM2LayoutLab.Meaning(labPick),
                MM2MenuArt.Text(22, TextAnchor.UpperLeft, wrap: true), soft);
            // The start button sits 52 below the options, but never lower than 112 above the
            // bottom.
            float startY = Mathf.Min(h - 112f, y + 52f);
            float startW = Mathf.Min(420f, rowW);
            if (MM2MenuWidgets.Button(new Rect(rowX, startY, startW, 92f), "Start Layout Test", 36,
                MM2MenuWidgets.Tone.Cream, false, true, false))
                StartLayoutTest();
            float noteX = rowX + startW + 24f;
            float noteW = Mathf.Max(200f, rowW - startW - 24f);
            MM2MenuArt.Label(new Rect(noteX, startY - 4f, noteW, 56f),
                "Percentages compare with displayed Original; the same zoom is used for all seven.",
                MM2MenuArt.Text(22, TextAnchor.UpperLeft, wrap: true), soft);
            if (error.Length > 0) ErrorBanner(new Rect(noteX, startY + 60f, noteW, 52f));
        }

        public static string LabTwoLine(MM2LabOption o)
        {
            string label = MM2LayoutLab.Label(o);
            // The baseline option always reads Original. Any other label breaks at its last space,
            // and a label without a space, or starting with one, is returned as is.
            if (o == MM2LabOption.Baseline61) return "Original";
            int space = label.LastIndexOf(' ');
            if (space <= 0) return label;
            return label.Substring(0, space) + "\n" + label.Substring(space + 1);
        }
    }
}
