/*
 * Reads and writes JSON text as plain .NET values. Parse runs a recursive descent through Value,
 * Str and Number and yields Dictionary, List, string, long, double, bool or null. Any parse error
 * becomes a null result instead of an exception. The accessor helpers pull typed values out of
 * those dictionaries, converting between numeric kinds and falling back rather than throwing.
 * Write walks values back into text, with Quote handling every string and key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
/// The tiny JSON the game uses for every envelope body, the service's own
/// responses and the /v4/me/live frames: objects, arrays, strings, numbers,
/// bool, null. Parse gives back ordered dictionaries/lists. Safety caps on
/// length and depth are explicit. Writing is the mirror image: integers for
/// real integers, numbers that round-trip, strings escaped by Quote.
/// </summary>
public static class MM2FriendJson
{
    /// <summary>
    /// Value throws once its depth passes this, each container adding one level for its children,
    /// so over-deep input parses to null instead of recursing further.
    /// </summary>
    public const int MaxDepth = 32;
    /// <summary>
    /// Counted in UTF-16 characters; longer text is rejected before parsing starts.
    /// </summary>
    public const int MaxLength = 4 * 1024 * 1024;

    public static object Parse(string text)
    {
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return null;
        try
        {
            var i = 0;
            var value = Value(text, ref i, 0);
            // Only whitespace may follow the value: for "{} x" i stops before the x, so the result
            // is null.
            Skip(text, ref i);
            return i == text.Length ? value : null;
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
        catch (IndexOutOfRangeException) { return null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>
    /// Null whenever the root is not an object, for example for "[1]".
    /// </summary>
    public static Dictionary<string, object> Object(string text) => Parse(text) as Dictionary<string, object>;

    // ---- the weak schema accessors: every read is a checked cast, never a throw ----

    public static Dictionary<string, object> Obj(object o, string key)
        => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;
    /// <summary>
    /// Like Obj, a missing key, a non-dictionary source or a value of another type gives null.
    /// </summary>
    public static List<object> Arr(object o, string key)
        => o is Dictionary<string, object> d && d.TryGetValue(key, out var v) ? v as List<object> : null;

    /// <summary>The key is present, whatever its value.</summary>
    public static bool Has(object o, string key) => o is Dictionary<string, object> d && d.ContainsKey(key);
    /// <summary>
    /// True for a non-dictionary source and a missing key as well as an explicit null.
    /// </summary>
    public static bool IsNull(object o, string key)
        => !(o is Dictionary<string, object> d) || !d.TryGetValue(key, out var v) || v == null;

    public static string Str(object o, string key, string fallback = "")
    {
        // Numbers and bools come back as invariant text, such as 2.5 as "2.5" and true as "true";
        // lists and objects give the fallback.
        if (!(o is Dictionary<string, object> d) || !d.TryGetValue(key, out var v) || v == null) return fallback;
        switch (v)
        {
            case string s: return s;
            case long l: return l.ToString(CultureInfo.InvariantCulture);
            case double dbl: return dbl.ToString("R", CultureInfo.InvariantCulture);
            case bool b: return b ? "true" : "false";
            default: return fallback;
        }
    }

    public static long Long(object o, string key, long fallback = 0)
    {
        if (!(o is Dictionary<string, object> d) || !d.TryGetValue(key, out var v) || v == null) return fallback;
        switch (v)
        {
            case long l: return l;
            case int i: return i;
            // Doubles truncate toward zero, so 2.9 gives 2 and -2.9 gives -2; NaN and infinities
            // give the fallback.
            case double dbl: return double.IsNaN(dbl) || double.IsInfinity(dbl) ? fallback : (long)dbl;
            case float f: return float.IsNaN(f) || float.IsInfinity(f) ? fallback : (long)f;
            case bool b: return b ? 1 : 0;
            // Only an optional sign and digits parse: "42" gives 42 while "4.2" gives the
            // fallback.
            case string s: return long.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var x) ? x : fallback;
            default: return fallback;
        }
    }

    public static int Int(object o, string key, int fallback = 0)
    {
        // The fallback also goes to Long; a value outside int range, such as 3000000000, gives the
        // fallback instead of wrapping.
        var value = Long(o, key, fallback);
        return value >= int.MinValue && value <= int.MaxValue ? (int)value : fallback;
    }

    /// <summary>The low 32 bits of the stored word, as a signed int.</summary>
    public static int Bits(object o, string key, int fallback = 0) => unchecked((int)(uint)Long(o, key, fallback));
    /// <summary>
    /// Keeps only the low 32 bits: 4294967295 becomes -1 and 4294967296 becomes 0; doubles truncate
    /// first, and any non-number is 0.
    /// </summary>
    public static int Bits(object v)
    {
        long word = v is long l ? l : v is int i ? i : v is double d ? (long)d : 0;
        return unchecked((int)(uint)word);
    }

    public static double Double(object o, string key, double fallback = 0)
    {
        // Unlike Long, strings and bools are not converted here and give the fallback.
        if (!(o is Dictionary<string, object> d) || !d.TryGetValue(key, out var v) || v == null) return fallback;
        switch (v)
        {
            case long l: return l;
            case int i: return i;
            case double dbl: return dbl;
            case float f: return f;
            default: return fallback;
        }
    }

    public static bool Bool(object o, string key, bool fallback = false)
    {
        // Numbers count as true when nonzero; strings, "true" included, give the fallback.
        if (!(o is Dictionary<string, object> d) || !d.TryGetValue(key, out var v) || v == null) return fallback;
        switch (v)
        {
            case bool b: return b;
            case long l: return l != 0;
            case int i: return i != 0;
            default: return fallback;
        }
    }

    public static int[] IntArray(object o, string key)
    {
        // Parse never yields int[], so this branch only matches dictionaries built in code; it
        // returns a copy so callers cannot change the stored array.
        if (o is Dictionary<string, object> d && d.TryGetValue(key, out var v) && v is int[] a) return (int[])a.Clone();
        var arr = Arr(o, key);
        if (arr == null) return null;
        var result = new int[arr.Count];
        // Each element goes through Bits, so a non-number element becomes 0 rather than failing
        // the whole array.
        for (var i = 0; i < result.Length; i++) result[i] = Bits(arr[i]);
        return result;
    }

    // ---- writing ----

    public static string Write(object value)
    {
        var b = new StringBuilder(256);
        WriteValue(b, value);
        return b.ToString();
    }

    static void WriteValue(StringBuilder b, object v)
    {
        // Case order matters: string, int[] and dictionaries are all IEnumerable and must match
        // before the generic sequence case.
        switch (v)
        {
            case null: b.Append("null"); return;
            case string s: Quote(b, s); return;
            case bool flag: b.Append(flag ? "true" : "false"); return;
            case int i: b.Append(i.ToString(CultureInfo.InvariantCulture)); return;
            case long l: b.Append(l.ToString(CultureInfo.InvariantCulture)); return;
            // NaN and infinities have no JSON form and are written as null; "R" keeps enough
            // digits to read back the same double.
            case double d: b.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : d.ToString("R", CultureInfo.InvariantCulture)); return;
            case float f: b.Append(float.IsNaN(f) || float.IsInfinity(f) ? "null" : ((double)f).ToString("R", CultureInfo.InvariantCulture)); return;
            case int[] ints:
                b.Append('[');
                for (var i = 0; i < ints.Length; i++) { if (i > 0) b.Append(','); b.Append(ints[i].ToString(CultureInfo.InvariantCulture)); }
                b.Append(']');
                return;
            case IDictionary<string, object> map:
                b.Append('{');
                var first = true;
                foreach (var kv in map)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Quote(b, kv.Key);
                    b.Append(':');
                    WriteValue(b, kv.Value);
                }
                b.Append('}');
                return;
            case System.Collections.IEnumerable seq:
                b.Append('[');
                var firstItem = true;
                foreach (var item in seq) { if (!firstItem) b.Append(','); firstItem = false; WriteValue(b, item); }
                b.Append(']');
                return;
            default:
                // Any other object is written as its ToString text in quotes.
                Quote(b, v.ToString());
                return;
        }
    }

    /// <summary>JSON escape: short escapes for quote, backslash, newline,
    /// carriage return and tab; \u escapes for every other non-printable or
    /// non-ASCII character.</summary>
    public static void Quote(StringBuilder b, string s)
    {
        b.Append('"');
        foreach (var t in s)
        {
            switch (t)
            {
                case '"': b.Append("\\\""); break;
                case '\\': b.Append("\\\\"); break;
                case '\n': b.Append("\\n"); break;
                case '\r': b.Append("\\r"); break;
                case '\t': b.Append("\\t"); break;
                default:
                    if (t < 0x20 || t > 0x7e) b.Append("\\u").Append(((int)t).ToString("x4", CultureInfo.InvariantCulture));
                    else b.Append(t);
                    break;
            }
        }
        b.Append('"');
    }

    // ---- parser ----

    static void Skip(string s, ref int i)
    {
        while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
    }

    static object Value(string s, ref int i, int depth)
    {
        // Depth is checked before anything is read, so an over-deep value fails even when it would
        // be a plain literal.
        if (depth > MaxDepth) throw new FormatException("depth");
        Skip(s, ref i);
        if (i >= s.Length) throw new FormatException("end");
        var c = s[i];
        if (c == '{')
        {
            // Keys compare ordinally.
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            i++;
            Skip(s, ref i);
            // An empty object is handled before the loop, which otherwise demands a quoted key, so
            // a trailing comma as in {"a":1,} fails.
            if (s[i] == '}') { i++; return o; }
            while (true)
            {
                Skip(s, ref i);
                if (s[i] != '"') throw new FormatException("key");
                var key = Str(s, ref i);
                Skip(s, ref i);
                if (s[i] != ':') throw new FormatException("colon");
                i++;
                // A repeated key overwrites, so its last occurrence wins.
                o[key] = Value(s, ref i, depth + 1);
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; return o; }
                throw new FormatException("object");
            }
        }
        if (c == '[')
        {
            var list = new List<object>();
            i++;
            Skip(s, ref i);
            // An empty array returns early; after a comma another value is required, so [1,] fails
            // when Number finds an empty token.
            if (s[i] == ']') { i++; return list; }
            while (true)
            {
                list.Add(Value(s, ref i, depth + 1));
                Skip(s, ref i);
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; return list; }
                throw new FormatException("array");
            }
        }
        if (c == '"') return Str(s, ref i);
        if (c == 't' && string.CompareOrdinal(s, i, "true", 0, 4) == 0) { i += 4; return true; }
        if (c == 'f' && string.CompareOrdinal(s, i, "false", 0, 5) == 0) { i += 5; return false; }
        if (c == 'n' && string.CompareOrdinal(s, i, "null", 0, 4) == 0) { i += 4; return null; }
        // Anything not matched above, a stray ']' or an unknown letter included, goes to Number,
        // which rejects an empty token.
        return Number(s, ref i);
    }

    static string Str(string s, ref int i)
    {
        // i points at the opening quote on entry and just past the closing quote on return.
        i++;
        var b = new StringBuilder();
        while (true)
        {
            var c = s[i++];
            if (c == '"') return b.ToString();
            if (c == '\\')
            {
                switch (s[i++])
                {
                    case '"': b.Append('"'); break;
                    case '\\': b.Append('\\'); break;
                    case '/': b.Append('/'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        b.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: throw new FormatException("escape");
                }
                continue;
            }
            // Raw control characters must be escaped inside strings.
            if (c < 0x20) throw new FormatException("control");
            b.Append(c);
        }
    }

    static object Number(string s, ref int i)
    {
        var start = i;
        var real = false;
        if (s[i] == '-') i++;
        while (i < s.Length)
        {
            var c = s[i];
            if (c >= '0' && c <= '9') { i++; continue; }
            // The scan only collects the token: any of . e E + - marks it as real and double.Parse
            // judges the form, so "1-2" fails while "1e5" gives 100000.0.
            if (c == '.' || c == 'e' || c == 'E' || c == '+' || c == '-')
            {
                real = true;
                i++;
                continue;
            }
            break;
        }
        var token = s.Substring(start, i - start);
        if (token.Length == 0 || token == "-") throw new FormatException("number");
        // Tokens without those marks become long, so "12" gives 12L while "12.0" gives 12.0; an
        // integer beyond long range throws OverflowException.
        return real ? (object)double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture)
                    : long.Parse(token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
    }
}
}
