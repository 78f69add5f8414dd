/*
 * Works out the saved-match service origin once, caches it, and builds request and live-socket
 * addresses from it. TryGetBase reads the baked address from a resource on its first call and, in
 * a test build, may swap in a launch or saved override. It checks the chosen address with Validate
 * and caches either the Uri or an error message. Reset clears that cache so the next call resolves
 * again. Origin, Endpoint and LiveEndpoint derive addresses from the resolved base.
 */
using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// The service origin comes from the "base" field of the MM2FriendService
    /// resource. A test build (one whose baked address is http://) also honors,
    /// in order, the launch argument, MOONMAIL_FRIEND_URL, and the saved override.
    /// </summary>
    public static class MM2FriendConfig
    {
        public const string ResourceName = "MM2FriendService";
        public const string Argument = "--mm2-friend-service";
        public const string LegacyArgument = "--mm2-friend-base=";
        public const string EnvironmentVariable = "MOONMAIL_FRIEND_URL";
        public const string AndroidExtra = "mm2_friend_service";
        public const string WebParam = "friendService";
        public const string OverridePref = "serviceOverride";
        public const string PublicLinkOrigin = "https://link.game.example";
        public const string AppScheme = "moonmail://friend/";

        /// <summary>
        /// Shared cache filled by TryGetBase; cached stays null whenever cachedError holds the
        /// reason.
        /// </summary>
        static Uri cached;
        static string cachedError;
        static bool resolved;
        public static string Baked { get; private set; } = "";
        public static string Source { get; private set; } = "build";
        /// <summary>
        /// Reads Baked, which stays empty until TryGetBase has run, so this is false before the
        /// first resolution.
        /// </summary>
        public static bool TestBuild => Baked.StartsWith("http://", StringComparison.Ordinal);

        public static bool TryGetBase(out Uri uri, out string error)
        {
            if (!resolved)
            {
                // Set before any work, so the result, success or error, is computed only once
                // until Reset is called.
                resolved = true;
                var asset = Resources.Load<TextAsset>(ResourceName);
                // A missing resource and a missing "base" key both leave Baked empty, which later
                // yields the not-set-up error.
                Baked = asset != null ? MM2FriendJson.Str(MM2FriendJson.Parse(asset.text), "base", "") : "";
                var chosen = Baked;
                Source = "build";
                if (TestBuild)
                {
                    var launch = LaunchOverride();
                    if (!string.IsNullOrEmpty(launch) && Validate(launch, out var parsed, out _))
                    {
                        chosen = Origin(parsed);
                        Source = "launch";
                        // The accepted launch value is persisted as the saved override, so a later
                        // launch without the argument still resolves through the saved branch.
                        var prefs = MM2FriendStore.LoadPrefs();
                        prefs[OverridePref] = chosen;
                        MM2FriendStore.SavePrefs(prefs);
                    }
                    else
                    {
                        // Only read when no valid launch value exists, and the stored text still
                        // has to pass Validate before it is used.
                        var saved = MM2FriendJson.Str(MM2FriendStore.LoadPrefs(), OverridePref, "");
                        if (saved.Length > 0 && Validate(saved, out var savedUri, out _))
                        {
                            chosen = Origin(savedUri);
                            Source = "saved";
                        }
                    }
                }
                if (string.IsNullOrEmpty(chosen))
                {
                    cachedError = "Saved matches aren't set up in this build.";
                }
                else if (!Validate(chosen, out cached, out cachedError))
                {
                    cached = null;
                }
            }
            // On success error is the empty string; on failure uri is null and error carries the
            // cached message.
            uri = cached;
            error = cachedError ?? "";
            return uri != null;
        }

        static string LaunchOverride()
        {
            string value = null;
            try
            {
                var args = MM2LaunchArgs.All;
                for (var i = 0; i < args.Length; i++)
                {
                    var arg = args[i];
                    // Later arguments overwrite earlier ones, so the last matching form wins; a
                    // bare flag in last position has no value and is ignored.
                    if (arg == Argument && i + 1 < args.Length) value = args[i + 1];
                    else if (arg != null && arg.StartsWith(Argument + "=", StringComparison.Ordinal))
                        value = arg.Substring(Argument.Length + 1);
                    else if (arg != null && arg.StartsWith(LegacyArgument, StringComparison.Ordinal))
                        value = arg.Substring(LegacyArgument.Length);
                }
                // The environment variable is only read when no argument supplied a value; an
                // exception while reading either source gives null.
                if (string.IsNullOrEmpty(value))
                    value = Environment.GetEnvironmentVariable(EnvironmentVariable);
            }
            catch (Exception) { value = null; }
            return value;
        }
        public static void Reset() { resolved = false; cached = null; cachedError = null; Baked = ""; Source = "build"; }

        /// <summary>https or http, no credentials, no path/query/fragment, and
        /// never a placeholder host.</summary>
        public static bool Validate(string text, out Uri uri, out string error)
        {
            uri = null;
            error = "";
            if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var parsed))
            { error = "The saved-match service address is not a valid URL."; return false; }
            if (parsed.Scheme != "https" && parsed.Scheme != "http")
            { error = "The saved-match service must use https:// (http:// only in test builds)."; return false; }
            if (!string.IsNullOrEmpty(parsed.UserInfo) || !string.IsNullOrEmpty(parsed.Query)
                || !string.IsNullOrEmpty(parsed.Fragment) || (parsed.AbsolutePath != "/" && parsed.AbsolutePath.Length > 0))
            { error = "The saved-match service address must be a bare origin."; return false; }
            if (parsed.Host.IndexOf("REPLACE-WITH", StringComparison.OrdinalIgnoreCase) >= 0)
            { error = "Saved matches aren't set up in this build (placeholder address)."; return false; }
            uri = parsed;
            return true;
        }

        /// <summary>
        /// Resolves pathAndQuery against the base, so a leading slash replaces any base path.
        /// </summary>
        public static Uri Endpoint(Uri baseUri, string pathAndQuery) => new Uri(baseUri, pathAndQuery);
        public static Uri LiveEndpoint(Uri baseUri, string ticket)
        {
            var builder = new UriBuilder(baseUri)
            {
                Scheme = baseUri.Scheme == "https" ? "wss" : "ws",
                Path = "/v4/me/live",
                Query = "ticket=" + Uri.EscapeDataString(ticket ?? "")
            };
            // With a default port the builder is told to omit it, so the ws or wss address carries
            // no explicit port number.
            if (baseUri.IsDefaultPort) builder.Port = -1;
            return builder.Uri;
        }
        /// <summary>Scheme, host and port, without a trailing slash.</summary>
        public static string Origin(Uri u) => u == null ? "" : u.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }
}
