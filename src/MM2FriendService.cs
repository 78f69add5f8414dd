/*
 * Runs a single, app-lifetime client for the saved-match service: HTTP calls, a journal of this
 * device's unacknowledged turns, and an optional live socket. Awake loads the configuration and
 * stored credentials. Every call then goes through the Send coroutine, which attaches the client
 * header and bearer, parses the JSON reply and flags revocation on a 401. Registration and match
 * refreshes merge overlapping callers through waiter lists. Each change to the public lists or
 * status bumps Revision so the menu can wake. Update drives the live socket: ticket, connect,
 * drain frames, ping, back off after a close. It falls back to HTTP polling and presence only
 * while the overlay is active and no socket is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Moonmail2
{
    // The save service's client. A
    // process-lifetime actor, sibling of MM2OnlineSession: it owns the
    // MM4 bearer credential, the bounded local journal of our own
    // unacknowledged turns, and — while the app is frontmost — one
    // per-process live socket. Everything reaches the UI from the main
    // thread only: HTTP continues arrive here as coroutines, decoded
    // frames are drained from the transport's queue in Update, and the
    // two never touch each other's state.
    [DefaultExecutionOrder(-180)]
    public sealed class MM2FriendService : MonoBehaviour
    {
        public const string ResolverVersion = "mm2r-1";
        public const int ClientBuild = 93;
        /// <summary>
        /// Applied in Send as a whole-second UnityWebRequest timeout, so 15f becomes 15 seconds.
        /// </summary>
        public const float RequestTimeout = 15f;
        /// <summary>
        /// Update compares this against the time of the last refresh request; it only applies while
        /// the overlay is active and no live socket is connected.
        /// </summary>
        public const float PollSeconds = 20f;       // matches, while open
        public const float MatchPollSeconds = 8f;   // open board, when no live socket
        /// <summary>
        /// Presence is re-posted at this interval with a 60 000 ms ttl, so each visible post
        /// outlives the gap to the next one.
        /// </summary>
        public const float PresenceSeconds = 45f;
        /// <summary>
        /// Interval between ping frames on an open, ready socket, measured from the open or the
        /// previous ping.
        /// </summary>
        public const float PingSeconds = 20f;
        // V4-format matches page. Big enough that an account's whole
        // history arrives in one request in practice, with continuation
        // as the long tail rather than the normal path.
        public const int MatchesPageSize = 100;
        /// <summary>
        /// LoadMatches stops after this many pages, so one refresh reads at most 50 × 100 = 5 000
        /// rows; if a next cursor is still returned, MatchesTruncated is set.
        /// </summary>
        public const int MatchesMaxPages = 50;

        static MM2FriendService instance;
        /// <summary>
        /// Null until Ensure or a scene-placed component runs Awake, and again after OnDestroy.
        /// </summary>
        public static MM2FriendService Instance => instance;

        /// <summary>
        /// Unity runs Awake inside AddComponent, so the configuration and credentials are already
        /// loaded when Ensure returns; the object survives scene loads.
        /// </summary>
        public static MM2FriendService Ensure()
        {
            if (instance != null) return instance;
            var go = new GameObject("Moon Mail saved matches");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<MM2FriendService>();
            return instance;
        }

        // --- state you can read from the menu -----------------------

        public bool Configured { get; private set; }
        public string ConfigError { get; private set; } = "";
        public Uri Base { get; private set; }
        /// <summary>
        /// Origin of the configured base, stamped into credentials and pending transfer claims and
        /// compared with them so a token from another service is never sent.
        /// </summary>
        public string ServiceOrigin => MM2FriendConfig.Origin(Base);

        /// <summary>
        /// Replaced whole on registration or transfer, and reset to default by StartFresh or when
        /// Awake finds it was minted for another origin.
        /// </summary>
        MM2FriendStore.Credentials credentials;
        /// <summary>
        /// A 401 leaves the credentials in place but sets Revoked, so Registered turns false while
        /// Callsign and DeviceId still read the old values.
        /// </summary>
        public bool Registered => credentials.Valid && !Revoked;
        public bool Revoked { get; private set; }
        public bool Registering { get; private set; }
        public string Callsign => credentials.Callsign ?? "";
        public string DeviceId => credentials.DeviceId ?? "";
        public static string Platform => "mac";
        /// <summary>
        /// Built from the constants above, giving "mac/93/mm2r-1"; Send attaches it to every
        /// request as X-MoonMail-Client.
        /// </summary>
        public static string ClientHeader => $"{Platform}/{ClientBuild}/{ResolverVersion}";

        /// <summary>
        /// Both lists are mutated in place and never reassigned, so a reference held by the UI
        /// stays current.
        /// </summary>
        public readonly List<MM2FriendMatchSummary> Matches = new List<MM2FriendMatchSummary>();
        public readonly List<MM2FriendInvite> Invites = new List<MM2FriendInvite>();
        public bool MatchesLoaded { get; private set; }
        public bool MatchesLoading { get; private set; }
        public long MatchesAtMs { get; private set; }
        public bool InvitesLoaded { get; private set; }
        public int UnreadInbox { get; private set; }
        public string LastError { get; private set; } = "";
        public int YourTurnCount
        {
            // The three counters partition Matches: not over and your turn, not over and waiting,
            // over. Their sum always equals Matches.Count.
            get { int n = 0; foreach (var m in Matches) if (!m.Over && m.YourTurn) n++; return n; }
        }
        public int WaitingCount
        {
            get { int n = 0; foreach (var m in Matches) if (!m.Over && !m.YourTurn) n++; return n; }
        }
        public int FinishedCount
        {
            get { int n = 0; foreach (var m in Matches) if (m.Over) n++; return n; }
        }
        /// <summary>
        /// True only when the page cap stopped a refresh while the service still offered a next
        /// cursor.
        /// </summary>
        public bool MatchesTruncated { get; private set; }
        public int MatchesPages { get; private set; }
        // Wake-up counter: bumps whenever a list, unread count, or live
        // status changes, so the menu coroutine can sleep until something
        // it cares about happens instead of polling.
        public int Revision { get; private set; }
        /// <summary>
        /// Requires liveReady as well as an open transport; PumpLive sets it only after sending the
        /// first visible frame and starting an HTTP reconcile.
        /// </summary>
        public bool LiveConnected => live != null && live.State == MM2OnlineTransport.Phase.Open && liveReady;
        /// <summary>
        /// Takes the values "off", "ticket", "unavailable &lt;code&gt;", "connecting", "open" and
        /// "retrying" as PumpLive and CloseLive move through the socket's life.
        /// </summary>
        public string LiveStatus { get; private set; } = "off";

        // What this process last told the service it has (match id →
        // version). Local state, not server data: the badge compares
        // authoritative list rows against this to decide whether the
        // persisted acknowledgement still holds.
        public readonly Dictionary<string, int> AdvertisedVersion = new Dictionary<string, int>();

        // --- lifecycle ----------------------------------------------

        void Awake()
        {
            // Destroys only this extra component, not its GameObject, so the first instance keeps
            // running.
            if (instance != null && instance != this) { Destroy(this); return; }
            instance = this;
            // When the base cannot be resolved, Configured stays false and every Send answers
            // "not_configured" without contacting anything.
            Configured = MM2FriendConfig.TryGetBase(out var b, out var err);
            Base = b;
            ConfigError = err;
            // Loaded before the origin check below, so a stale token is never attached to a
            // request.
            credentials = MM2FriendStore.LoadCredentials();
            // A token minted for a different service never authenticates
            // here; drop it rather than discovering that through 401s.
            if (credentials.Valid && Configured && !string.IsNullOrEmpty(credentials.Base)
                && credentials.Base != ServiceOrigin)
                credentials = default;
            Note($"start platform={Platform} store={MM2FriendStore.Describe} configured={Configured} registered={credentials.Valid}");
            // Resends any turns journaled by an earlier run before the menu asks for anything.
            if (Configured && credentials.Valid) StartCoroutine(ResendJournal());
            // A transfer claim saved by an earlier run is retried with no typed code, so
            // ClaimTransfer falls back to the stored code and token.
            if (Configured && MM2FriendStore.LoadPendingTransfer() != null)
                ClaimTransfer(null, (ok, why) => Note($"pending transfer {(ok ? "completed" : why)}"));
        }

        void OnDestroy()
        {
            // Cleared only when this was the registered instance, so a destroyed duplicate cannot
            // unset the real one.
            if (instance == this) instance = null;
            CloseLive();
        }

        // --- diagnostics (surfaced in Settings, never auto-sent) ----

        public readonly List<string> Trace = new List<string>();
        /// <summary>
        /// Keeps the trace bounded: once it holds more than 400 lines, the oldest 100 go before the
        /// next is added, so it never exceeds 401 (401 → 301 → 302).
        /// </summary>
        public void Note(string line)
        {
            if (Trace.Count > 400) Trace.RemoveRange(0, 100);
            Trace.Add(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + line);
            Debug.Log("MM2_FRIEND " + line);
        }

        // --- requests ------------------------------------------------
        public sealed class Response
        {
            /// <summary>
            /// Json holds whatever the body parses to, possibly a list or null; Map narrows it to
            /// an object.
            /// </summary>
            public int Code; public string Text = ""; public object Json;
            public bool Ok => Code >= 200 && Code < 300;
            /// <summary>
            /// Set for a connection error or when no status code arrived (Code 0), so callers can
            /// tell "unreachable" apart from a refusal.
            /// </summary>
            public bool Network;
            public string Error = "";
            public Dictionary<string, object> Map => Json as Dictionary<string, object>;
        }

        public int Requests { get; private set; }

        /// <summary>
        /// Single path for every HTTP call. It builds the request, awaits it, fills a Response and
        /// always invokes done exactly once, including the unconfigured case.
        /// </summary>
        IEnumerator Send(string method, string path, object body, Action<Response> done, bool auth = true)
        {
            var r = new Response();
            // An unconfigured client reports itself as a network failure, so Explain shows the
            // "can't reach" message rather than a status.
            if (!Configured) { r.Error = "not_configured"; r.Network = true; done?.Invoke(r); yield break; }
            // Captured before the await: a 401 only revokes when this request actually carried a
            // bearer, even if registration finishes meanwhile.
            bool sentAuth = auth && credentials.Valid;
            Requests++;
            using (var req = new UnityWebRequest(MM2FriendConfig.Endpoint(Base, path), method))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                // A null body sends no upload handler and no Content-Type, as used for GET and
                // DELETE.
                if (body != null)
                {
                    req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(MM2FriendJson.Write(body)));
                    req.uploadHandler.contentType = "application/json";
                    req.SetRequestHeader("Content-Type", "application/json");
                }
                req.SetRequestHeader("X-MoonMail-Client", ClientHeader);
                if (auth && credentials.Valid) req.SetRequestHeader("Authorization", "Bearer " + Bearer(credentials));
                req.timeout = (int)RequestTimeout;
                yield return req.SendWebRequest();
                r.Code = (int)req.responseCode;
                r.Text = req.downloadHandler?.text ?? "";
                r.Json = MM2FriendJson.Parse(r.Text);
                // Parsing runs even on failure, so an error body's "error" field still reaches the
                // caller.
                r.Network = req.result == UnityWebRequest.Result.ConnectionError || r.Code == 0;
                // The service's "error" string wins; otherwise "network", "" on 2xx or
                // "http_<code>", e.g. a 503 without a body becomes "http_503".
                r.Error = MM2FriendJson.Str(r.Json, "error", r.Network ? "network" : (r.Ok ? "" : $"http_{r.Code}"));
            }
            // A 401 on an unauthenticated call (registration, transfer claim, a visitor's invite
            // read) never revokes.
            if (r.Code == 401 && sentAuth)
            {
                // Only this device/token pair is over. Nothing is
                // minted again implicitly; starting over is an explicit act.
                Revoked = true;
                Note($"401 {r.Error} on {method} {PathOnly(path)}");
            }
            else if (!r.Ok) Note($"{method} {PathOnly(path)} -> {r.Code} {r.Error}");
            // Invoked after Revoked is set, so a callback that checks Registered already sees the
            // revocation.
            done?.Invoke(r);
        }

        /// <summary>
        /// Strips the query before tracing, e.g. "/v4/me/matches?limit=100&amp;cursor=x" becomes
        /// "/v4/me/matches", keeping cursors out of the log.
        /// </summary>
        static string PathOnly(string p) { int q = p.IndexOf('?'); return q < 0 ? p : p.Substring(0, q); }
        /// <summary>
        /// Tokens that already begin with "mm4." are sent as stored; any other token is wrapped as
        /// "mm4.&lt;deviceId&gt;.&lt;token&gt;".
        /// </summary>
        static string Bearer(MM2FriendStore.Credentials c) =>
            c.Token.StartsWith("mm4.", StringComparison.Ordinal) ? c.Token : "mm4." + c.DeviceId + "." + c.Token;

        /// <summary>
        /// The coroutine belongs to this component, so destroying it stops in-flight requests and
        /// their callbacks never run.
        /// </summary>
        public void Request(string method, string path, object body, Action<Response> done) =>
            StartCoroutine(Send(method, path, body, done));

        // --- friendly failures: never a raw status for a known one

        public static string Explain(Response r, string fallback)
        {
            // Checks run in a fixed order: a null response, then network, then known error
            // strings, then status codes, then the caller's fallback.
            if (r == null) return fallback;
            if (r.Network) return "Can't reach Moon Mail right now. Check your connection and try again.";
            switch (r.Error)
            {
                case "invite_unavailable": return "This invite is no longer available. Ask your friend for a new link.";
                case "own_invite": return "That's your own invite. Share it with a friend instead.";
                case "invite_claimed": return "Your friend already accepted that invite.";
                // Both spellings of the invite cap produce the same message.
                case "invite_limit":
                case "too_many_invites": return "You have five open invites. Cancel one to make another.";
                case "rate_limited": return "Too many tries just now. Wait a moment and try again.";
                case "token_revoked": return "This device's saved matches moved to another device.";
            }
            // A 429 whose error string is not listed above still gets the rate-limit wording.
            if (r.Code == 429) return "Too many tries just now. Wait a moment and try again.";
            if (r.Code == 401) return "This device is no longer signed in to saved matches.";
            if (r.Code == 404) return "That match isn't available on this device.";
            if (r.Code >= 500) return "Moon Mail's saved-match service had a problem. Try again shortly.";
            return fallback;
        }

        // --- identity: register once, persist, reuse ----------

        readonly List<Action<bool>> registerWaiters = new List<Action<bool>>();

        /// <summary>
        /// Coalesces registration: any number of callers wait on one POST, and each receives the
        /// same success flag.
        /// </summary>
        public void EnsureRegistered(Action<bool> done)
        {
            if (!Configured) { LastError = ConfigError; done?.Invoke(false); return; }
            if (Registered) { done?.Invoke(true); return; }
            // Revocation is sticky here; only StartFresh clears it before registering again.
            if (Revoked) { LastError = "This device is no longer signed in to saved matches. Start fresh to play again."; done?.Invoke(false); return; }
            // Queued before the Registering check, so a caller arriving mid-request still hears
            // the outcome.
            if (done != null) registerWaiters.Add(done);
            if (Registering) return;
            Registering = true;
            // Sent without a bearer, since this call is what mints one.
            StartCoroutine(Send("POST", "/v4/devices", new Dictionary<string, object>
            {
                ["platform"] = Platform,
                ["build"] = ClientBuild,
                ["resolver"] = ResolverVersion
            }, r =>
            {
                Registering = false;
                // Success needs both a device id and a token in the reply; a 2xx without either
                // counts as failure.
                bool ok = r.Ok
                    && !string.IsNullOrEmpty(MM2FriendJson.Str(r.Json, "deviceId"))
                    && !string.IsNullOrEmpty(MM2FriendJson.Str(r.Json, "token"));
                if (ok)
                {
                    credentials = new MM2FriendStore.Credentials
                    {
                        DeviceId = MM2FriendJson.Str(r.Json, "deviceId"),
                        Token = MM2FriendJson.Str(r.Json, "token"),
                        Callsign = MM2FriendJson.Str(r.Json, "callsign"),
                        Base = ServiceOrigin
                    };
                    Revoked = false;
                    // The credentials stay in memory even when the store refuses them, so this
                    // session keeps working while the next launch starts unregistered.
                    if (!MM2FriendStore.SaveCredentials(credentials))
                        Note("credentials not persisted (store unavailable)");
                    Note($"registered callsign={credentials.Callsign}");
                    LastError = "";
                }
                else LastError = Explain(r, "Couldn't set up saved matches on this device. Try again.");
                Revision++;
                // Copied and cleared before the callbacks run, so a waiter that calls
                // EnsureRegistered again joins a fresh round rather than the list being walked.
                var waiters = registerWaiters.ToArray();
                registerWaiters.Clear();
                foreach (var w in waiters) w(ok);
            }, auth: false));
        }

        // Starting over is one explicit editor action: erase the
        // old bearer and register anew, which mints a fresh callsign. It
        // never mints from nothing while a matches screen is showing.
        public void StartFresh(Action<bool> done)
        {
            // Persisted credentials go first, then everything that belonged to the old identity,
            // and only then does a new registration begin.
            MM2FriendStore.ClearCredentials();
            credentials = default;
            Revoked = false;
            Matches.Clear(); Invites.Clear();
            MatchesLoaded = InvitesLoaded = false;
            AdvertisedVersion.Clear();
            CloseLive();
            EnsureRegistered(done);
        }

        // --- moving devices -----------------------------------
        public void RequestTransferCode(Action<string, long, string> done)
        {
            // The callback always receives (code, expiresAt, message); the code is null whenever
            // the message is non-empty.
            if (!Registered) { done(null, 0, "This device has no saved matches to move."); return; }
            Request("POST", "/v4/me/transfer", new Dictionary<string, object>(), r =>
            {
                string code = r.Ok ? MM2FriendJson.Str(r.Json, "code") : null;
                // A 2xx without a code still counts as failure and gets an explained message.
                done(string.IsNullOrEmpty(code) ? null : code,
                    MM2FriendJson.Long(r.Json, "expiresAt", 0),
                    string.IsNullOrEmpty(code) ? Explain(r, "Couldn't make a code. Try again.") : "");
            });
        }

        // Groups of four so a spoken or photographed code stays readable.
        public static string NormalizeTransferCode(string typed)
        {
            // Uppercases, then keeps only ASCII letters and digits; exactly eight must remain. For
            // example "ab12 cd-34" becomes "AB12-CD34", while seven or nine characters give null.
            if (typed == null) return null;
            var s = new StringBuilder();
            foreach (char ch in typed.ToUpperInvariant())
            {
                if ((ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9')) s.Append(ch);
            }
            return s.Length == 8 ? s.ToString(0, 4) + "-" + s.ToString(4, 4) : null;
        }

        /// <summary>
        /// Standard Base64 rewritten to the URL-safe alphabet with the padding dropped, so 32 bytes
        /// become 43 characters.
        /// </summary>
        public static string Base64Url(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        public static byte[] FromBase64Url(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string s = text.Replace('-', '+').Replace('_', '/');
            // Restores the dropped padding: a 43-character input gets (4 − 3) % 4 = 1 '=', while a
            // 44-character input gets none.
            s += new string('=', (4 - s.Length % 4) % 4);
            // Malformed input yields null rather than throwing, which TokenHash relies on.
            try { return Convert.FromBase64String(s); } catch (FormatException) { return null; }
        }
        /// <summary>
        /// Hashes the decoded bytes, not the text, and returns the SHA-256 digest
        /// base64url-encoded. Any token that does not decode to exactly 32 bytes gives null.
        /// </summary>
        public static string TokenHash(string token)
        {
            byte[] raw = FromBase64Url(token);
            if (raw == null || raw.Length != 32) return null; // v4 tokens are exactly 32 bytes
            using (var sha = SHA256.Create()) return Base64Url(sha.ComputeHash(raw));
        }

        /// <summary>
        /// Reads the store on every access rather than caching.
        /// </summary>
        public bool TransferPending => MM2FriendStore.LoadPendingTransfer() != null;

        /// <summary>
        /// Claims another device's identity with a transfer code. The service receives only a hash
        /// of a locally minted token, and the token itself becomes this device's bearer on success.
        /// </summary>
        public void ClaimTransfer(string typedCode, Action<bool, string> done)
        {
            if (!Configured) { done(false, ConfigError); return; }
            // A typed code wins; when it is null or malformed, the code of a stored pending claim
            // is used instead.
            string code = NormalizeTransferCode(typedCode);
            Dictionary<string, object> pending = MM2FriendStore.LoadPendingTransfer();
            if (code == null && pending != null) code = MM2FriendJson.Str(pending, "code");
            if (code == null) { done(false, "Enter the 8-character code from your other device."); return; }
            // One bearer serves every retry of this code, so a lost
            // response can never strand the claim: the same body finds
            // the service's receipt and re-delivers the outcome.
            if (pending == null || MM2FriendJson.Str(pending, "code") != code
                || MM2FriendJson.Str(pending, "base") != ServiceOrigin)
            {
                // 32 random bytes, the exact length TokenHash accepts, so the stored tokenHash is
                // never null.
                var raw = new byte[32];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
                var token = Base64Url(raw);
                pending = new Dictionary<string, object>
                {
                    ["code"] = code, ["token"] = token,
                    ["tokenHash"] = TokenHash(token),
                    ["base"] = ServiceOrigin, ["at"] = MM2FriendTime.NowMs
                };
                // Persisted before sending, so a crash or lost reply leaves the same token and
                // hash for the retry.
                if (!MM2FriendStore.SavePendingTransfer(pending))
                { done(false, "This device couldn't save the move. Try again."); return; }
            }
            // Carries the hash only; the raw token never leaves the device in this request.
            var body = new Dictionary<string, object>
            {
                ["code"] = code, ["tokenHash"] = MM2FriendJson.Str(pending, "tokenHash"),
                ["platform"] = Platform, ["build"] = ClientBuild, ["resolver"] = ResolverVersion
            };
            StartCoroutine(Send("POST", "/v4/devices/transfer", body, r =>
            {
                // A 2xx without a device id falls through to the failure handling below.
                string deviceId = r.Ok ? MM2FriendJson.Str(r.Json, "deviceId") : "";
                if (deviceId.Length > 0)
                {
                    // The bearer is the locally minted token from the pending claim, not anything
                    // in the reply.
                    credentials = new MM2FriendStore.Credentials
                    {
                        DeviceId = deviceId, Token = MM2FriendJson.Str(pending, "token"),
                        Callsign = MM2FriendJson.Str(r.Json, "callsign"), Base = ServiceOrigin
                    };
                    // Local matches, invites, advertised versions and the socket all belonged to
                    // the previous identity, so they are reset before the refresh. The claim is
                    // kept until the credentials are stored, so a later launch can claim again.
                    if (MM2FriendStore.SaveCredentials(credentials)) MM2FriendStore.ClearPendingTransfer();
                    // Reset after the new credentials are in place, so the refresh below loads the
                    // new identity's matches.
                    Revoked = false;
                    Matches.Clear(); Invites.Clear();
                    MatchesLoaded = InvitesLoaded = false;
                    AdvertisedVersion.Clear();
                    CloseLive();
                    Note("transfer claimed callsign=" + credentials.Callsign);
                    Revision++;
                    // Runs without a callback; Revision bumps tell the menu when the list arrives.
                    RefreshMatches(null);
                    done(true, "");
                    return;
                }
                // Only unreachable-service outcomes keep the pending claim for another attempt.
                if (r.Network || r.Code >= 500)
                { done(false, "Can't reach Moon Mail right now. Your code is kept; try again."); return; }
                // Exactly one outcome per code, so it is unusable from
                // here: nothing about the error is something a retry fixes.
                MM2FriendStore.ClearPendingTransfer();
                // The message is picked by the error string first, then by a 429, and otherwise
                // defaults to invalid or expired.
                done(false, r.Error == "transfer_used" ? "That code was already used."
                    : r.Code == 429 ? "Too many tries just now. Wait a moment and try again."
                    : "That code isn't valid or has expired.");
            }, auth: false));
        }

        // --- /v4/me ---------------------------------------------------
        public void RefreshMe(Action<Response> done = null)
        {
            // Answers null without a request when unregistered, so callers must accept a null
            // Response.
            if (!Registered) { done?.Invoke(null); return; }
            Request("GET", "/v4/me", null, r =>
            {
                if (r.Ok)
                {
                    var cs = MM2FriendJson.Str(r.Json, "callsign");
                    // A server-side callsign change is adopted and persisted; an empty one is
                    // ignored.
                    if (!string.IsNullOrEmpty(cs) && cs != credentials.Callsign)
                    {
                        credentials.Callsign = cs;
                        MM2FriendStore.SaveCredentials(credentials);
                    }
                    // Keeps the previous count when the field is missing.
                    UnreadInbox = MM2FriendJson.Int(r.Json, "unreadInbox", UnreadInbox);
                    Revision++;
                }
                done?.Invoke(r);
            });
        }

        // --- matches: refresh, paginate, own everything -------------

        readonly List<Action<bool>> matchesWaiters = new List<Action<bool>>();

        /// <summary>
        /// Coalesces refreshes: a call during a load flags a rerun and queues its callback, and
        /// LoadMatches starts one more load after finishing.
        /// </summary>
        public void RefreshMatches(Action<bool> done = null)
        {
            if (!Registered) { done?.Invoke(false); return; }
            if (MatchesLoading) { matchesAgain = true; if (done != null) matchesWaiters.Add(done); return; }
            MatchesLoading = true;
            // Stamped here so Update's poll interval counts from any refresh, including ones the
            // UI started.
            lastMatchesRequest = Time.unscaledTime;
            StartCoroutine(LoadMatches(done));
        }

        bool matchesAgain;

        /// <summary>
        /// Builds the full list into a local buffer across pages; Matches is replaced only when
        /// every page succeeded.
        /// </summary>
        IEnumerator LoadMatches(Action<bool> done)
        {
            var rows = new List<MM2FriendMatchSummary>();
            var indexById = new Dictionary<string, int>();
            string cursor = null;
            Response last = null;
            bool ok = false;
            int pages = 0;
            while (true)
            {
                Response page = null;
                var path = "/v4/me/matches?limit=" + MatchesPageSize
                    + (cursor != null ? "&cursor=" + Uri.EscapeDataString(cursor) : "");
                // Runs Send as a nested coroutine; its callback fills page before the loop
                // continues.
                yield return Send("GET", path, null, x => page = x);
                last = page; pages++;
                // Any failed page abandons the whole load, discarding rows already gathered, so a
                // partial list is never shown.
                if (page == null || !page.Ok) break;
                // Accepts a bare array or an object holding "items" or "matches".
                var items = page.Json as List<object> ?? MM2FriendJson.Arr(page.Json, "items") ?? MM2FriendJson.Arr(page.Json, "matches");
                if (items != null) foreach (var it in items) MergeRow(rows, indexById, MM2FriendMatchSummary.From(it));
                // A bare array carries no cursor, so it is always the last page.
                string next = page.Json is List<object> ? "" : MM2FriendJson.Str(page.Json, "next");
                if (string.IsNullOrEmpty(next) || pages >= MatchesMaxPages)
                {
                    ok = true;
                    // Set only when the page cap, not the service, ended the walk.
                    MatchesTruncated = !string.IsNullOrEmpty(next);
                    break;
                }
                cursor = next;
            }
            MatchesLoading = false;
            if (ok)
            {
                // Ascending Group first, then newest UpdatedAt first. Equal timestamps fall back
                // to an ordinal id comparison, so the order is stable between refreshes.
                rows.Sort((a, b) =>
                {
                    int g = a.Group.CompareTo(b.Group);
                    if (g != 0) return g;
                    if (a.UpdatedAt == b.UpdatedAt) return string.CompareOrdinal(a.Id, b.Id);
                    return MM2FriendTime.ToMs(b.UpdatedAt).CompareTo(MM2FriendTime.ToMs(a.UpdatedAt));
                });
                Matches.Clear(); Matches.AddRange(rows);
                // Every listed version is recorded, so the badge compares later rows against what
                // this process has now seen.
                foreach (var m in rows) Advertise(m.Id, m.Version);
                MatchesLoaded = true;
                MatchesAtMs = MM2FriendTime.NowMs;
                MatchesPages = pages;
                LastError = "";
                // A non-empty list means saved matches are in use, which allows the live socket.
                if (rows.Count > 0) MarkSavedInUse();
            }
            else if (last == null || !last.Network || !MatchesLoaded)
                LastError = Explain(last, "Couldn't load your matches.");
            Revision++;
            // Waiters exist only if a rerun was flagged, so they are captured together and cleared
            // before anything else runs.
            var again = matchesAgain ? new List<Action<bool>>(matchesWaiters) : null;
            matchesAgain = false;
            matchesWaiters.Clear();
            // The original caller hears this load's result before any rerun begins.
            done?.Invoke(ok);
            // The rerun fans its single result out to every queued callback, or passes null when
            // none were queued.
            if (again != null) RefreshMatches(again.Count == 0 ? null : (Action<bool>)(x => { foreach (var w in again) w(x); }));
        }

        // An `updated` event's row merges into the known page rows the
        // same way, version-ordered and idempotent on duplicates.
        public static void MergeRow(List<MM2FriendMatchSummary> rows, Dictionary<string, int> indexById, MM2FriendMatchSummary s)
        {
            // Rows without an id are dropped, since indexById could not track them.
            if (s == null || string.IsNullOrEmpty(s.Id)) return;
            if (indexById.TryGetValue(s.Id, out int i))
            {
                var cur = rows[i];
                if (s.Version > cur.Version || (s.Version == cur.Version && MM2FriendTime.ToMs(s.UpdatedAt) > MM2FriendTime.ToMs(cur.UpdatedAt))) rows[i] = s;
            }
            else { indexById[s.Id] = rows.Count; rows.Add(s); }
        }

        // --- invites --------------------------------------------------
        public void RefreshInvites(Action<bool> done = null)
        {
            // Stamps lastInvitesRequest even when the request fails.
            if (!Registered) { done?.Invoke(false); return; }
            lastInvitesRequest = Time.unscaledTime;
            Request("GET", "/v4/me/invites", null, r =>
            {
                if (r.Ok)
                {
                    var list = r.Json as List<object> ?? MM2FriendJson.Arr(r.Json, "invites") ?? MM2FriendJson.Arr(r.Json, "items");
                    Invites.Clear();
                    // Only rows with an empty or "open" status are kept.
                    if (list != null) foreach (var x in list) { var i = MM2FriendInvite.From(x); if (i != null && (i.Status == "" || i.Status == "open")) Invites.Add(i); }
                    InvitesLoaded = true;
                }
                // Bumped even on failure, when Invites is left as it was, so waiters still wake.
                Revision++;
                done?.Invoke(r.Ok);
            });
        }

        /// <summary>
        /// Only raises a version: advertising 3 after 5 is ignored. Revision moves only when
        /// something actually changed.
        /// </summary>
        public void Advertise(string matchId, int version)
        {
            if (string.IsNullOrEmpty(matchId)) return;
            if (!AdvertisedVersion.TryGetValue(matchId, out int old) || version > old)
            { AdvertisedVersion[matchId] = version; Revision++; }
        }
        /// <summary>
        /// Returns -1 for a null or never-advertised id, below any real version.
        /// </summary>
        public int Advertised(string matchId) => matchId != null && AdvertisedVersion.TryGetValue(matchId, out int v) ? v : -1;

        /// <summary>
        /// Registers first if needed, so making an invite can be the action that creates this
        /// device's credential.
        /// </summary>
        public void CreateInvite(Action<MM2FriendInvite, string> done)
        {
            EnsureRegistered(ok =>
            {
                if (!ok) { done(null, LastError); return; }
                Request("POST", "/v4/invites", new Dictionary<string, object> { ["consent"] = true }, r =>
                {
                    var inv = r.Ok ? MM2FriendInvite.From(r.Json) : null;
                    if (inv != null)
                    {
                        // Removed then inserted at the front, so a repeated create never
                        // duplicates a row and the newest invite shows first.
                        Invites.RemoveAll(i => i.Id == inv.Id);
                        Invites.Insert(0, inv);
                        Revision++;
                        Note("invite created");
                        // Making an invite counts as intentional use, which lifts the online-only
                        // posture and allows the live socket.
                        MarkSavedInUse();
                    }
                    done(inv, inv != null ? "" : Explain(r, "Couldn't make an invite. Try again."));
                });
            });
        }
        public void RevokeInvite(string id, Action<bool, string> done)
        {
            // A 404 counts as success, since the invite is already gone.
            Request("DELETE", "/v4/invites/" + Uri.EscapeDataString(id), null, r =>
            {
                bool ok = r.Ok || r.Code == 404;
                // A claimed invite is also removed locally, although the caller still receives a
                // failure with an explanation.
                if (ok || r.Error == "invite_claimed")
                {
                    Invites.RemoveAll(i => i.Id == id);
                    Revision++;
                }
                done?.Invoke(ok, ok ? "" : Explain(r, "Couldn't cancel that invite."));
                // A claim can land between the list fetch and the revoke —
                // refresh so the surfaced match appears now.
                if (r.Error == "invite_claimed") RefreshMatches();
            });
        }

        // Public invite detail: shows who is inviting, without a
        // device and without a moment of the match.
        public void GetInvite(string id, Action<MM2FriendInviteInfo, string> done)
        {
            // A visitor without credentials can read the invite; the bearer is attached only when
            // this device is registered at the time of the call.
            StartCoroutine(Send("GET", "/v4/invites/" + Uri.EscapeDataString(id), null, r =>
            {
                var info = r.Ok ? MM2FriendInviteInfo.From(id, r.Json) : null;
                // Gone, conflicting or expired invites (404, 409, 410) become an "unavailable"
                // info rather than an error.
                if (info == null && (r.Code == 404 || r.Code == 409 || r.Code == 410))
                    info = new MM2FriendInviteInfo { Id = id, Status = "unavailable" };
                done(info, info != null ? "" : Explain(r, "Couldn't open that invite."));
            }, auth: Registered)); // works without a device: it's how a visitor reads it
        }

        // Accepting mints this device's credential if it has none.
        public void AcceptInvite(string id, Action<string, string> done)
        {
            // Registers first if needed, so accepting can mint this device's credential.
            EnsureRegistered(ok =>
            {
                if (!ok) { done(null, LastError); return; }
                Request("POST", "/v4/invites/" + Uri.EscapeDataString(id) + "/accept",
                    new Dictionary<string, object> { ["accept"] = true }, r =>
                {
                    string matchId = r.Ok ? MM2FriendJson.Str(r.Json, "matchId") : null;
                    if (!string.IsNullOrEmpty(matchId))
                    {
                        Note("invite accepted");
                        // Accepting counts as intentional use, so the live socket may follow.
                        MarkSavedInUse();
                        RefreshMatches();
                    }
                    done(string.IsNullOrEmpty(matchId) ? null : matchId,
                        string.IsNullOrEmpty(matchId) ? Explain(r, "Couldn't accept that invite.") : "");
                });
            });
        }

        // --- one match: recovery, moves, turn tokens -----------------
        public void GetMatch(string id, Action<MM2FriendMatch, Response> done)
        {
            Request("GET", "/v4/matches/" + Uri.EscapeDataString(id), null, r =>
            {
                // The match is read from the reply's "match" object; anything else gives null.
                var m = r.Ok ? MM2FriendMatch.From(MM2FriendJson.Obj(r.Json, "match")) : null;
                if (m != null) Advertise(m.Id, m.Version);
                done(m, r);
            });
        }

        /// <summary>
        /// A flattened view of a turn reply; Raw keeps the full Response for callers that need
        /// more.
        /// </summary>
        public sealed class TurnResult
        {
            public bool Ok, Duplicate, Network;
            public int Code;
            public string Error = "", Reason = "";
            public int Version;
            public Dictionary<string, object> Outcome;
            public MM2FriendMatch Match;
            public Response Raw;
        }

        // Sends one committed command with its persisted idempotency key.
        // The caller journals first; `entry` is the journal record and
        // carries the command exactly as it will be resent.
        public void SubmitTurn(string matchId, Dictionary<string, object> entry, Action<TurnResult> done)
        {
            var body = new Dictionary<string, object>
            {
                ["commandId"] = MM2FriendJson.Str(entry, "commandId"),
                ["baseVersion"] = MM2FriendJson.Int(entry, "baseVersion"),
                ["turn"] = MM2FriendJson.Int(entry, "turn"),
                ["unit"] = MM2FriendJson.Int(entry, "unit"),
                ["command"] = MM2FriendJson.Obj(entry, "command")
            };
            Request("POST", "/v4/matches/" + Uri.EscapeDataString(matchId) + "/turns", body, r =>
            {
                var res = new TurnResult
                {
                    Ok = r.Ok, Code = r.Code, Network = r.Network, Error = r.Error, Raw = r,
                    Duplicate = MM2FriendJson.Bool(r.Json, "duplicate"),
                    Version = MM2FriendJson.Int(r.Json, "version"),
                    Reason = MM2FriendJson.Str(r.Json, "reason"),
                    Outcome = MM2FriendJson.Obj(r.Json, "outcome"),
                    Match = MM2FriendMatch.From(MM2FriendJson.Obj(r.Json, "match"))
                };
                // A returned match snapshot raises the advertised version immediately.
                if (res.Match != null) Advertise(res.Match.Id, res.Match.Version);
                // Traces the first eight characters of the command id; Math.Min covers shorter
                // ids.
                Note($"turn {MM2FriendJson.Str(entry, "commandId").Substring(0, Math.Min(8, MM2FriendJson.Str(entry, "commandId").Length))} -> {r.Code}{(res.Duplicate ? " duplicate" : "")}{(res.Reason.Length > 0 ? " " + res.Reason : "")}{(r.Error.Length > 0 && !r.Ok ? " " + r.Error : "")}");
                done(res);
            });
        }

        // A match has to be open when the command arrives (sending
        // open is what removes it from a resignation line), and
        // seen confirms that the player saw it.
        public void Seen(string matchId, int version)
        {
            // Skipped silently for an empty id or an unregistered device.
            if (!Registered || string.IsNullOrEmpty(matchId)) return;
            Request("POST", "/v4/matches/" + Uri.EscapeDataString(matchId) + "/seen",
                new Dictionary<string, object> { ["version"] = version }, r =>
            {
                // Once the request completes, a row loses Unseen only if the acknowledged version
                // is at least its own; a frame that raised the version meanwhile keeps the row
                // unseen.
                foreach (var m in Matches) if (m.Id == matchId && version >= m.Version) m.Unseen = false;
                Revision++;
            });
        }
        public void Rematch(string matchId, bool want, Action<Response> done)
        {
            Request("POST", "/v4/matches/" + Uri.EscapeDataString(matchId) + "/rematch",
                new Dictionary<string, object> { ["want"] = want }, r =>
            {
                // Only an accepted rematch refreshes the list.
                if (r.Ok) RefreshMatches();
                done?.Invoke(r);
            });
        }
        public void Resign(string matchId, Action<Response> done)
        {
            Request("POST", "/v4/matches/" + Uri.EscapeDataString(matchId) + "/resign",
                new Dictionary<string, object> { ["confirm"] = true }, r =>
            {
                // match_over also triggers a refresh, since the local row is then out of date.
                if (r.Ok || r.Error == "match_over") RefreshMatches();
                done?.Invoke(r);
            });
        }

        // The Online hello's first-party pickup: a short-lived
        // proof that this device's true v4 Friend matches belong to the
        // account a fresh Online identity redeems.
        public void RoomTicket(Action<string> done)
        {
            // A revoked device gets null without registering again.
            if (!Configured || Revoked) { done(null); return; }
            // Captured before registration, so it records whether this call is the one that
            // creates the credential.
            bool fresh = !Registered;
            EnsureRegistered(ok =>
            {
                if (!ok) { done(null); return; }
                // A brand-new credential is created by Online, not by
                // Matches — keep the transport asleep for it (privacy).
                if (fresh) MarkOnlineOnly(true);
                Request("POST", "/v4/me/room-ticket", new Dictionary<string, object>(), r =>
                {
                    string ticket = r.Ok ? MM2FriendJson.Str(r.Json, "ticket") : "";
                    // A failure of any kind yields null, with no explanation.
                    done(string.IsNullOrEmpty(ticket) ? null : ticket);
                });
            });
        }

        // --- privacy posture: no live bearer for Online alone ---
        // A preference: once the player has an active saved match
        // ("saved matches", not merely a registration) the live socket
        // and its presence follow the app like any first-party feature.
        const string OnlineOnlyPref = "onlineOnly";
        bool onlineOnlyRead;
        bool onlineOnly;
        /// <summary>
        /// Read from the stored preferences once, then served from memory; MarkOnlineOnly keeps the
        /// two in step.
        /// </summary>
        public bool OnlineOnly
        {
            get
            {
                if (!onlineOnlyRead)
                {
                    onlineOnlyRead = true;
                    onlineOnly = MM2FriendJson.Bool(MM2FriendStore.LoadPrefs(), OnlineOnlyPref);
                }
                return onlineOnly;
            }
        }
        void MarkOnlineOnly(bool value)
        {
            // Writes the preferences and the trace only when the value actually changes.
            if (OnlineOnly == value) return;
            onlineOnly = value;
            var p = MM2FriendStore.LoadPrefs();
            if (value) p[OnlineOnlyPref] = true; else p.Remove(OnlineOnlyPref);
            MM2FriendStore.SavePrefs(p);
            Note(value ? "registered for Online rooms only (no live socket until a saved match)"
                       : "saved matches in use (live socket follows the app)");
        }
        // Open and accept are the player showing this use intentionally.
        public void MarkSavedInUse() => MarkOnlineOnly(false);
        /// <summary>
        /// Online-only devices allow the socket only while the overlay has asked for data within
        /// the last two seconds.
        /// </summary>
        bool LiveEligible => !OnlineOnly || SurfaceActive;

        // --- push target ---------------------------------------

        public void PutPush(string provider, string token, string environment, Action<Response> done)
        {
            EnsureRegistered(ok =>
            {
                // Registration failure is reported as a synthetic network-flagged Response, so
                // Explain shows the "can't reach" wording.
                if (!ok) { done?.Invoke(new Response { Network = true, Error = "not_registered" }); return; }
                Request("PUT", "/v4/me/push", new Dictionary<string, object>
                {
                    ["provider"] = provider, ["token"] = token, ["environment"] = environment
                }, r => { Note($"push target {provider}/{environment} -> {r.Code}"); done?.Invoke(r); });
            });
        }
        public void DeletePush(Action<Response> done)
        {
            // Answers null without a request when unregistered.
            if (!Registered) { done?.Invoke(null); return; }
            Request("DELETE", "/v4/me/push", null, done);
        }

        // --- local journal -------------------------------------
        // One unacknowledged command per match at most. An entry is kept
        // until the service acknowledges the same identifier, or proves
        // the base stale on the same version chain (the turn is void).

        public Dictionary<string, object> JournalEntry(string matchId) => MM2FriendJson.Obj(MM2FriendStore.LoadJournal(), matchId);
        /// <summary>
        /// Whole-journal read, modify and write. The entry is keyed by match id, so it replaces any
        /// earlier entry for that match; the result tells whether it reached storage.
        /// </summary>
        public bool Journal(string matchId, Dictionary<string, object> entry)
        {
            var j = MM2FriendStore.LoadJournal();
            j[matchId] = entry;
            bool ok = MM2FriendStore.SaveJournal(j);
            Note($"journal put {matchId} turn={MM2FriendJson.Int(entry, "turn")} persisted={ok}");
            return ok;
        }
        /// <summary>
        /// With a command id, only a matching entry is removed, so the result of an older
        /// submission cannot drop a newer entry; a null id removes unconditionally.
        /// </summary>
        public void Unjournal(string matchId, string commandId)
        {
            var j = MM2FriendStore.LoadJournal();
            var e = MM2FriendJson.Obj(j, matchId);
            if (e == null || (commandId != null && MM2FriendJson.Str(e, "commandId") != commandId)) return;
            j.Remove(matchId);
            MM2FriendStore.SaveJournal(j);
            Note($"journal clear {matchId}");
        }

        // Journaled commands this device cannot prove were acknowledged
        // are re-sent (a lost response must never strand a submitted
        // turn); the service's receipt returns the original result.
        bool resending;
        public int Resends { get; private set; }
        public int ResendDuplicates { get; private set; }
        /// <summary>
        /// Resubmits every journaled turn, one at a time, each awaited before the next. The
        /// resending flag keeps overlapping runs from launch and resume from submitting twice.
        /// </summary>
        public IEnumerator ResendJournal()
        {
            if (resending) yield break;
            resending = true;
            try
            {
                var j = MM2FriendStore.LoadJournal();
                // Walks a copy of the entries, so changes to the journal while a submission is
                // awaited do not disturb the walk.
                foreach (var kv in new List<KeyValuePair<string, object>>(j))
                {
                    // Entries that are not objects are skipped and left in place.
                    if (!(kv.Value is Dictionary<string, object> e)) continue;
                    TurnResult result = null; bool done = false;
                    Resends++;
                    SubmitTurn(kv.Key, e, t => { result = t; done = true; });
                    while (!done) yield return null;
                    // Counts resends the service recognised as already applied.
                    if (result != null && result.Ok && result.Duplicate) ResendDuplicates++;
                    Note($"journal resend -> {(result != null ? result.Code + (result.Duplicate ? " duplicate" : "") : "none")}");
                    ResolveJournal(kv.Key, e, result);
                }
            }
            finally { resending = false; }
        }

        // Reconciliation after a resend.
        public void ResolveJournal(string matchId, Dictionary<string, object> entry, TurnResult t)
        {
            string cid = MM2FriendJson.Str(entry, "commandId");
            // Null, network, 5xx or zero-status results leave the entry for the next resend.
            if (t == null || t.Network || t.Code >= 500 || t.Code == 0) return; // try again later
            if (t.Ok) { Unjournal(matchId, cid); return; }
            if (t.Error == "stale_version")
            {
                // The committed check only chooses the trace wording; the entry is cleared either
                // way.
                bool committed = t.Match != null && t.Match.Last != null && t.Match.Last.CommandId == cid;
                Note($"journal stale {(committed ? "already committed" : "void")}");
                Unjournal(matchId, cid);
            }
            else
                // Any terminal refusal or conflict: never resend blindly.
                Unjournal(matchId, cid);
        }

        // --- presence and live socket ------------------

        public bool AppVisible => focused;
        /// <summary>
        /// Starts true, so the first Update can already want the socket before any focus callback
        /// arrives.
        /// </summary>
        bool focused = true;
        void OnApplicationFocus(bool hasFocus) => SetVisible(hasFocus);
        /// <summary>
        /// On resume the backoff wait is cancelled, and devices using saved matches resend their
        /// journal and refresh matches at once.
        /// </summary>
        void OnApplicationPause(bool paused) { SetVisible(!paused); if (!paused) { liveRetryAt = 0; if (Registered && !OnlineOnly) { StartCoroutine(ResendJournal()); RefreshMatches(); } } }
        public void SetVisible(bool v)
        {
            // With an open socket, a visible frame is sent only when the state differs from the
            // last one sent. Without one, losing visibility posts a hidden presence, unless the
            // device is online-only.
            focused = v;
            if (LiveConnected && v != lastVisibleSent) { live.Send("{\"t\":\"visible\",\"v\":" + (v ? "true" : "false") + "}"); lastVisibleSent = v; }
            if (!LiveConnected && Registered && !OnlineOnly && !v) PostPresence(false);
        }
        void PostPresence(bool visible)
        {
            // Visible posts carry a 60 000 ms ttl and hidden ones 0; the time stamp spaces
            // Update's periodic posts.
            lastPresence = Time.unscaledTime;
            Request("POST", "/v4/me/presence", new Dictionary<string, object> { ["visible"] = visible, ["ttlMs"] = visible ? 60000 : 0 }, null);
        }

        /// <summary>
        /// Only PumpLive creates the transport, and both PumpLive and CloseLive drop it; null means
        /// no socket exists.
        /// </summary>
        MM2OnlineTransport live;
        bool liveReady;
        bool liveWanted;
        bool ticketPending;
        bool lastVisibleSent;
        /// <summary>
        /// Ticket failures and closes double the backoff from 2 s up to 60 s (2, 4, 8, 16, 32, 60);
        /// a successful open resets it to 2 s.
        /// </summary>
        float liveRetryAt, liveBackoff = 2f;
        /// <summary>
        /// Starting far in the past makes the first due check fire at once.
        /// </summary>
        float lastPresence = -100f;
        float lastPing;

        void CloseLive()
        {
            // Exceptions from closing are swallowed, so the reference and status are always reset.
            if (live != null) { try { live.Close("leave"); } catch (Exception) { } live = null; }
            liveReady = false; LiveStatus = "off";
        }

        // How recently the overlay asked for something. Dormant Matches
        // does nothing, so its received events never turn into polling or
        // reconnects (the other half of the privacy posture above).
        public float SurfaceSeenAt { get; private set; } = -100f;
        /// <summary>
        /// The overlay must call this at least every two seconds to stay active.
        /// </summary>
        public void MarkSurfaceVisible() => SurfaceSeenAt = Time.unscaledTime;
        bool SurfaceActive => Time.unscaledTime - SurfaceSeenAt < 2f;
        /// <summary>
        /// Both start far in the past, so the first check treats a refresh as overdue.
        /// </summary>
        float lastMatchesRequest = -100f, lastInvitesRequest = -100f;
        void Update()
        {
            // A device revoked while its socket is open closes the socket here.
            if (!Configured || !Registered) { if (live != null) CloseLive(); return; }
            // Recomputed every frame from focus and eligibility; PumpLive opens or closes the
            // socket to match it.
            liveWanted = focused && LiveEligible;
            PumpLive();
            float now = Time.unscaledTime;
            // Everything below pays attention only to a surface that has
            // recently asked for data, and only while no live socket
            // carries updates and presence.
            if (SurfaceActive && !LiveConnected)
            {
                // Polls only on the interval, counted from the last refresh by any caller.
                if (now - lastMatchesRequest > PollSeconds) RefreshMatches();
                if (focused && now - lastPresence > PresenceSeconds) PostPresence(true);
            }
        }

        /// <summary>
        /// A per-frame state machine: close when unwanted, request a ticket when absent, mark ready
        /// on open, drain frames, back off after a close, and ping.
        /// </summary>
        void PumpLive()
        {
            float now = Time.unscaledTime;
            if (!liveWanted)
            {
                if (live != null)
                {
                    // The server is told the app is hidden before the socket closes, when it is
                    // still ready to send.
                    if (LiveConnected) live.Send("{\"t\":\"visible\",\"v\":false}");
                    CloseLive();
                }
                return;
            }
            if (live == null)
            {
                // At most one ticket request is in flight, and none is made before the backoff
                // expires.
                if (ticketPending || now < liveRetryAt) return;
                ticketPending = true;
                LiveStatus = "ticket";
                Request("POST", "/v4/me/live-ticket", new Dictionary<string, object>(), r =>
                {
                    ticketPending = false;
                    string ticket = r.Ok ? MM2FriendJson.Str(r.Json, "ticket") : "";
                    // An empty ticket, from failure or a 2xx without one, backs off like a dropped
                    // socket.
                    if (string.IsNullOrEmpty(ticket))
                    {
                        LiveStatus = "unavailable " + r.Code;
                        liveRetryAt = Time.unscaledTime + liveBackoff;
                        liveBackoff = Mathf.Min(60f, liveBackoff * 2f);
                        return;
                    }
                    live = new MM2OnlineTransport();
                    liveReady = false;
                    LiveStatus = "connecting";
                    live.Start(MM2FriendConfig.LiveEndpoint(Base, ticket), TimeSpan.FromSeconds(8));
                });
                return;
            }
            if (live.State == MM2OnlineTransport.Phase.Open && !liveReady)
            {
                // Runs once per transport: liveReady gates it, and the backoff resets only here.
                liveReady = true; liveBackoff = 2f;
                LiveStatus = "open";
                lastPing = now;
                live.Send("{\"t\":\"visible\",\"v\":" + (focused ? "true" : "false") + "}");
                lastVisibleSent = focused;
                Note("live open");
                // Realtime is an enhancement: on (re)open, reconcile from
                // HTTP so a dropped frame never hides a turn.
                RefreshMatches();
                Revision++;
            }
            while (live != null && live.TryReceive(out var payload)) Frame(payload);
            // A closed transport is dropped, and the next ticket request waits for the doubled
            // backoff.
            if (live != null && live.State == MM2OnlineTransport.Phase.Closed)
            {
                Note("live closed " + live.CloseReason);
                live = null; liveReady = false;
                LiveStatus = "retrying";
                liveRetryAt = now + liveBackoff;
                liveBackoff = Mathf.Min(60f, liveBackoff * 2f);
                Revision++;
                return;
            }
            // Pings only after the ready step, spaced from the open or the previous ping.
            if (live != null && liveReady && now - lastPing > PingSeconds)
            {
                lastPing = now;
                live.Send("{\"t\":\"ping\"}");
            }
        }

        public string LastFrame { get; private set; } = "";
        void Frame(string json)
        {
            // Frames that do not parse to an object, or that have an unknown type, are ignored.
            var m = MM2FriendJson.Object(json);
            if (m == null) return;
            string t = MM2FriendJson.Str(m, "t");
            if (t == "match")
            {
                string id = MM2FriendJson.Str(m, "id");
                int v = MM2FriendJson.Int(m, "version");
                LastFrame = $"match {id} v{v}{(MM2FriendJson.Bool(m, "yourTurn") ? " yourTurn" : "")}";
                // Advertises first, so the badge sees the new version even when the row is not yet
                // listed.
                Advertise(id, v);
                bool found = false;
                foreach (var row in Matches)
                {
                    if (row.Id != id) continue;
                    found = true;
                    // Missing fields keep the row's current values.
                    row.YourTurn = MM2FriendJson.Bool(m, "yourTurn", row.YourTurn);
                    row.Phase = MM2FriendJson.Str(m, "phase", row.Phase);
                    row.Winner = MM2FriendJson.Int(m, "winner", row.Winner);
                    // Only a higher version marks the row unseen and stamps UpdatedAt with local
                    // time. An equal or older frame can still update yourTurn, phase and winner.
                    if (v > row.Version) { row.Version = v; row.Unseen = true; row.UpdatedAt = MM2FriendTime.NowMs; }
                }
                // Refreshes when the match is not listed, or when a load is in flight that may
                // have been read before this frame; the in-flight case becomes a rerun.
                if (!found || MatchesLoading) RefreshMatches();
                // Notified for every match frame, whether or not the row was listed.
                MM2FriendNotify.LiveTurn(id, MM2FriendJson.Bool(m, "yourTurn"), MM2FriendJson.Str(m, "phase"));
                Revision++;
                return;
            }
            // An inbox frame updates the unread count, keeping the old value when the field is
            // missing, and asks an in-flight load to run again.
            if (t == "inbox") { UnreadInbox = MM2FriendJson.Int(m, "unread", UnreadInbox); if (MatchesLoading) RefreshMatches(); Revision++; }
        }
    }
}
