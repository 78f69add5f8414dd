using System;
using System.Text;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// One room frame as received. Field names are the JSON keys. The -1 defaults make a missing
    /// seat, unit or cell fail the range checks, as SavedWire does.
    /// </summary>
    [Serializable]
    public sealed class MM2OnlineWire
    {
        public string t = "";
        public int protocol;
        public int build;
        public int capacity;
        public int seat = -1;
        public string code = "";
        public bool open;
        public string message = "";
        public string reason = "";
        public string phase = "";
        public int players;
        public bool locked;
        public MM2OnlineParticipant[] participants;
        public int[] owners;
        public int revision;
        public bool canStart;
        public bool rematch;
        public int match;
        public int seed = -1;
        public int first = -1;
        public int turn;
        public int unit = -1;
        public int side = -1;
        public int aliveMask;
        public int[] crewA;
        public int[] crewB;
        public int owner = -1;
        public string arena = "";
        public int terrain = -1;
        public int from = -1;
        public int by = -1;
        public int seq;
        public string k = "";
        public int[] f;
        public int[] i;
        public int next;
        public int over;
    }

    [Serializable]
    public sealed class MM2OnlineParticipant
    {
        public int seat = -1;
        public int team = -1;
        public bool ready;
    }

    /// <summary>
    /// Room frames: one JSON object per text message, its type in "t". Numbers go out as plain
    /// integers so float bits and signed values cross unchanged.
    /// </summary>
    public static class MM2OnlineProtocol
    {
        public const int Build = 93;

        // Null for anything unusable; unknown types are kept and ignored by the session.
        public static MM2OnlineWire Parse(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            MM2OnlineWire w;
            try { w = JsonUtility.FromJson<MM2OnlineWire>(json); }
            catch (Exception) { return null; }
            return w == null || string.IsNullOrEmpty(w.t) ? null : w;
        }

        public static string Hello(int build) => "{\"t\":\"hello\",\"build\":" + build + "}";

        public static string Ping(int n) => "{\"t\":\"ping\",\"n\":" + n + "}";

        public static string StartMatch(int revision, string avoidArena, MM2TerrainKind avoidTerrain)
            => "{\"t\":\"start\",\"revision\":" + revision + ",\"avoidArena\":" + Str(avoidArena)
                + ",\"avoidTerrain\":" + (int)avoidTerrain + "}";

        public static string Teams(int[] owners) => "{\"t\":\"teams\",\"owners\":" + Ints(owners) + "}";

        public static string Done(int match) => "{\"t\":\"done\",\"match\":" + match + "}";

        public static string Rematch(int match) => "{\"t\":\"rematch\",\"match\":" + match + "}";

        public static string Act(string kind, int seq, int turn, int[] f, int[] i, int next, int side,
            int over, int unit, int match)
            => "{\"t\":\"act\",\"k\":" + Str(kind) + ",\"seq\":" + seq + ",\"turn\":" + turn
                + ",\"f\":" + Ints(f) + ",\"i\":" + Ints(i) + ",\"next\":" + next + ",\"side\":" + side
                + ",\"over\":" + over + ",\"unit\":" + unit + ",\"match\":" + match + "}";

        // A null array goes out as [] because the service never expects null.
        static string Ints(int[] values)
        {
            if (values == null || values.Length == 0) return "[]";
            var b = new StringBuilder("[");
            for (int n = 0; n < values.Length; n++) { if (n > 0) b.Append(','); b.Append(values[n]); }
            return b.Append(']').ToString();
        }

        static string Str(string s)
        {
            var b = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            return b.Append('"').ToString();
        }
    }

    /// <summary>
    /// Exact IEEE-754 single bits, so both games and the service see the same floats.
    /// </summary>
    public static class MM2OnlineBits
    {
        public static int Of(float value) => BitConverter.SingleToInt32Bits(value);
        public static float To(int bits) => BitConverter.Int32BitsToSingle(bits);
    }

    /// <summary>
    /// Room codes are 4-12 ASCII letters and digits, case-insensitive; spaces and dashes are
    /// dropped. The display form is the same upper-case run, so a code typed into the menu's
    /// field compares equal to the shown one.
    /// </summary>
    public static class MM2OnlineCode
    {
        public static string Normalize(string code)
        {
            if (code == null) return null;
            var b = new StringBuilder(code.Length);
            foreach (char c in code)
            {
                if (c == ' ' || c == '-') continue;
                char u = c >= 'a' && c <= 'z' ? (char)(c - 32) : c;
                if ((u < 'A' || u > 'Z') && (u < '0' || u > '9')) return null;
                b.Append(u);
            }
            return b.Length >= 4 && b.Length <= 12 ? b.ToString() : null;
        }

        public static string Format(string code) => Normalize(code) ?? "";
    }
}
