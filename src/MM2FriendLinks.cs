/*
 * Extracts friend invite ids from links and typed text, and builds app links from ids. ValidId
 * defines an acceptable id. Parse tries fixed link prefixes through Tail and falls back to a
 * friend query parameter. ParseTyped lowercases the scheme and host of a pasted link before
 * calling Parse, or accepts a bare id.
 */
using System;

namespace Moonmail2
{
    public static class MM2FriendLinks
    {
        public const int MinIdLength = 8;
        public const int MaxIdLength = 64;

        /// <summary>
        /// An id is 8 to 64 characters, each an ASCII letter, digit, '-' or '_'.
        /// </summary>
        public static bool ValidId(string id)
        {
            if (id == null || id.Length < MinIdLength || id.Length > MaxIdLength) return false;
            foreach (var c in id)
            {
                var legal = (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                            || c == '-' || c == '_';
                if (!legal) return false;
            }
            return true;
        }

        static string Tail(string raw, string prefix)
        {
            if (!raw.StartsWith(prefix, StringComparison.Ordinal)) return null;
            var tail = raw.Substring(prefix.Length);
            // Drop any query or fragment; extra path segments fail the id check.
            var cut = tail.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) tail = tail.Substring(0, cut);
            if (tail.EndsWith("/", StringComparison.Ordinal)) tail = tail.Substring(0, tail.Length - 1);
            return ValidId(tail) ? tail : null;
        }

        /// <summary>Accepts the app scheme, the public link / service path forms,
        /// and any http(s) link carrying a friend query.</summary>
        public static string Parse(string raw, string serviceOrigin)
        {
            if (string.IsNullOrEmpty(raw) || raw.Length > 512) return null;
            // Any space, control or non-ASCII character rejects the whole link, as does a length
            // over 512.
            foreach (var c in raw) if (c < '!' || c > '~') return null;
            // Prefix checks are ordinal and case-sensitive, tried app scheme first, then the
            // public link, then the service origin.
            var id = Tail(raw, MM2FriendConfig.AppScheme) ?? Tail(raw, MM2FriendConfig.PublicLinkOrigin + "/f/");
            if (id == null && !string.IsNullOrEmpty(serviceOrigin))
                id = Tail(raw, serviceOrigin.TrimEnd('/') + "/f/");
            if (id != null) return id;
            var q = raw.IndexOf('?');
            // The query fallback ignores the host; the first friend parameter carrying a valid id
            // wins.
            if (q >= 0 && (raw.StartsWith("https://", StringComparison.Ordinal) || raw.StartsWith("http://", StringComparison.Ordinal)))
            {
                var query = raw.Substring(q + 1);
                var hash = query.IndexOf('#');
                if (hash >= 0) query = query.Substring(0, hash);
                foreach (var param in query.Split('&'))
                    if (param.StartsWith("friend=", StringComparison.Ordinal) && ValidId(param.Substring(7)))
                        return param.Substring(7);
            }
            return null;
        }

        public static string ParseTyped(string typed, string serviceOrigin)
        {
            if (typed == null) return null;
            var s = typed.Trim();
            if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || s.StartsWith("moonmail://", StringComparison.OrdinalIgnoreCase))
            {
                var schemeEnd = s.IndexOf("://", StringComparison.Ordinal);
                // The host ends at the first '/', '?' or '#'; only the host is lowercased.
                var slash = s.IndexOfAny(new[] { '/', '?', '#' }, schemeEnd + 3);
                var normalized = slash < 0 ? s.ToLowerInvariant() : s.Substring(0, slash).ToLowerInvariant() + s.Substring(slash);
                return Parse(normalized, serviceOrigin);
            }
            // Text without a recognized scheme must itself be a valid id after trimming.
            return ValidId(s) ? s : null;
        }

        /// <summary>
        /// An invalid id gives null rather than a malformed link.
        /// </summary>
        public static string AppLink(string id) => ValidId(id) ? MM2FriendConfig.AppScheme + id : null;
    }
}
