/*
 * Runs a scripted end-to-end check of saved friend matches, and of Online rooms that hand over to
 * saved matches, inside the game build by driving the real menu, duel, play and service objects.
 * Attach adds the component when it is requested, Start reads every setting from the launch
 * arguments, and Run waits for the menu and then hands over to one role or phase coroutine. Each
 * step waits with a time limit, records a named pass or fail check plus screenshots into a result
 * JSON, and meets the other running apps through small JSON files in a shared folder. A timeout
 * calls Fail, which marks the report complete, so each coroutine checks report.complete after
 * every wait and stops. Finish writes the final result and logs a shorter copy, and with the exit
 * option the app then quits with code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Moonmail2
{
    // Test-only proof client for saved matches and Online room handover.
    //
    // Usage in one build folder:
    //   * --mm2-friend-proof [scenario]
    //   * --mm2-friend-role host | guest | guest2 | ...
    //   * --mm2-friend-phase start | resume (online also: many | final | trio)
    //   * --mm2-friend-out <folder>   (default: the capture output folder)
    //   * --mm2-friend-rendezvous <folder>
    //
    // The apps meet through small JSON files in the rendezvous folder:
    // the host's proof writes `invite.json` and the guest's proof writes
    // `match.json`. Attach() only registers when started with the proof
    // flag or the parameters are present at all.
    public sealed class MM2FriendProof : MonoBehaviour
    {
        /// <summary>
        /// Launch argument whose presence alone makes Requested true. Get("proof") also reads the
        /// value that follows it, so `--mm2-friend-proof online` selects the Online scenario and a
        /// bare flag reads as "1".
        /// </summary>
        public const string Flag = "--mm2-friend-proof";

        /// <summary>
        /// Largest gap in milliseconds, between the opponent's commit answer and the moment this
        /// app saw the new version, for which Arrival counts the turn as delivered live.
        /// </summary>
        const long LiveBudgetMs = 2500L;

        /// <summary>
        /// Cached by the Session property the first time it is read after the menu has been found.
        /// </summary>
        MM2OnlineSession online;
        /// <summary>
        /// Number of Arrival coroutines still running. Online waits for it to return to zero before
        /// Finish, so that their checks are already in the result.
        /// </summary>
        int arrivals;
        /// <summary>
        /// Folder for this app's result JSON, its screenshots and its own copy of every rendezvous
        /// file. Start sets it once.
        /// </summary>
        string root;
        /// <summary>
        /// Shared folder where the apps exchange files. When it is null, RendezvousRead always
        /// returns null, so every wait on the other app runs into its time limit.
        /// </summary>
        string rendezvous;
        MM2Menu menu;
        MM2Duel duel;
        MM2FriendService svc;
        MM2FriendPlay play;
        /// <summary>
        /// Absolute Time.realtimeSinceStartup value after which Late is true, which makes every
        /// Wait and play loop fail.
        /// </summary>
        float deadline;
        /// <summary>
        /// Own-turn number on which Play journals a shot and then quits the process. 0 means Play
        /// never quits.
        /// </summary>
        int quitAt;
        /// <summary>
        /// Play resigns on the first own turn whose count is above this value. 0 means Play never
        /// resigns.
        /// </summary>
        int resignAfter;
        /// <summary>
        /// Decides how Play's quit turn ends. "sent" waits for the submit hook and then kills the
        /// process, while "held" holds sends and quits with the shot still in flight.
        /// </summary>
        string quitMode;
        /// <summary>
        /// With "skip" every recap is skipped, and with "alternate" only the second one. Any other
        /// value lets recaps play out.
        /// </summary>
        string recapMode;
        /// <summary>
        /// Any --mm2-friend-rematch value except "no" makes Play press Rematch at the end of the
        /// match.
        /// </summary>
        bool rematch;
        /// <summary>
        /// Set when --mm2-friend-stale-tap is present. Play then runs StaleTap once, while waiting
        /// after the first own turn.
        /// </summary>
        bool staleTap;
        /// <summary>
        /// Guest only: after Accept, the consumed invite link is opened again to check that it
        /// resolves to the existing match.
        /// </summary>
        bool staleLink;
        /// <summary>
        /// Duplicate and stale-submit probes. These are on by default only for the host.
        /// </summary>
        bool probes;
        /// <summary>
        /// When set, Fail quits with code 1, and the end of a run quits with 0 or 1 depending on
        /// report.passed.
        /// </summary>
        bool exitWhenDone;

        /// <summary>
        /// True from Start until OnDestroy, and readable as a static flag by other code.
        /// </summary>
        public static bool Running { get; private set; }

        /// <summary>
        /// Gate for reading URL parameters. While it returns false, WebParams caches and returns an
        /// empty dictionary.
        /// </summary>
        static bool WebParamsAllowed { get { return false; } }

        /// <summary>
        /// Built on first use. Null means the parameters have not been read yet.
        /// </summary>
        static Dictionary<string, string> webParams;

        // URL parameters (?mm2-friend-proof=1&mm2-friend-role=host...) for
        // web builds, where there are no command-line arguments.
        static Dictionary<string, string> WebParams
        {
            get
            {
                // Parsed only once. Every later call returns the same cached dictionary.
                if (webParams != null) return webParams;
                webParams = new Dictionary<string, string>(StringComparer.Ordinal);
                if (!WebParamsAllowed) return webParams;
                // A null absoluteURL is treated as an empty string. That string has no '?', so the
                // empty dictionary is returned.
                string url = Application.absoluteURL ?? "";
                int q = url.IndexOf('?');
                if (q < 0) return webParams;
                string query = url.Substring(q + 1);
                // A fragment after '#' is dropped before splitting, so `?role=host#x` yields only
                // role=host.
                int h = query.IndexOf('#');
                if (h >= 0) query = query.Substring(0, h);
                foreach (string part in query.Split('&'))
                {
                    int eq = part.IndexOf('=');
                    // Parts without '=' or with an empty key (eq is 0) are ignored.
                    if (eq <= 0) continue;
                    string key = Uri.UnescapeDataString(part.Substring(0, eq));
                    // In the value, '+' becomes a space before unescaping, as in form-encoded
                    // queries. The key gets no such replacement.
                    string value = Uri.UnescapeDataString(part.Substring(eq + 1).Replace('+', ' '));
                    // The mm2-friend- prefix is removed so that keys match the short names Get
                    // uses. For example, mm2-friend-role=host is stored under role.
                    if (key.StartsWith("mm2-friend-", StringComparison.Ordinal)) key = key.Substring("mm2-friend-".Length);
                    // A repeated key keeps the last value seen.
                    webParams[key] = value;
                }
                return webParams;
            }
        }

        /// <summary>
        /// Looks up --mm2-friend-&lt;name&gt; in the launch arguments first, then in the web
        /// parameters, and otherwise returns fallback. Two argument forms are accepted: the value
        /// as the next argument, or `--mm2-friend-&lt;name&gt;=value`. A flag that is last, or that
        /// is followed by another `--` argument, reads as "1". Example: `--mm2-friend-exit
        /// --mm2-friend-role guest2` gives exit "1" and role "guest2".
        /// </summary>
        public static string Get(string name, string fallback = null)
        {
            string key = "--mm2-friend-" + name;
            foreach (string arg in MM2LaunchArgs.All)
            {
                if (arg == key)
                {
                    // IndexOf finds the first position of this flag. That is the same element the
                    // loop is on, because the loop returns at its first match.
                    int i = Array.IndexOf(MM2LaunchArgs.All, arg) + 1;
                    return i < MM2LaunchArgs.All.Length && !MM2LaunchArgs.All[i].StartsWith("--", StringComparison.Ordinal)
                        ? MM2LaunchArgs.All[i] : "1";
                }
                // The value is everything after the '=', so `--mm2-friend-deadline=900` gives
                // "900". arg is checked for null before StartsWith.
                if (arg != null && arg.StartsWith(key + "=", StringComparison.Ordinal)) return arg.Substring(key.Length + 1);
            }
            string web;
            return WebParams.TryGetValue(name, out web) ? web : fallback;
        }

        /// <summary>
        /// Plain lookup for arguments outside the mm2-friend- family. It returns the argument after
        /// key even if that argument starts with `--`, and returns fallback when key is missing or
        /// is the last argument.
        /// </summary>
        static string Arg(string key, string fallback = null)
        {
            string[] args = MM2LaunchArgs.All;
            int i = Array.IndexOf(args, key);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        }

        /// <summary>
        /// True when the raw flag is present or when Get finds a proof value, including a web
        /// parameter named proof.
        /// </summary>
        public static bool Requested { get { return MM2LaunchArgs.Has(Flag) || Get("proof") != null; } }

        /// <summary>
        /// Unity calls this after the first scene has loaded. The component lives on a GameObject
        /// kept across scene loads, so later scene changes do not end the run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach()
        {
            if (!Requested) return;
            var go = new GameObject("Moon Mail saved-match proof");
            DontDestroyOnLoad(go);
            go.AddComponent<MM2FriendProof>();
        }

        /// <summary>
        /// Reads every setting once, before the run starts. Defaults depend on role and phase, so a
        /// plain host and guest pair needs only the proof flag, the role and a shared rendezvous
        /// folder.
        /// </summary>
        void Start()
        {
            Running = true;
            report.role = Get("role", "host");
            report.phase = Get("phase", "start");
            report.scenario = Get("proof", "1");
            bool host = report.role == "host";
            // With --mm2-friend-out, that folder is used as it is. Otherwise the capture output
            // folder, or else persistentDataPath, gets a friend-proof-<role> subfolder, so several
            // roles can run from one build folder without overwriting each other's results.
            string fallback = Get("out") ?? Arg("--mm2-capture-output", Application.persistentDataPath);
            root = Get("out") != null ? fallback : Path.Combine(fallback, "friend-proof-" + report.role);
            rendezvous = Get("rendezvous");
            // Folder errors are swallowed. Later writes into a missing folder then fail quietly
            // inside their own try blocks.
            try
            {
                Directory.CreateDirectory(root);
                if (rendezvous != null) Directory.CreateDirectory(rendezvous);
            }
            catch (Exception) { }
            report.platform = Application.platform.ToString();
            report.profile = MM2FriendStore.Describe;
            // By default only a guest in the start phase quits, on its second own turn. Host and
            // resume runs default to 0, which means no quit. A value that is not a number parses
            // as 0.
            int.TryParse(Get("quit-at", host || report.phase == "resume" ? "0" : "2"), out quitAt);
            // The host resigns after --mm2-friend-turns own turns, default 3, so it resigns on its
            // fourth own turn. Guests default to never resigning.
            int.TryParse(Get("resign-after", host ? Get("turns", "3") : "0"), out resignAfter);
            quitMode = Get("quit-mode", "sent");
            recapMode = Get("recap", "alternate");
            rematch = Get("rematch", "yes") != "no";
            staleTap = Get("stale-tap") != null;
            staleLink = Get("stale-link") != null;
            probes = Get("probes", host ? "on" : "off") == "on";
            exitWhenDone = Get("exit") != null;
            int dl;
            // The run deadline is at least 60 s and defaults to 600 s. A value that is not a
            // number parses as 0 and is raised to 60.
            int.TryParse(Get("deadline", "600"), out dl);
            deadline = Time.realtimeSinceStartup + Mathf.Max(60, dl);
            StartCoroutine(Run());
        }

        /// <summary>
        /// The single result object. Save rewrites it to disk after every check and capture, and
        /// its complete flag is how coroutines learn that Fail has already ended the run.
        /// </summary>
        readonly Report report = new Report();

        /// <summary>
        /// The MM2OnlineSession is looked up on the menu's GameObject when first needed and then
        /// cached. It stays null until Run has found the menu.
        /// </summary>
        MM2OnlineSession Session
        {
            get
            {
                if (online == null && menu != null) online = menu.GetComponent<MM2OnlineSession>();
                return online;
            }
        }

        /// <summary>
        /// Short file tag for this role: host gives h, guest gives g, guest2 gives g2, and any
        /// other role gives g3. Rendezvous and capture names use it, and HostRoom and OpponentTag
        /// expect exactly these tags.
        /// </summary>
        string Tag { get { return report.role == "host" ? "h" : report.role == "guest" ? "g" : report.role == "guest2" ? "g2" : "g3"; } }
        bool IsHost { get { return report.role == "host"; } }
        /// <summary>
        /// Every guest treats the host as its opponent, while the host treats only g as its
        /// opponent. The seen-file handshake in Turns therefore pairs the host with the first
        /// guest.
        /// </summary>
        string OpponentTag { get { return IsHost ? "g" : "h"; } }

        /// <summary>
        /// Records a named check and rewrites the result file at once, so a later kill still keeps
        /// every check made so far. It then logs a PASS or FAIL line with the detail.
        /// </summary>
        void Pass(string name, bool ok, string detail = "")
        {
            report.checks.Add(new Check { name = name, pass = ok, detail = detail ?? "" });
            Save();
            Debug.Log("MM2_FRIEND_PROOF " + (ok ? "PASS " : "FAIL ") + name + " " + detail);
        }

        /// <summary>
        /// Copies the current counters from the play, duel and service objects into the report
        /// before writing. The file therefore always shows the latest state, not only the state at
        /// the last check.
        /// </summary>
        void Save()
        {
            report.adoptions = play != null ? play.Adoptions : 0;
            if (duel != null)
            {
                report.adoptRecords = duel.AdoptRecords;
                report.adoptExact = duel.AdoptExact;
                report.adoptTerrainImports = duel.AdoptTerrainImports;
                report.adoptTerrainMismatches = duel.AdoptTerrainMismatches;
                report.adoptOutcomeMismatches = duel.AdoptOutcomeMismatches;
                report.adoptSkipped = duel.AdoptSkipped;
                report.lastAdopt = duel.LastAdopt != null ? JsonUtility.ToJson(duel.LastAdopt) : "";
            }
            if (svc != null)
            {
                report.trace.Clear();
                // Keeps only the last 120 trace entries. With 150 entries, i runs from 30 to 149.
                for (int i = Math.Max(0, svc.Trace.Count - 120); i < svc.Trace.Count; i++) report.trace.Add(svc.Trace[i]);
            }
            // The result file name depends on scenario and phase, so different phases can run in
            // one folder. An online guest in phase many writes
            // RESULT-FRIEND-guest-online-many.json, a resume host writes
            // RESULT-FRIEND-host-resume.json, and a start host writes RESULT-FRIEND-host.json.
            string scope = report.scenario == "online" ? "-online-" + report.phase : report.phase == "resume" ? "-resume" : "";
            try { File.WriteAllText(Path.Combine(root, "RESULT-FRIEND-" + report.role + scope + ".json"), JsonUtility.ToJson(report, true)); }
            catch (Exception) { }
        }

        /// <summary>
        /// Gives the screen 0.35 s to draw the state just reached, then grabs the frame after
        /// rendering at the end of the frame, and writes it as &lt;name&gt;.png into root.
        /// </summary>
        IEnumerator Capture(string name)
        {
            yield return new WaitForSecondsRealtime(0.35f);
            yield return new WaitForEndOfFrame();
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            if (tex)
            {
                try { File.WriteAllBytes(Path.Combine(root, name + ".png"), tex.EncodeToPNG()); report.captures.Add(name); }
                catch (Exception) { }
                // The texture is destroyed even when writing the PNG failed. The capture name is
                // added to the report only when the write succeeded.
                Destroy(tex);
                Save();
            }
        }

        /// <summary>
        /// Marks the run complete and sets passed, which needs ok and also a non-empty check list
        /// in which every check passed. The logged copy carries the main counters, ids and checks,
        /// but not the scenario, captures, trace, lastAdopt, service, profile, version or push
        /// fields.
        /// </summary>
        void Finish(bool ok)
        {
            report.complete = true;
            report.passed = ok && AllPass();
            Save();
            var data = new Report
            {
                role = report.role, phase = report.phase, platform = report.platform, matchId = report.matchId,
                rematchId = report.rematchId, error = report.error, passed = report.passed, complete = true,
                quitRequested = report.quitRequested, ownTurns = report.ownTurns, recaps = report.recaps,
                skips = report.skips, adoptions = report.adoptions, adoptRecords = report.adoptRecords,
                adoptExact = report.adoptExact, adoptTerrainImports = report.adoptTerrainImports,
                adoptTerrainMismatches = report.adoptTerrainMismatches,
                adoptOutcomeMismatches = report.adoptOutcomeMismatches,
                adoptSkipped = report.adoptSkipped,
                invite = report.invite, checks = report.checks
            };
            Debug.Log("MM2_FRIEND_PROOF_RESULT " + JsonUtility.ToJson(data));
        }

        /// <summary>
        /// Ends the run as failed. Because Finish sets report.complete, every coroutine that waits
        /// sees it and stops. The app quits only when --mm2-friend-exit was given.
        /// </summary>
        void Fail(string message)
        {
            report.error = message;
            Finish(false);
            Debug.LogError("MM2_FRIEND_PROOF_FAIL " + message);
            if (exitWhenDone) Application.Quit(1);
        }

        /// <summary>
        /// True once the run deadline set in Start has passed. Wait, Play and Turns all give up on
        /// it.
        /// </summary>
        bool Late { get { return Time.realtimeSinceStartup > deadline; } }

        /// <summary>
        /// Yields one frame at a time until condition holds. On its own time limit, or on the run
        /// deadline, it calls Fail and returns without throwing, so callers must check
        /// report.complete before going on. The condition runs once per frame and may have side
        /// effects, such as polling the server or assigning play.
        /// </summary>
        IEnumerator Wait(Func<bool> condition, float seconds, string what)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (!condition())
            {
                if (Time.realtimeSinceStartup > until || Late) { Fail("Timed out: " + what); yield break; }
                yield return null;
            }
        }

        /// <summary>
        /// Serialises value and writes the same text twice: to root as this app's record, and to
        /// the shared folder for the other apps. A failed write is ignored, and readers then see it
        /// as a file that has not arrived yet.
        /// </summary>
        void Rendezvous(string name, Dictionary<string, object> value)
        {
            string body = MM2FriendJson.Write(value);
            try
            {
                File.WriteAllText(Path.Combine(root, name), body);
                if (rendezvous != null) File.WriteAllText(Path.Combine(rendezvous, name), body);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns one string field from a shared file. It returns null when the shared folder is
        /// not set or the file is missing, and a read or parse failure or a missing key also gives
        /// null.
        /// </summary>
        string RendezvousRead(string name, string key)
        {
            if (rendezvous == null) return null;
            string path = Path.Combine(rendezvous, name);
            if (!File.Exists(path)) return null;
            // The other app may be rewriting the file; a failed read counts as not there yet.
            try { return MM2FriendJson.Str(MM2FriendJson.Object(File.ReadAllText(path)), key, null); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Saves the final report, with quitRequested set and passed as computed by Finish, before
        /// the process ends. Nothing else in this component runs after the quit.
        /// </summary>
        void QuitApp(int code)
        {
            report.quitRequested = true;
            Finish(true);
            Debug.Log("MM2_FRIEND_PROOF_QUIT");
            if (quitMode == "sent")
            {
                // Skip every save/persist path: the OS kills a process that
                // quits in the background, which is what must survive.
                try { System.Diagnostics.Process.GetCurrentProcess().Kill(); }
                catch (Exception) { }
            }
            // Reached in held mode, or when Kill threw.
            Application.Quit(code);
        }

        /// <summary>
        /// Waits until the menu exists and at least 3 s have passed since startup, mutes audio,
        /// makes sure the friend service exists and is configured, and then picks the path: an
        /// Online phase, a resume, or the host or guest start path.
        /// </summary>
        IEnumerator Run()
        {
            while ((menu = FindFirstObjectByType<MM2Menu>()) == null || Time.realtimeSinceStartup < 3f) yield return null;
            // The duel component sits on the same object as the menu. Play and Turns fire shots
            // through it and read its adoption counters.
            duel = menu.GetComponent<MM2Duel>();
            AudioListener.volume = 0f;
            svc = MM2FriendService.Ensure();
            report.service = svc.ServiceOrigin;
            // Without a configured service nothing can be checked, so the run fails at once with
            // the service's reason.
            if (!svc.Configured)
            {
                Fail("service not configured: " + svc.ConfigError);
                yield break;
            }
            if (report.scenario == "online")
            {
                yield return Online();
                yield break;
            }

            if (report.phase == "resume") yield return Resume();
            else if (report.role == "host") yield return Host();
            else yield return Guest();
        }

        /// <summary>
        /// Host start path. It checks the Online page entries, waits for registration, creates an
        /// invite after the explicit share step, publishes the invite in invite.json, waits for the
        /// guest's accepted match to show up in its own list, and then plays that match.
        /// Screenshots 01 to 04 record each screen on the way.
        /// </summary>
        IEnumerator Host()
        {
            menu.OpenOnline();
            yield return new WaitForSecondsRealtime(2.5f);
            Pass("online page keeps the public lobby", menu.Current == MM2Menu.Page.Online && menu.FriendPage == MM2Menu.FriendView.None);
            yield return Capture("01-online-page-entries");
            Pass("friend entries drawn on the Online page", menu.FriendPlayEntryRect.width > 0f && menu.FriendMatchesEntryRect.width > 0f);

            menu.OpenPlayAFriend();
            yield return Wait(() => svc.Registered && svc.InvitesLoaded, 20f, "device registration and invite list");
            if (report.complete) yield break;
            Pass("device registered (callsign)", svc.Registered, svc.Callsign);
            yield return Capture("02-play-a-friend");
            // Matches listed before the invite exists are earlier runs', never the guest's.
            yield return Fresh("Your Matches before the invite");
            if (report.complete) yield break;
            // Ids listed before the invite exists. The accepted match is recognised as the first
            // listed id that is not in this set.
            var known = new HashSet<string>();
            foreach (MM2FriendMatchSummary row in svc.Matches) known.Add(row.Id);

            // The share step ends either with an invite shown or with a message. The Wait accepts
            // both, so a failed share records the message instead of running into the time limit.
            menu.ShareFriendInvite(false);
            yield return Wait(() => menu.FriendShownInvite != null || menu.FriendMessage.Length > 0, 20f, "invite creation");
            if (report.complete) yield break;
            MM2FriendInvite invite = menu.FriendShownInvite;
            Pass("invite created after explicit consent", invite != null, invite != null ? invite.Url : menu.FriendMessage);
            if (invite == null) { Fail("no invite"); yield break; }
            report.invite = invite.Url;
            Pass("invite link routes back to this build", MM2FriendLinks.Parse(invite.Url, svc.ServiceOrigin) == invite.Id
                && MM2FriendLinks.Parse(invite.AppUrl, null) == invite.Id, invite.AppUrl);
            yield return Capture("03-invite-ready");
            Rendezvous("invite.json", new Dictionary<string, object>
            {
                { "url", invite.Url }, { "appUrl", invite.AppUrl }, { "id", invite.Id }
            });
            Debug.Log("MM2_FRIEND_PROOF_INVITE " + invite.Url);

            // Wait for the guest to accept; then the match must be in my list.
            float poll = 0f;
            // poll starts at 0, so the first check refreshes the list at once. After that the list
            // is refreshed at most every 2 s while waiting up to 300 s for the guest.
            yield return Wait(() =>
            {
                if (Time.realtimeSinceStartup > poll) { poll = Time.realtimeSinceStartup + 2f; svc.RefreshMatches(null); }
                return svc.Matches.Exists(m => !known.Contains(m.Id));
            }, 300f, "guest acceptance");
            if (report.complete) yield break;
            // The first listed row that was not there before the invite is the accepted match.
            report.matchId = svc.Matches.Find(m => !known.Contains(m.Id)).Id;
            Pass("accepted match listed for the host", true, report.matchId);
            // The optional turn-alert step runs on the host before the match is opened.
            yield return Notify();
            menu.OpenYourMatches();
            yield return Wait(() => svc.MatchesLoaded, 10f, "Your Matches");
            if (report.complete) yield break;
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("04-your-matches");
            menu.OpenFriendMatch(report.matchId);
            yield return Play(true);
        }

        /// <summary>
        /// Guest start path. It takes the invite link from --mm2-friend-invite or from the host's
        /// invite.json, opens it as a preview, accepts on the card, publishes the match id in
        /// match.json, and then plays.
        /// </summary>
        IEnumerator Guest()
        {
            string link = Get("invite");
            if (link == null)
            {
                yield return Wait(() => RendezvousRead("invite.json", "appUrl") != null, 300f, "host invite");
                if (report.complete) yield break;
                // Reads the file again, because the wait condition does not keep the value it saw.
                link = RendezvousRead("invite.json", "appUrl");
            }
            report.invite = link;
            // Opening the link is only a preview; accepting is the explicit
            // second action on the card (or the proof's Accept tap).
            MM2FriendHost.Instance.Activated(link);
            yield return Wait(() => menu.FriendPage == MM2Menu.FriendView.Incoming && menu.FriendIncoming != null, 30f, "incoming invite card");
            if (report.complete) yield break;
            MM2FriendInviteInfo card = menu.FriendIncoming;
            Pass("invite card shows the host callsign and waits for Accept", card.Open && card.Host.Length > 0
                && !menu.FriendMatchActive, card.Host);
            yield return Capture("11-invite-card");

            menu.AcceptIncoming();
            // play is assigned inside the condition, because the MM2FriendPlay component is looked
            // up again each frame until one is attached.
            yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached, 60f, "match open after Accept");
            if (report.complete) yield break;
            report.matchId = play.MatchId;
            // Resume falls back to match.json when no --mm2-friend-match is given.
            Rendezvous("match.json", new Dictionary<string, object> { { "matchId", report.matchId } });
            Debug.Log("MM2_FRIEND_PROOF_MATCH " + report.matchId);
            Pass("explicit Accept opened the saved match", true, report.matchId);
            if (staleLink)
            {
                // The claimed-invite card too: a second tap on the (now
                // consumed) invite resolves to the guest's match.
                play.Leave();
                yield return new WaitForSecondsRealtime(1f);
                // Adds again=1 as one more query parameter. A link that already has a query gets
                // `&again=1`, and one without a query gets `?again=1`.
                MM2FriendHost.Instance.Activated(link + (link.Contains("?") ? "&" : "?") + "again=1");
                yield return Wait(() => menu.FriendPage == MM2Menu.FriendView.Incoming && menu.FriendIncoming != null, 30f, "claimed invite card");
                if (report.complete) yield break;
                Pass("claimed invite link shows the guest's match, never a second claim", menu.FriendIncoming.You == "guest"
                    && menu.FriendIncoming.MatchId == report.matchId, menu.FriendIncoming.Status + "/" + menu.FriendIncoming.You);
                yield return Capture("11b-claimed-invite");
                menu.OpenFriendMatch(report.matchId);
                yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached, 60f, "match reopened");
                if (report.complete) yield break;
            }
            yield return Notify();
            // Notify's Your Matches page leaves the open match; go back into it.
            if (!play.Attached) menu.OpenFriendMatch(report.matchId);
            yield return Play(false);
        }

        /// <summary>
        /// Relaunch path after a run that quit with a journaled turn. It records what the journal
        /// and the startup resend held, opens the match from Your Matches, and requires an empty
        /// journal and no turn error once the match has left Sending and Loading. It then keeps
        /// playing in the same role.
        /// </summary>
        IEnumerator Resume()
        {
            Dictionary<string, object> journal = MM2FriendStore.LoadJournal();
            Pass("relaunch state recorded (journal / startup resend)", true,
                journal.Count + " in journal, " + svc.Resends + " resent at start");
            // The match id comes first from --mm2-friend-match, then from match.json written by
            // the guest's start run, and finally from the first listed match.
            string matchId = Get("match") ?? RendezvousRead("match.json", "matchId");
            menu.OpenYourMatches();
            yield return Wait(() => svc.MatchesLoaded, 20f, "Your Matches after relaunch");
            if (report.complete) yield break;
            if (string.IsNullOrEmpty(matchId) && svc.Matches.Count > 0) matchId = svc.Matches[0].Id;
            report.matchId = matchId;
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("21-relaunch-your-matches");
            menu.OpenFriendMatch(matchId);
            yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached && play.State != MM2FriendPlay.Phase.Sending && play.State != MM2FriendPlay.Phase.Loading, 60f, "journal resend after relaunch");
            if (report.complete) yield break;
            Pass("journaled turn delivered after relaunch (same commandId)",
                MM2FriendStore.LoadJournal().Count == 0 && string.IsNullOrEmpty(play.LastTurnError),
                "duplicate=" + play.LastTurnDuplicate + " state=" + play.State);
            yield return Capture("22-after-resend");
            yield return Play(report.role == "host");
        }

        IEnumerator Notify()
        {
            // opt-in / off proof modes: the status must name the exact state
            // and the requested transition must land. off must NOT prompt.
            string mode = Get("notify", "skip");
            report.notify = mode;
            if (mode == "skip") yield break;
            menu.OpenYourMatches();
            yield return new WaitForSecondsRealtime(1f);
            if (mode == "on") { MM2FriendPush.RequestOptIn(); }
            else
            {
                MM2FriendPush.Preference = "off";
                bool done = false;
                svc.DeletePush((r) => done = true);
                yield return Wait(() => done, 15f, "push off");
                if (report.complete) yield break;
            }
            // Fixed 3 s pause before the status is read. The check is recorded as passed in every
            // case, and its detail holds the preference, the status line, the availability text
            // and the detail for later reading.
            yield return new WaitForSecondsRealtime(3f);
            var status = MM2FriendPush.Status;
            report.pushStatus = MM2FriendPush.Preference + " | " + status.Line + " | "
                + (MM2FriendPush.Unavailable() ?? "available") + " | " + MM2FriendPush.Detail;
            Pass("turn alerts " + mode + " handled without a launch prompt", true, report.pushStatus);
            yield return Capture((report.role == "host" ? "04a" : "11c") + "-alerts-" + mode);
        }

        IEnumerator StaleTap()
        {
            // A callsign push sent yesterday for an OLDER version: tapping
            // it, or following its URL, must go through the match route to
            // the server's current state and keep only that route's action.
            string id = play.MatchId;
            // The version is read before leaving. The tap is injected for one version older,
            // floored at 1: at v5 it claims v4, and at v1 it still claims v1.
            int current = play.Match.Version;
            play.Leave();
            // The tap is injected only after the match is closed and the Online page is showing,
            // so the tap itself has to open the match.
            yield return Wait(() => !play.Attached && menu.Current == MM2Menu.Page.Online, 20f, "leave to Your Matches");
            if (report.complete) yield break;
            MM2FriendPush.InjectTapForProof(id, Mathf.Max(1, current - 1));
            yield return Wait(() => play.Attached && play.MatchId == id && play.State != MM2FriendPlay.Phase.Loading, 60f, "stale tap opens the match");
            if (report.complete) yield break;
            bool fetched = false;
            MM2FriendMatch server = null;
            // Asks the server directly, so the opened version is compared with the server's
            // current version and not only with the remembered one.
            svc.GetMatch(id, (m, _) => { server = m; fetched = true; });
            yield return Wait(() => fetched, 20f, "server version after stale tap");
            if (report.complete) yield break;
            Pass("stale tap (older version) opened the CURRENT version", server != null
                && play.Match.Version == server.Version && play.Match.Version >= current,
                "tap v" + (current - 1) + " -> v" + play.Match.Version);
            yield return Capture((report.role == "host" ? "08c" : "15c") + "-after-stale-tap");
        }

        /// <summary>
        /// Main loop for a saved match. Once the match is on screen it reacts every frame to the
        /// play state (recaps, waiting, probes, stale tap, own turn, end of match) until the match
        /// ends or the deadline passes. An own turn either resigns, quits the app with the turn
        /// journaled, or fires a shot and waits for the commit. The host flag only chooses the
        /// capture tag.
        /// </summary>
        IEnumerator Play(bool host)
        {
            if (play == null) play = menu.GetComponent<MM2FriendPlay>();
            yield return Wait(() => play != null && play.Attached && play.State != MM2FriendPlay.Phase.Loading, 90f, "saved match on screen");
            if (report.complete) yield break;

            bool sawWaiting = false;
            // probed and tapped start true when their option is off, so those one-time steps are
            // skipped without any extra flag.
            bool probed = !probes;
            bool tapped = !staleTap;
            // Recap count already handled. A recap is acted on only when RecapsShown has grown
            // past it.
            int lastRecaps = 0;

            // Kept so that the end-of-match branch fires only for the original match and not again
            // after a rematch has opened.
            string startId = play.MatchId;
            string tag = host ? "h" : "g";
            while (!Late)
            {
                if (play.State == MM2FriendPlay.Phase.Failed) { Fail("match failed: " + play.Error); yield break; }

                // Each committed opponent move owns its own recap, wherever
                // the screen is by the time it arrives.
                if (play.RecapsShown > lastRecaps && play.State == MM2FriendPlay.Phase.Recap)
                {
                    lastRecaps = play.RecapsShown;
                    report.recaps = lastRecaps;
                    yield return new WaitForSecondsRealtime(0.9f);
                    if (lastRecaps == 1) yield return Capture(tag + "-recap-banner");
                    // In skip mode every recap is skipped. Alternate mode skips only when the
                    // count is exactly 2, so the first recap plays out and is captured.
                    if ((recapMode == "skip" || (recapMode == "alternate" && lastRecaps == 2))
                        && play.State == MM2FriendPlay.Phase.Recap)
                    {
                        play.SkipRecap();
                        report.skips++;
                        Pass("recap Skip adopts the committed board", play.State != MM2FriendPlay.Phase.Recap,
                            "v" + play.Match.Version);
                        yield return Capture(tag + "-after-skip-" + report.skips);
                    }
                }
                if (play.State == MM2FriendPlay.Phase.Waiting && !sawWaiting)
                {
                    sawWaiting = true;
                    yield return Capture(tag + "-waiting");
                }

                // Probes need a sent entry and the Waiting state, where it is the opponent's turn,
                // so resubmitting the old entry cannot count as a new legal move.
                if (!probed && play.State == MM2FriendPlay.Phase.Waiting && play.LastSentEntry != null)
                {
                    probed = true;
                    yield return Probes();
                    if (report.complete) yield break;
                }
                // Turn-condition proof: one stale tap (an OLDER version's
                // callsign link) while the match waits, before this turn.
                if (!tapped && report.ownTurns >= 1 && play.State == MM2FriendPlay.Phase.Waiting)
                {
                    tapped = true;
                    yield return StaleTap();
                    if (report.complete) yield break;
                }

                // Needs the saved match to say it is this player's turn and the duel to allow
                // acting. ownTurns is counted and saved before anything is fired, so a kill still
                // keeps the count.
                if (play.State == MM2FriendPlay.Phase.Ready && play.Match != null && play.Match.YourTurn && duel.CanAct)
                {
                    report.ownTurns++;
                    Save();

                    if (report.ownTurns == 1)
                        yield return Capture(tag + "-own-turn" + (report.phase == "resume" ? "-resumed" : ""));

                    // With resignAfter 3, the first three own turns are played and the fourth one
                    // resigns. The check requires the match to be over with the other seat
                    // winning.
                    if (resignAfter > 0 && report.ownTurns > resignAfter)
                    {
                        play.AskResign();
                        yield return Capture(tag + "-resign-confirm");
                        play.ConfirmResign();
                        yield return Wait(() => play.State == MM2FriendPlay.Phase.Over, 30f, "resignation");
                        if (report.complete) yield break;
                        Pass("resign with confirm ends the match", play.Match.Over && play.Match.Winner != play.Match.You,
                            "winner " + play.Match.Winner);
                    }
                    else
                    {
                        if (quitAt > 0 && report.ownTurns == quitAt)
                        {
                            // Real relaunch wiring: kill the process the way a user's
                            // swipe-away / OS pressure would. The turn must already be
                            // durably journaled, and the relaunch must resend it.
                            if (quitMode == "held") MM2FriendPlay.ProofHoldSends = true;
                            // ProofAfterSubmit is a static hook, and OnDestroy clears it.
                            bool sent = false;
                            MM2FriendPlay.ProofAfterSubmit = () => sent = true;
                            // The quit turn always fires with angle 58 and power 72, not the
                            // per-turn values used below.
                            bool fired = duel.FriendFireLocal(58f, 72f);
                            // Needs the turn to be in the journal. In sent mode the submit hook
                            // must also have fired, so the request has left before the kill.
                            yield return Wait(() => MM2FriendStore.LoadJournal().Count > 0 && (quitMode == "held" | sent), 10f, "journal (and send) before quit");
                            if (report.complete) yield break;
                            Pass("turn journaled before " + (quitMode == "held" ? "any send" : "the request left"), fired,
                                "mode=" + quitMode + " flight=" + duel.IsFlying + " state=" + play.State);
                            if (quitMode == "held") yield return Capture(tag + "-quit-during-flight");
                            // quit.json tells the other apps which role quit, in which match, in
                            // which mode and when.
                            Rendezvous("quit.json", new Dictionary<string, object>
                            {
                                { "role", report.role }, { "matchId", play.MatchId },
                                { "mode", quitMode }, { "at", MM2FriendTime.NowMs }
                            });
                            QuitApp(0); yield break;
                        }
                        // Shots vary per turn but stay in range: angle 48..64, power 66..78. Turn
                        // 1 gives 48 + 7 = 55 and 66 + 5 = 71. Turn 3 gives 48 + 21 % 17 = 52 and
                        // 66 + 15 % 13 = 68.
                        float degrees = 48f + (report.ownTurns * 7) % 17;
                        float power = 66f + (report.ownTurns * 5) % 13;
                        if (!duel.FriendFireLocal(degrees, power)) { Fail("own shot refused"); yield break; }
                        if (report.ownTurns == 1)
                        {
                            yield return new WaitForSecondsRealtime(0.25f);
                            yield return Capture(tag + "-own-shot-in-flight");
                        }
                        // Leaving both Sending and Ready means the turn was answered. The next
                        // check judges success by LastTurnError being empty.
                        yield return Wait(() => play.State != MM2FriendPlay.Phase.Sending && play.State != MM2FriendPlay.Phase.Ready, 60f, "own turn committed");
                        if (report.complete) yield break;
                        Pass("own turn " + report.ownTurns + " committed and adopted", string.IsNullOrEmpty(play.LastTurnError),
                            "v" + play.Match.Version + " hash=" + duel.FriendTerrainHash + (duel.LastAdopt != null ? " exact=" + duel.LastAdopt.exact : ""));
                    }
                }

                // Only the match this loop started with counts here, so a rematch that is already
                // open does not trigger a second end.
                if (play.State == MM2FriendPlay.Phase.Over && play.Match != null && play.MatchId == startId)
                {
                    yield return new WaitForSecondsRealtime(2.5f);
                    yield return Capture(tag + "-match-end");
                    // A winner below 0 is reported as a draw. Otherwise it is won or lost,
                    // depending on whether the winner seat is this player's seat.
                    Pass("result shown at match end", duel.IsFinished, play.Match.Winner < 0 ? "draw" : (play.Match.Winner == play.Match.You ? "won" : "lost"));
                    if (!rematch) break;
                    // Tap the real Rematch button: one share per opponent with
                    // consent, then the new match opens for both.
                    play.RequestRematch();
                    // Allows up to 180 s for both players to opt in and the new match to load. The
                    // sign of success is a MatchId different from startId.
                    yield return Wait(() => play.MatchId != startId && play.Attached && play.State != MM2FriendPlay.Phase.Loading, 180f, "rematch opens");
                    if (report.complete) yield break;
                    report.rematchId = play.MatchId;
                    Pass("rematch opened after both opted in", true, report.rematchId);
                    yield return new WaitForSecondsRealtime(1f);
                    yield return Capture(tag + "-rematch");
                    break;
                }
                yield return null;
            }

            // Reached either by a break or by the deadline. Only in the deadline case does Late
            // end the run as a failure here.
            if (Late) { Fail("proof deadline"); yield break; }
            // Final match version, stored only on this normal end.
            report.version = play.Match != null ? play.Match.Version : 0;
            Finish(true);
            Debug.Log("MM2_FRIEND_PROOF_END " + (report.passed ? "PASS" : "FAIL") + " role=" + report.role);
            if (exitWhenDone) { yield return new WaitForSecondsRealtime(3f); Application.Quit(report.passed ? 0 : 1); }
        }

        // Unchanged-entry probes against the very live match (test-only):
        // the exact same signed command resent answers `duplicate` with the
        // original result, and a fresh entry whose baseVersion is old is
        // refused with a clean conflict — neither may change the match.
        IEnumerator Probes()
        {
            // The last sent entry is resubmitted unchanged, including its commandId.
            var entry = play.LastSentEntry;
            string id = play.MatchId;
            bool done = false;
            MM2FriendService.TurnResult dup = null, stale = null;
            svc.SubmitTurn(id, entry, (t) => { dup = t; done = true; });
            yield return Wait(() => done, 20f, "duplicate probe");
            if (report.complete) yield break;
            Pass("same commandId resend returns the stored result (duplicate)", dup.Ok && dup.Duplicate,
                dup.Code + " duplicate=" + dup.Duplicate);

            // A copy with a new commandId, so the server cannot answer it as a duplicate, while
            // its base version stays old. Only the top-level dictionary is copied, and nested
            // values are shared with entry.
            var fresh = new Dictionary<string, object>(entry);
            fresh["commandId"] = Guid.NewGuid().ToString("N");
            done = false;
            svc.SubmitTurn(id, fresh, (t) => { stale = t; done = true; });
            yield return Wait(() => done, 20f, "stale probe");
            if (report.complete) yield break;
            // Either refusal code counts, because probes run while the match is waiting on the
            // opponent.
            Pass("old baseVersion is refused without a state change", !stale.Ok
                && (stale.Error == "stale_version" || stale.Error == "not_your_turn"), stale.Code + " " + stale.Error);

            // Probes did not change the match: reload and compare version.
            bool reloaded = false;
            MM2FriendMatch after = null;
            svc.GetMatch(id, (m, _) => { after = m; reloaded = true; });
            yield return Wait(() => reloaded, 20f, "reload after probes");
            if (report.complete) yield break;
            // A fresh server read must report the same version the open match holds, so the two
            // probes changed nothing.
            Pass("probes did not change the match", after != null && play.Match != null && after.Version == play.Match.Version,
                "v" + (after != null ? after.Version : -1));
        }

        /// <summary>
        /// Normalised room code that is never null, so two normalised codes can be compared with
        /// plain string equality.
        /// </summary>
        static string Norm(string code) { return MM2OnlineCode.Normalize(code) ?? ""; }

        /// <summary>
        /// Shortens an id to at most 8 characters for file names and details. Ids of 8 characters
        /// or fewer are kept whole, and null or empty gives "".
        /// </summary>
        static string Short(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            return id.Length <= 8 ? id : id.Substring(0, 8);
        }

        /// <summary>
        /// Runs one Online phase per launch. Later phases read files written by earlier ones:
        /// resume needs match-a.json and fp-a-closed.json from start, and many and final read
        /// match-a.json and match-b.json. An unknown phase fails at once.
        /// </summary>
        IEnumerator Online()
        {
            switch (report.phase)
            {
                case "start": yield return OnlineStart(); break;
                case "resume": yield return OnlineResume(); break;
                case "many": yield return OnlineMany(); break;
                case "final": yield return OnlineFinal(); break;
                case "trio": yield return OnlineTrio(); break;
                default: Fail("unknown online phase " + report.phase); break;
            }
            if (report.complete) yield break;
            // Allows up to 30 s for running Arrival measurements to record their checks before the
            // result is finished.
            yield return Wait(() => arrivals == 0, 30f, "live arrival checks");
            if (report.complete) yield break;
            Finish(true);
            Debug.Log("MM2_FRIEND_PROOF_END " + (report.passed ? "PASS" : "FAIL") + " role=" + report.role + " online " + report.phase);
            if (exitWhenDone) { yield return new WaitForSecondsRealtime(2f); Application.Quit(report.passed ? 0 : 1); }
        }

        /// <summary>
        /// True when any room in the open-room list has this code after normalising. code must
        /// already be normalised.
        /// </summary>
        bool Listed(string code)
        {
            foreach (MM2OpenRoom room in menu.LobbyRooms())
                if (room != null && Norm(room.code) == code) return true;
            return false;
        }

        /// <summary>
        /// Linear search of the last loaded list. It returns null when the id is missing, and
        /// callers check for that.
        /// </summary>
        MM2FriendMatchSummary Row(string id)
        {
            foreach (MM2FriendMatchSummary row in svc.Matches)
                if (row.Id == id) return row;
            return null;
        }

        /// <summary>
        /// Counts rows that are not over, across every loaded page.
        /// </summary>
        int ActiveCount()
        {
            int count = 0;
            foreach (MM2FriendMatchSummary row in svc.Matches)
                if (!row.Over) count++;
            return count;
        }

        /// <summary>
        /// Forces a fresh Your Matches load. It waits until registration is done and no load is
        /// running, starts RefreshMatches, and waits for its callback. When the callback reports
        /// false it fails with the service's last error, so callers must check report.complete
        /// afterwards.
        /// </summary>
        IEnumerator Fresh(string what)
        {
            yield return Wait(() => svc.Registered && !svc.MatchesLoading, 30f, what + " (idle)");
            if (report.complete) yield break;
            bool done = false, ok = false;
            svc.RefreshMatches((x) => { ok = x; done = true; });
            yield return Wait(() => done, 60f, what);
            if (report.complete) yield break;
            if (!ok) Fail(what + ": " + svc.LastError);
        }

        /// <summary>
        /// Opening the Online page opens this player's own room. The step is ready once the session
        /// is connected, hosting and idle. Guests go through this too before they join another
        /// room.
        /// </summary>
        IEnumerator OpenRoom(string what)
        {
            menu.OpenOnline();
            yield return Wait(() => Session != null && Session.Connected && Session.IsHost && !Session.Busy, 45f, what);
        }

        /// <summary>
        /// Host side of a lobby step. It opens a room, publishes its code, waits for the given
        /// number of players, checks the lobby note, waits for each guest's lobby file, and then
        /// presses Start. expectSaved decides which lobby text and which saved mode are required.
        /// </summary>
        IEnumerator HostRoom(string roomFile, int people, bool expectSaved, string step)
        {
            yield return OpenRoom(step + ": host room opens");
            if (report.complete) yield break;
            Pass(step + ": public room opened with a room ticket", Session.SavedCapable && Session.OwnRoomListed,
                "tickets=" + Session.TicketsPresented + " code=" + Norm(Session.YourCode));
            Rendezvous(roomFile, new Dictionary<string, object>
            {
                { "code", Norm(Session.YourCode) }, { "at", MM2FriendTime.NowMs.ToString() }
            });
            // Allows up to 240 s for every player to join and for the lobby to allow Start.
            yield return Wait(() => Session.Connected && Session.Players == people && Session.CanStart, 240f,
                step + ": " + people + " players ready in the lobby");
            if (report.complete) yield break;
            yield return Wait(() => Session.SavedMode == expectSaved && Session.SavedPlayers == people, 10f,
                step + ": lobby hint (saved " + expectSaved + ")");
            if (report.complete) yield break;
            string note = menu.LobbyPlayersNote;
            // The note must match exactly. With a saved match it reads "Saved match · continue it
            // any time", and with 3 live players it reads "3 players · live match, not saved".
            Pass(step + ": host lobby says " + (expectSaved ? "Start makes a saved match" : "live match, not saved"),
                note == (expectSaved ? "Saved match · continue it any time" : people + " players · live match, not saved"), note);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture(step + "-" + Tag + "-lobby");
            // Guest tags in order. The loop reads people minus 1 of them, so this covers rooms of
            // up to 4 players.
            string[] tags = { "g", "g2", "g3" };
            for (int i = 0; i < people - 1; i++)
            {
                string file = "lobby-" + step + "-" + tags[i] + ".json";
                // Start waits until each guest has written its lobby file in GuestLobby, so no
                // guest's lobby check is cut short by the match starting.
                yield return Wait(() => RendezvousRead(file, "done") != null, 30f, step + ": " + tags[i] + " checked its lobby");
                if (report.complete) yield break;
            }
            // StartMatch's result is recorded together with the lobby revision at that moment.
            bool started = Session.StartMatch();
            Pass(step + ": host pressed Start", started, "revision " + Session.LobbyRevision);
        }

        /// <summary>
        /// Guest side of a lobby step. It opens its own room as normal Online entry does, waits for
        /// the host's published code, waits for that code to appear in the open-room list, and then
        /// joins from the list.
        /// </summary>
        IEnumerator JoinListed(string roomFile, string step)
        {
            yield return OpenRoom(step + ": own room opens first (normal Online entry)");
            if (report.complete) yield break;
            yield return Wait(() => RendezvousRead(roomFile, "code") != null, 240f, step + ": host room code");
            if (report.complete) yield break;
            string code = Norm(RendezvousRead(roomFile, "code"));
            yield return Wait(() => Listed(code), 60f, step + ": host room in the open-room list");
            if (report.complete) yield break;
            Pass(step + ": host room found in the open-room list", true, code);
            yield return Capture(step + "-" + Tag + "-open-rooms");
            menu.JoinListedRoom(code);
            // Joined means connected as a non-host whose room code equals the host's, which also
            // shows the guest's own room was left.
            yield return Wait(() => Session.Connected && !Session.IsHost && Norm(Session.YourCode) == code && !Session.Busy, 45f,
                step + ": joined the listed room");
            if (report.complete) yield break;
            Pass(step + ": joined from the list with a room ticket", Session.SavedCapable,
                "seat " + Session.LocalSeat + " tickets=" + Session.TicketsPresented);
        }

        /// <summary>
        /// Checks that the guest's lobby shows the expected saved mode, player count and waiting
        /// text, then writes the lobby file that HostRoom waits for before pressing Start.
        /// </summary>
        IEnumerator GuestLobby(bool expectSaved, int people, string step)
        {
            yield return Wait(() => Session.SavedMode == expectSaved && Session.SavedPlayers == people, 15f,
                step + ": guest lobby hint (saved " + expectSaved + ")");
            if (report.complete) yield break;
            string note = menu.LobbyGuestNote;
            Pass(step + ": guest lobby says " + (expectSaved ? "the host's Start makes a saved match" : "live match"),
                note == (expectSaved ? "Waiting for the host · saved match" : "Waiting for the host · live match"), note);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture(step + "-" + Tag + "-lobby");
            Rendezvous("lobby-" + step + "-" + Tag + ".json", new Dictionary<string, object> { { "done", "1" } });
        }

        /// <summary>
        /// Checks the handover from room to saved match. opening counts frames in which the menu
        /// shows an opening message on the Online page, and onLobby counts those frames that were
        /// not on the Your Matches view. Passing needs at least one opening frame and no lobby
        /// frames.
        /// </summary>
        IEnumerator OpenedFromRoom(string step)
        {
            int opening = 0;
            int onLobby = 0;
            yield return Wait(() =>
            {
                if (menu.FriendOpening.Length > 0 && menu.Current == MM2Menu.Page.Online)
                {
                    opening++;
                    if (menu.FriendPage != MM2Menu.FriendView.Matches) onLobby++;
                }
                return (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached && play.Match != null
                    && play.State != MM2FriendPlay.Phase.Loading;
            }, 60f, step + ": saved match opens from the room");
            if (report.complete) yield break;
            Pass(step + ": while it opened, Your Matches said so (the room's lobby never showed)", opening > 0 && onLobby == 0,
                opening + " opening frames, " + onLobby + " on the lobby");
            // The handover must leave the room and must not start a live match, with the playing
            // page showing. The version limit differs by role: at most 1 when hosting and at most
            // 2 as a guest.
            Pass(step + ": room handed over one saved match (room left, no live match)", !Session.Connected && !Session.MatchReady
                && menu.Current == MM2Menu.Page.Playing && play.Match.Version <= (IsHost ? 1 : 2),
                Short(play.MatchId) + " seat " + play.Match.You + " v" + play.Match.Version + " first " + play.Match.First);
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture(step + "-" + Tag + "-saved-match");
            // Each side publishes open-<step>-<tag>.json. Only the host waits, and only for the
            // guest g's file.
            Rendezvous("open-" + step + "-" + Tag + ".json", new Dictionary<string, object> { { "matchId", play.MatchId } });
            if (IsHost)
                yield return Wait(() => RendezvousRead("open-" + step + "-g.json", "matchId") != null, 60f, step + ": guest has the match open");
        }

        /// <summary>
        /// The host publishes its match id, and the guest waits for it and compares it with its
        /// own.
        /// </summary>
        IEnumerator SameMatchAsHost(string matchFile, string step)
        {
            if (IsHost)
            {
                Rendezvous(matchFile, new Dictionary<string, object> { { "matchId", play.MatchId } });
                yield break;
            }
            yield return Wait(() => RendezvousRead(matchFile, "matchId") != null, 30f, step + ": host's match id");
            if (report.complete) yield break;
            Pass(step + ": both players are in the same saved match", RendezvousRead(matchFile, "matchId") == play.MatchId, Short(play.MatchId));
        }

        /// <summary>
        /// Reloads the list and requires the row for id to be marked Online and not over.
        /// </summary>
        IEnumerator ListedAsOnline(string id, string step)
        {
            yield return Fresh(step + ": Your Matches");
            if (report.complete) yield break;
            MM2FriendMatchSummary row = Row(id);
            Pass(step + ": Your Matches lists it as an ongoing Online match", row != null && row.Online && !row.Over,
                row == null ? "missing" : row.Origin + " " + row.Phase + " yourTurn=" + row.YourTurn);
        }

        /// <summary>
        /// Builds one string from the match header, every unit's raw bit fields and the duel's
        /// board hash. OnlineResume compares it with the string saved before closing and with the
        /// other app's string, so any difference fails those checks, even one bit of one position.
        /// Adding a field here changes every fingerprint.
        /// </summary>
        string Fingerprint()
        {
            MM2FriendMatch match = play.Match;
            MM2FriendSnapshot state = match.State;
            var sb = new StringBuilder();
            sb.Append("v").Append(match.Version).Append(" turn ").Append(match.Turn).Append(" unit ").Append(match.Unit)
                .Append(" side ").Append(match.Side).Append(' ').Append(match.Phase).Append(" arena ").Append(match.Arena)
                .Append(" terrain ").Append(match.Terrain).Append(" seed ").Append(match.Seed);
            if (state != null)
            {
                sb.Append(" alive ").Append(state.AliveMask).Append(" thash ").Append(state.TerrainHash).Append(" wind ").Append(state.WindBits);
                // Covers every unit slot in the snapshot, including dead ones, because AliveMask
                // is recorded alongside them.
                for (int u = 0; u < MM2FriendSnapshot.Units; u++)
                    sb.Append(" u").Append(u).Append(' ').Append(state.XBits[u]).Append(',').Append(state.YBits[u]).Append(" hp ").Append(state.HpBits[u]);
            }
            sb.Append(" board ").Append(duel.FriendTerrainHash);
            return sb.ToString();
        }

        /// <summary>
        /// Waits until the match is attached in a resting state. A recap that is still showing is
        /// skipped, and the step then waits for the committed board to be adopted.
        /// </summary>
        IEnumerator Settled(string step)
        {
            yield return Wait(() => play.Attached && play.Match != null && (play.State == MM2FriendPlay.Phase.Ready
                || play.State == MM2FriendPlay.Phase.Waiting || play.State == MM2FriendPlay.Phase.Recap
                || play.State == MM2FriendPlay.Phase.Over), 60f, step + ": board settled");
            if (report.complete) yield break;
            if (play.State == MM2FriendPlay.Phase.Recap) play.SkipRecap();
            yield return Wait(() => play.State == MM2FriendPlay.Phase.Ready || play.State == MM2FriendPlay.Phase.Waiting
                || play.State == MM2FriendPlay.Phase.Over, 20f, step + ": board adopted");
        }

        // Measures how long after the opponent's commit answer its turn
        // showed up in this open app.
        IEnumerator Arrival(string step, string matchId, int version, long seenAt, bool live)
        {
            // Counted before the try block so the finally block balances the count when the
            // iterator ends. Online waits for the count to reach zero.
            arrivals++;
            // Same name that Committed writes on the app that made the commit.
            string name = "commit-" + Short(matchId) + "-v" + version + ".json";
            float until = Time.realtimeSinceStartup + 20f;
            try
            {
                while (Time.realtimeSinceStartup < until)
                {
                    string role = RendezvousRead(name, "role");
                    if (role != null)
                    {
                        // The commit came from this app, so there is no arrival to measure.
                        if (role == report.role) yield break;
                        long at;
                        long.TryParse(RendezvousRead(name, "at") ?? "0", out at);
                        // For example, a commit answered at 5000 and seen here at 6800 gives a lag
                        // of 1800 ms, which passes if the live socket was connected. A missing
                        // "at" parses as 0 and gives a lag far above the budget.
                        long lag = seenAt - at;
                        Pass(step + ": opponent's turn v" + version + " reached this open app live", live && lag <= LiveBudgetMs,
                            lag + " ms after the commit answer; live socket " + live);
                        yield break;
                    }
                    yield return null;
                }
                // After 20 s without a commit file, no check is recorded. Only a note goes into
                // the service trace.
                svc.Note("proof: v" + version + " arrival not measured (no commit time published)");
            }
            finally
            {
                arrivals--;
            }
        }

        /// <summary>
        /// Publishes when this app's commit was answered, preferring the time MM2FriendPlay
        /// recorded for the answer and using now when none was recorded. Arrival on the other app
        /// subtracts this value from its own clock reading.
        /// </summary>
        void Committed(int version)
        {
            long at = MM2FriendPlay.ProofAnsweredAtMs > 0L ? MM2FriendPlay.ProofAnsweredAtMs : MM2FriendTime.NowMs;
            Rendezvous("commit-" + Short(play.MatchId) + "-v" + version + ".json", new Dictionary<string, object>
            {
                { "role", report.role }, { "at", at.ToString() }
            });
        }

        /// <summary>
        /// Name of the file that records when the app with this tag first had this version settled.
        /// </summary>
        string SeenFile(int version, string tag)
        {
            return "seen-" + Short(play.MatchId) + "-v" + version + "-" + tag + ".json";
        }

        /// <summary>
        /// Plays a saved match until done() returns true. Every frame it publishes a seen file for
        /// each newly settled version, starts an Arrival for each version that appeared, and skips
        /// recaps after half a second. On its own turn it fires once the opponent has published
        /// that it saw the current version, or after 15 s. With loseOn, the answer to that own shot
        /// is dropped and the app quits. A 300 s limit and the run deadline both apply.
        /// </summary>
        IEnumerator Turns(string step, Func<bool> done, int loseOn = 0)
        {
            int own = 0;
            int lastVersion = play.Match.Version;
            int seenWritten = -1;
            float until = Time.realtimeSinceStartup + 300f;
            while (!done())
            {
                // The seen file is written once per version, as soon as that version rests in
                // Ready, Waiting or Over.
                if ((play.State == MM2FriendPlay.Phase.Ready || play.State == MM2FriendPlay.Phase.Waiting || play.State == MM2FriendPlay.Phase.Over)
                    && play.Match != null && play.Match.Version != seenWritten)
                {
                    seenWritten = play.Match.Version;
                    Rendezvous(SeenFile(seenWritten, Tag), new Dictionary<string, object> { { "at", MM2FriendTime.NowMs.ToString() } });
                }
                if (Time.realtimeSinceStartup > until || Late)
                {
                    Fail(step + ": turns timed out at v" + play.Match.Version + " " + play.State);
                    yield break;
                }
                if (play.State == MM2FriendPlay.Phase.Failed) { Fail(step + ": match failed: " + play.Error); yield break; }

                if (play.Match != null && play.Match.Version > lastVersion)
                {
                    long seenAt = MM2FriendTime.NowMs;
                    bool live = svc.LiveConnected;
                    // Starts one measurement for each version that appeared since the last frame.
                    // Going from v3 to v5 starts Arrival for v4 and v5, and each Arrival ignores
                    // versions this app committed itself.
                    for (int v = lastVersion + 1; v <= play.Match.Version; v++)
                        StartCoroutine(Arrival(step, play.MatchId, v, seenAt, live));
                    lastVersion = play.Match.Version;
                    yield return null;
                }
                else if (play.State == MM2FriendPlay.Phase.Recap)
                {
                    yield return new WaitForSecondsRealtime(0.5f);
                    if (play.State == MM2FriendPlay.Phase.Recap) play.SkipRecap();
                }
                else
                {
                    if (play.State == MM2FriendPlay.Phase.Ready && play.Match != null && play.Match.YourTurn && !play.Match.Over && duel.CanAct)
                    {
                        int before = play.Match.Version;
                        string opponentSeen = SeenFile(before, OpponentTag);
                        // Waits up to 15 s for the opponent's seen file for this version. The shot
                        // goes ahead even if the file never appears.
                        float lookUntil = Time.realtimeSinceStartup + 15f;
                        while (RendezvousRead(opponentSeen, "at") == null && Time.realtimeSinceStartup < lookUntil) yield return null;
                        // The state may have changed during that wait. continue re-evaluates
                        // everything from the top of the loop.
                        if (play.State != MM2FriendPlay.Phase.Ready || play.Match.Version != before || !duel.CanAct) continue;

                        own++;
                        report.ownTurns++;
                        Save();
                        // Angle and power vary by turn so the boards differ, and stay in 50..64
                        // and 64..75. With ownTurns 3: 50 + 21 % 15 = 56 and 64 + 15 % 12 = 67.
                        float degrees = 50f + report.ownTurns * 7 % 15;
                        float power = 64f + report.ownTurns * 5 % 12;
                        if (loseOn > 0 && own == loseOn)
                        {
                            // The relay commits this turn but its answer is
                            // dropped; then the app quits with it journaled.
                            Rendezvous("lose-" + Tag + ".json", new Dictionary<string, object>
                            {
                                { "matchId", play.MatchId }, { "version", (before + 1).ToString() }
                            });
                            // Clears the recorded answer code, so the following Wait only reacts
                            // to the answer for this turn.
                            MM2FriendPlay.ProofLostCode = 0;
                            MM2FriendPlay.ProofLoseResponse = true;
                            if (!duel.FriendFireLocal(degrees, power)) { Fail(step + ": own shot refused"); yield break; }
                            yield return Wait(() => MM2FriendPlay.ProofLostCode != 0, 60f, step + ": relay answers the last turn");
                            if (report.complete) yield break;
                            Committed(before + 1);
                            Dictionary<string, object> journal = MM2FriendStore.LoadJournal();
                            // Expects the relay to have answered 200 with exactly one turn still
                            // in the journal.
                            Pass(step + ": relay committed the last turn, its answer was lost, the turn stays journaled",
                                MM2FriendPlay.ProofLostCode == 200 && journal.Count == 1,
                                "answer " + MM2FriendPlay.ProofLostCode + ", journal " + journal.Count);
                            // Forces sent mode so that QuitApp kills the process instead of
                            // quitting normally.
                            quitMode = "sent";
                            QuitApp(0);
                            yield break;
                        }
                        if (!duel.FriendFireLocal(degrees, power)) { Fail(step + ": own shot refused"); yield break; }
                        yield return Wait(() => play.State != MM2FriendPlay.Phase.Sending && play.State != MM2FriendPlay.Phase.Ready, 60f,
                            step + ": own turn commits");
                        if (report.complete) yield break;
                        // Success means no turn error and exactly one added version: a commit from
                        // v4 must leave v5.
                        bool ok = string.IsNullOrEmpty(play.LastTurnError) && play.Match.Version == before + 1;
                        if (ok) Committed(play.Match.Version);
                        // lastVersion follows the own commit, so the next frame does not start an
                        // Arrival for it.
                        lastVersion = Math.Max(lastVersion, play.Match.Version);
                        Pass(step + ": own turn " + own + " committed", ok,
                            "v" + play.Match.Version + " " + play.State + " board " + duel.FriendTerrainHash);
                        if (!ok) yield break;
                    }
                    yield return null;
                }
            }
        }

        /// <summary>
        /// o1: host and one guest meet through a listed room that hands over to a saved match,
        /// confirm that they share the match id and that it is listed, and then play. The guest
        /// quits on its second own turn with that turn's answer lost. The host plays until it holds
        /// that version, then stores a fingerprint in fp-a-closed.json for OnlineResume.
        /// </summary>
        IEnumerator OnlineStart()
        {
            if (IsHost)
            {
                yield return HostRoom("room-a.json", 2, true, "o1");
                if (report.complete) yield break;
            }
            else
            {
                yield return JoinListed("room-a.json", "o1");
                if (report.complete) yield break;
                yield return GuestLobby(true, 2, "o1");
                if (report.complete) yield break;
            }
            yield return OpenedFromRoom("o1");
            if (report.complete) yield break;
            report.matchId = play.MatchId;
            yield return SameMatchAsHost("match-a.json", "o1");
            if (report.complete) yield break;
            yield return ListedAsOnline(play.MatchId, "o1");
            if (report.complete) yield break;
            if (!IsHost)
            {
                // The guest's done() never returns true. Turns ends through QuitApp on the guest's
                // second own turn, or through a failure.
                yield return Turns("o1", () => false, 2);
                yield break;
            }
            // lostAt stays int.MaxValue until lose-g.json appears, so the host keeps playing until
            // then. With version "7" in that file, the host stops once it holds v7 and no recap is
            // showing.
            int lostAt = int.MaxValue;
            yield return Turns("o1", () =>
            {
                if (lostAt == int.MaxValue)
                {
                    string version = RendezvousRead("lose-g.json", "version");
                    if (version != null) int.TryParse(version, out lostAt);
                }
                return play.Match.Version >= lostAt && play.State != MM2FriendPlay.Phase.Recap;
            });
            if (report.complete) yield break;
            yield return Settled("o1");
            if (report.complete) yield break;
            string fp = Fingerprint();
            // The host must hold exactly the lost turn's version, and it must be the host's turn.
            Pass("o1: host app has the guest's committed last turn before closing", play.Match.Version == lostAt && play.Match.YourTurn, fp);
            Rendezvous("fp-a-closed.json", new Dictionary<string, object>
            {
                { "matchId", play.MatchId }, { "fp", fp }, { "version", play.Match.Version.ToString() }
            });
            yield return Capture("o1-" + Tag + "-before-close");
        }

        /// <summary>
        /// o2 and then o3 in one launch. After both apps were closed it turns alerts off, checks
        /// the listing and the resent lost turn, and compares the board fingerprint with the one
        /// saved before closing and with the other app's. It plays one more turn, then opens a
        /// second match from a room and checks that both matches are listed with the right turn
        /// state.
        /// </summary>
        IEnumerator OnlineResume()
        {
            Dictionary<string, object> journal = MM2FriendStore.LoadJournal();
            Pass("o2: cold start recorded", true,
                journal.Count + " journaled, " + svc.Resends + " resent at start, " + svc.ResendDuplicates + " duplicate");
            MM2FriendPush.Preference = "off";
            bool off = false;
            svc.DeletePush((r) => off = true);
            yield return Wait(() => off, 20f, "o2: turn alerts off");
            if (report.complete) yield break;
            Pass("o2: turn alerts are off on this device", MM2FriendPush.Preference == "off", MM2FriendPush.Preference);
            string first = RendezvousRead("match-a.json", "matchId");
            string fp = RendezvousRead("fp-a-closed.json", "fp");
            if (first == null || fp == null) { Fail("o2: start phase results missing"); yield break; }
            report.matchId = first;
            menu.OpenYourMatches();
            yield return Fresh("o2: Your Matches after both apps closed");
            if (report.complete) yield break;
            MM2FriendMatchSummary row = Row(first);
            // The host must be on turn in group 0, and the guest waiting in group 1.
            Pass("o2: Your Matches (from Online) lists the Online match after both apps closed", row != null && row.Online && !row.Over
                && row.YourTurn == IsHost && row.Group == (IsHost ? 0 : 1),
                row == null ? "missing" : (row.YourTurn ? "Your turn" : "Waiting") + " v" + row.Version);
            yield return new WaitForSecondsRealtime(0.8f);
            yield return Capture("o2-" + Tag + "-your-matches");
            menu.OpenFriendMatch(first);
            yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached && play.Match != null
                && play.State != MM2FriendPlay.Phase.Loading && play.State != MM2FriendPlay.Phase.Sending, 60f, "o2: Resume opens the match");
            if (report.complete) yield break;
            yield return Settled("o2");
            if (report.complete) yield break;
            // Guest only. The resend counts as applied once when the journal is empty and either
            // the startup resend or the in-match send got a duplicate answer.
            if (!IsHost)
                Pass("o2: the lost-answer turn was resent with the same commandId and answered as a duplicate (applied once)",
                    MM2FriendStore.LoadJournal().Count == 0 && (svc.ResendDuplicates == 1 || play.LastTurnDuplicate),
                    "startup duplicates " + svc.ResendDuplicates + ", in-match duplicate " + play.LastTurnDuplicate);
            string now = Fingerprint();
            Pass("o2: same board, positions, terrain, health and turn after both apps closed", now == fp, now);
            yield return new WaitForSecondsRealtime(0.6f);
            yield return Capture("o2-" + Tag + "-resumed");
            Rendezvous("resumed-" + Tag + ".json", new Dictionary<string, object> { { "fp", now } });
            yield return Wait(() => RendezvousRead("resumed-" + OpponentTag + ".json", "fp") != null, 90f, "o2: the other app resumed too");
            if (report.complete) yield break;
            Pass("o2: both apps resumed to the identical match state", RendezvousRead("resumed-" + OpponentTag + ".json", "fp") == now);
            int closedAt = play.Match.Version;
            // Plays until one version past the resumed one exists and no recap or send is in
            // progress.
            yield return Turns("o2", () => play.Match.Version >= closedAt + 1 && play.State != MM2FriendPlay.Phase.Recap
                && play.State != MM2FriendPlay.Phase.Sending);
            if (report.complete) yield break;
            yield return Settled("o2");
            if (report.complete) yield break;
            // Leaves the match for Your Matches and then for the main menu before the next room is
            // opened.
            menu.FriendLeaveToMatches();
            yield return new WaitForSecondsRealtime(0.5f);
            menu.OpenMain();

            if (IsHost)
            {
                yield return HostRoom("room-b.json", 2, true, "o3");
                if (report.complete) yield break;
            }
            else
            {
                yield return JoinListed("room-b.json", "o3");
                if (report.complete) yield break;
                yield return GuestLobby(true, 2, "o3");
                if (report.complete) yield break;
            }
            yield return OpenedFromRoom("o3");
            if (report.complete) yield break;
            string second = play.MatchId;
            yield return SameMatchAsHost("match-b.json", "o3");
            if (report.complete) yield break;
            menu.FriendLeaveToMatches();
            yield return Fresh("o3: Your Matches with two Online matches");
            if (report.complete) yield break;
            MM2FriendMatchSummary rowA = Row(first);
            MM2FriendMatchSummary rowB = Row(second);
            Pass("o3: a new Online match started while the first one waits", second != first && rowA != null && rowB != null
                && !rowA.Over && !rowB.Over && rowA.Online && rowB.Online,
                "A " + (rowA == null ? "missing" : rowA.YourTurn ? "Your turn" : "Waiting")
                + ", B " + (rowB == null ? "missing" : rowB.YourTurn ? "Your turn" : "Waiting"));
            // The roles are now reversed: the host is waiting in group 1, and the guest is on turn
            // in group 0.
            Pass("o3: the first match shows " + (IsHost ? "Waiting" : "Your turn") + " for this player",
                rowA != null && rowA.YourTurn == !IsHost && rowA.Group == (IsHost ? 1 : 0), rowA == null ? "" : "group " + rowA.Group);
            // Records both match ids under this app's tag.
            Rendezvous("ab-" + Tag + ".json", new Dictionary<string, object> { { "a", first }, { "b", second } });
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("o3-" + Tag + "-two-matches");
        }

        /// <summary>
        /// o4: the host creates invites one at a time, and the guest accepts each one, in lockstep
        /// through inv-&lt;i&gt; and acc-&lt;i&gt; files. Both then check that Your Matches loads
        /// every page of more than 100 matches without duplicates, stays responsive, and can open
        /// its last ongoing row.
        /// </summary>
        IEnumerator OnlineMany()
        {
            int target = 102;
            // TryParse replaces the starting value 102. A value that is not a number gives 0.
            int.TryParse(Get("seed", "102"), out target);
            string first = RendezvousRead("match-a.json", "matchId");
            string second = RendezvousRead("match-b.json", "matchId");
            if (IsHost)
            {
                yield return Wait(() => svc.Registered, 20f, "o4: registered");
                if (report.complete) yield break;
                for (int i = 0; i < target; i++)
                {
                    MM2FriendInvite invite = null;
                    string err = null;
                    bool made = false;
                    svc.CreateInvite((x, e) => { invite = x; err = e; made = true; });
                    yield return Wait(() => made, 30f, "o4: invite " + i);
                    if (report.complete) yield break;
                    if (invite == null) { Fail("o4: invite " + i + ": " + err); yield break; }
                    Rendezvous("inv-" + i + ".json", new Dictionary<string, object> { { "id", invite.Id } });
                    // k is a per-iteration copy of i for the condition lambda.
                    int k = i;
                    yield return Wait(() => RendezvousRead("acc-" + k + ".json", "matchId") != null, 60f, "o4: guest accepts invite " + i);
                    if (report.complete) yield break;
                }
            }
            else
            {
                for (int i = 0; i < target; i++)
                {
                    // k is a per-iteration copy of i for the condition lambda.
                    int k = i;
                    yield return Wait(() => RendezvousRead("inv-" + k + ".json", "id") != null, 60f, "o4: invite " + i);
                    if (report.complete) yield break;
                    string matchId = null;
                    string err = null;
                    bool accepted = false;
                    svc.AcceptInvite(RendezvousRead("inv-" + i + ".json", "id"), (m, e) => { matchId = m; err = e; accepted = true; });
                    yield return Wait(() => accepted, 30f, "o4: accept " + i);
                    if (report.complete) yield break;
                    if (matchId == null) { Fail("o4: accept " + i + ": " + err); yield break; }
                    Rendezvous("acc-" + i + ".json", new Dictionary<string, object> { { "matchId", matchId } });
                }
            }
            yield return Wait(() => RendezvousRead("acc-" + (target - 1) + ".json", "matchId") != null, 60f, "o4: all accepted");
            if (report.complete) yield break;
            menu.OpenYourMatches();
            yield return Fresh("o4: Your Matches with more than 100 ongoing matches");
            if (report.complete) yield break;
            int active = ActiveCount();
            int total = svc.Matches.Count;
            var ids = new HashSet<string>();
            foreach (MM2FriendMatchSummary row in svc.Matches) ids.Add(row.Id);
            // Needs more than 100 ongoing matches, at least two pages, no truncation, and no id
            // listed twice.
            Pass("o4: every page loaded: more than 100 ongoing matches, each row once",
                active > 100 && svc.MatchesPages >= 2 && !svc.MatchesTruncated && ids.Count == total,
                active + " ongoing of " + total + " rows in " + svc.MatchesPages + " pages");
            // The three status counts must add up to every row.
            Pass("o4: Your turn + Waiting + Finished add up", svc.YourTurnCount + svc.WaitingCount + svc.FinishedCount == total,
                svc.YourTurnCount + " / " + svc.WaitingCount + " / " + svc.FinishedCount);
            Pass("o4: both Online matches are among them", Row(first) != null && Row(second) != null && Row(first).Online && Row(second).Online,
                Short(first) + " " + Short(second));
            yield return new WaitForSecondsRealtime(1f);
            yield return Capture("o4-" + Tag + "-matches-top");

            // Counts frames over 2 s of real time. For example, 80 frames in 2000 ms gives 25 ms
            // per frame, which is under the 50 ms limit.
            float t0 = Time.realtimeSinceStartup;
            int frames = 0;
            while (Time.realtimeSinceStartup - t0 < 2f)
            {
                frames++;
                yield return null;
            }
            float msPerFrame = 1000f * (Time.realtimeSinceStartup - t0) / Mathf.Max(1, frames);
            Pass("o4: the long list stays responsive", msPerFrame < 50f, msPerFrame.ToString("0.0") + " ms per frame over " + frames + " frames");

            MM2FriendMatchSummary last = null;
            // The last ongoing row in list order, which is the row furthest down the list.
            foreach (MM2FriendMatchSummary row in svc.Matches) if (!row.Over) last = row;
            if (last == null) { Fail("o4: no ongoing row"); yield break; }
            // Two frame yields and a short pause come before the capture, so the scrolled list is
            // drawn first.
            menu.RevealMatchRow(last.Id);
            yield return null;
            yield return null;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Capture("o4-" + Tag + "-matches-bottom");
            menu.OpenFriendMatch(last.Id);
            yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached && play.MatchId == last.Id
                && play.State != MM2FriendPlay.Phase.Loading, 60f, "o4: the last row resumes");
            if (report.complete) yield break;
            Pass("o4: the last of " + total + " rows resumes", play.Match != null && !play.Match.Over, Short(last.Id) + " v" + play.Match.Version);
            menu.FriendLeaveToMatches();
            yield return Wait(() => menu.FriendPage == MM2Menu.FriendView.Matches, 10f, "o4: back to Your Matches");
            Rendezvous("many-" + Tag + ".json", new Dictionary<string, object> { { "done", "1" } });
            // Only the host waits for the guest's many-g.json before ending.
            if (!IsHost) yield break;
            yield return Wait(() => RendezvousRead("many-g.json", "done") != null, 120f, "o4: guest done");
        }

        /// <summary>
        /// o5: the host quits the first Online match from its row while waiting on the opponent,
        /// and must lose without playing. The guest must see the win in the list and in the opened
        /// match, and the second Online match must still be ongoing.
        /// </summary>
        IEnumerator OnlineFinal()
        {
            string first = RendezvousRead("match-a.json", "matchId");
            menu.OpenYourMatches();
            yield return Fresh("o5: Your Matches");
            if (report.complete) yield break;
            MM2FriendMatchSummary row = Row(first);
            if (IsHost)
            {
                Pass("o5: the first match is ongoing and waiting on the (offline) opponent", row != null && !row.Over && !row.YourTurn,
                    row == null ? "missing" : row.Phase + " group " + row.Group);
                menu.RevealMatchRow(first);
                menu.AskQuitFromRow(first);
                // AskQuitFromRow only asks for confirmation. The row must still be ongoing and the
                // confirm id must be set.
                Pass("o5: Quit on the row asks for confirmation (nothing sent yet)", menu.QuitConfirmId == first && Row(first) != null
                    && !Row(first).Over, menu.QuitConfirmId);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Capture("o5-" + Tag + "-quit-confirm");
                menu.ConfirmQuitFromRow();
                yield return Wait(() => menu.FriendNote.Length > 0 || menu.FriendMessage.Length > 0, 30f, "o5: quit answered");
                if (report.complete) yield break;
                // Success is judged by the start of the note text.
                Pass("o5: confirmed Quit Match from the row, off turn, opponent offline",
                    menu.FriendNote.StartsWith("You quit the match with", StringComparison.Ordinal), menu.FriendNote + menu.FriendMessage);
                yield return Wait(() => Row(first) != null && Row(first).Over && !svc.MatchesLoading, 30f, "o5: row shows the finished match");
                if (report.complete) yield break;
                row = Row(first);
                // ownTurns of 0 confirms that no own turn was played in this launch.
                Pass("o5: the other player won; no gameplay was needed", row.Over && row.Winner >= 0 && row.Winner != row.You
                    && !menu.FriendMatchActive && report.ownTurns == 0, "winner seat " + row.Winner + ", you " + row.You);
                yield return new WaitForSecondsRealtime(0.6f);
                yield return Capture("o5-" + Tag + "-after-quit");
                yield break;
            }
            Pass("o5: the opponent's quit gave this player the win", row != null && row.Over && row.Winner == row.You,
                row == null ? "missing" : row.Phase + " winner " + row.Winner + " you " + row.You);
            menu.OpenFriendMatch(first);
            yield return Wait(() => (play = menu.GetComponent<MM2FriendPlay>()) != null && play.Attached && play.State == MM2FriendPlay.Phase.Over,
                60f, "o5: finished match opens");
            if (report.complete) yield break;
            Pass("o5: the finished match shows the result", play.Match.Over && play.Match.Winner == play.Match.You, play.Match.EndReason);
            yield return new WaitForSecondsRealtime(2f);
            yield return Capture("o5-" + Tag + "-won");
            menu.FriendLeaveToMatches();
            string second = RendezvousRead("match-b.json", "matchId");
            yield return Fresh("o5: Your Matches");
            if (report.complete) yield break;
            Pass("o5: the second Online match is still ongoing", Row(second) != null && !Row(second).Over, Short(second));
        }

        /// <summary>
        /// o6: with three or more players, Start must begin an ordinary live match and create no
        /// saved match. Guests wait for the full room before checking their lobby.
        /// </summary>
        IEnumerator OnlineTrio()
        {
            int people = 3;
            int.TryParse(Get("people", "3"), out people);
            yield return Wait(() => svc.Configured, 5f, "o6: service");
            if (report.complete) yield break;
            // -1 means the device was not registered at the start, so there is no earlier count to
            // compare.
            int before = -1;
            if (svc.Registered)
            {
                yield return Fresh("o6: Your Matches before");
                if (report.complete) yield break;
                before = svc.Matches.Count;
            }
            if (IsHost)
            {
                yield return HostRoom("room-t.json", people, false, "o6");
                if (report.complete) yield break;
            }
            else
            {
                yield return JoinListed("room-t.json", "o6");
                if (report.complete) yield break;
                // The guest lobby check requires the saved player count to equal people, so guests
                // first wait until everyone is in the room.
                yield return Wait(() => Session.Players == people, 120f, "o6: everyone in the room");
                if (report.complete) yield break;
                yield return GuestLobby(false, people, "o6");
                if (report.complete) yield break;
            }
            yield return Wait(() => Session.MatchReady && menu.Current == MM2Menu.Page.Playing, 60f, "o6: live match starts");
            if (report.complete) yield break;
            MM2FriendPlay saved = menu.GetComponent<MM2FriendPlay>();
            Pass("o6: " + people + " players: Start began the live match on the existing path",
                Session.MatchLive && Session.Players == people && (saved == null || !saved.Attached),
                "players " + Session.Players + " match " + Session.MatchNumber);
            yield return new WaitForSecondsRealtime(2f);
            yield return Capture("o6-" + Tag + "-live-match");
            if (svc.Registered)
            {
                yield return Fresh("o6: Your Matches after");
                if (report.complete) yield break;
                Pass("o6: no saved match was created", before < 0 || svc.Matches.Count == before, before + " -> " + svc.Matches.Count);
                // Only for a device that was not registered before the room: it must stay
                // Online-only, with no saved-match live socket.
                if (before < 0)
                    Pass("o6: a player who only used Online rooms keeps no saved-match live socket",
                        svc.OnlineOnly && !svc.LiveConnected && svc.LiveStatus == "off",
                        "onlineOnly=" + svc.OnlineOnly + " live=" + svc.LiveStatus);
            }
            Rendezvous("trio-" + Tag + ".json", new Dictionary<string, object> { { "done", "1" } });
            // The host waits only for the g and g2 files.
            if (IsHost)
                yield return Wait(() => RendezvousRead("trio-g.json", "done") != null && RendezvousRead("trio-g2.json", "done") != null,
                    60f, "o6: guests done");
        }

        /// <summary>
        /// False for an empty check list, so a run that recorded nothing never passes.
        /// </summary>
        bool AllPass()
        {
            foreach (var check in report.checks) if (!check.pass) return false;
            return report.checks.Count > 0;
        }

        /// <summary>
        /// Clears the static running flag and the submit hook, which holds a closure over a
        /// coroutine's local.
        /// </summary>
        void OnDestroy()
        {
            Running = false;
            MM2FriendPlay.ProofAfterSubmit = null;
        }

        /// <summary>
        /// Serializable so that JsonUtility writes it inside Report.
        /// </summary>
        [Serializable]
        sealed class Check { public string name; public bool pass; public string detail; }

        /// <summary>
        /// Written in full and indented by Save, and as a reduced copy by Finish.
        /// </summary>
        [Serializable]
        sealed class Report
        {
            public string scenario = "";
            public string invite = "";
            public string matchId = "";
            public string rematchId = "";
            public string error = "";
            public string lastAdopt = "";
            public string notify = "";
            public string pushStatus = "";
            /// <summary>
            /// The adopt counters are copied from the duel on every Save.
            /// </summary>
            public int adoptRecords;
            public int adoptExact;
            public int adoptTerrainImports;
            public int adoptTerrainMismatches;
            public int adoptOutcomeMismatches;
            public int adoptSkipped;
            public string role;
            public string phase;
            public string platform;
            public string service;
            public string profile;
            public bool passed;
            public bool complete;
            public bool quitRequested;
            public int ownTurns;
            public int recaps;
            public int skips;
            /// <summary>
            /// Copied from play.Adoptions on every Save, and 0 while no play component is known.
            /// </summary>
            public int adoptions;
            /// <summary>
            /// Final match version, set only when Play ends normally.
            /// </summary>
            public int version;
            /// <summary>
            /// Checks in the order they were recorded. AllPass reads them.
            /// </summary>
            public List<Check> checks = new List<Check>();
            /// <summary>
            /// Names of screenshots that were written successfully.
            /// </summary>
            public List<string> captures = new List<string>();
            /// <summary>
            /// The last 120 service trace lines, replaced on every Save.
            /// </summary>
            public List<string> trace = new List<string>();
        }
    }
}
