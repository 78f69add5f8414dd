using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Moonmail2.Friend
{
    /// <summary>
    /// Strict reads over a value MM2FriendJson.Parse has already produced. Unlike the lenient
    /// client reader, a missing key or a value of the wrong kind throws FormatException.
    /// </summary>
    public static class FriendJson
    {
        public static Dictionary<string, object> Obj(object value, string what)
        {
            if (value is Dictionary<string, object> obj) return obj;
            throw new FormatException(what + " is not an object");
        }

        public static List<object> Arr(object value, string what)
        {
            if (value is List<object> list) return list;
            throw new FormatException(what + " is not an array");
        }

        public static object Get(Dictionary<string, object> obj, string key)
        {
            if (obj.TryGetValue(key, out object value)) return value;
            throw new FormatException("missing " + key);
        }

        public static bool Has(Dictionary<string, object> obj, string key) => obj.ContainsKey(key);

        public static string Str(Dictionary<string, object> obj, string key)
        {
            if (Get(obj, key) is string s) return s;
            throw new FormatException(key + " is not a string");
        }

        public static int Int(Dictionary<string, object> obj, string key) => Integer(Get(obj, key), key);

        public static int[] Ints(Dictionary<string, object> obj, string key)
        {
            List<object> list = Arr(Get(obj, key), key);
            int[] result = new int[list.Count];
            for (int i = 0; i < result.Length; i++) result[i] = Integer(list[i], key);
            return result;
        }

        public static bool Bool(Dictionary<string, object> obj, string key)
        {
            if (Get(obj, key) is bool b) return b;
            throw new FormatException(key + " is not a boolean");
        }

        // Bit patterns travel signed, so the unsigned form of a negative pattern is refused
        // rather than wrapped.
        static int Integer(object value, string key)
        {
            if (value is long l && l >= int.MinValue && l <= int.MaxValue) return (int)l;
            if (value is int i) return i;
            throw new FormatException(key + " is not a 32-bit integer");
        }
    }

    /// <summary>
    /// Writes JSON in call order. A comma goes before every member but the first in its
    /// container; a Key is followed directly by its value.
    /// </summary>
    public sealed class FriendJsonWriter
    {
        readonly StringBuilder b;
        bool first = true;
        bool afterKey;

        public FriendJsonWriter(int capacity)
        {
            b = new StringBuilder(capacity);
        }

        public FriendJsonWriter Begin()
        {
            Value();
            b.Append('{');
            first = true;
            return this;
        }

        public FriendJsonWriter End()
        {
            b.Append('}');
            first = false;
            return this;
        }

        public FriendJsonWriter BeginArray()
        {
            Value();
            b.Append('[');
            first = true;
            return this;
        }

        public FriendJsonWriter EndArray()
        {
            b.Append(']');
            first = false;
            return this;
        }

        public FriendJsonWriter Key(string name)
        {
            Value();
            MM2FriendJson.Quote(b, name);
            b.Append(':');
            afterKey = true;
            return this;
        }

        public FriendJsonWriter Prop(string name, string value)
        {
            Key(name);
            afterKey = false;
            MM2FriendJson.Quote(b, value ?? "");
            return this;
        }

        public FriendJsonWriter Prop(string name, int value)
        {
            Key(name);
            afterKey = false;
            b.Append(value.ToString(CultureInfo.InvariantCulture));
            return this;
        }

        public FriendJsonWriter Prop(string name, bool value)
        {
            Key(name);
            afterKey = false;
            b.Append(value ? "true" : "false");
            return this;
        }

        public FriendJsonWriter Prop(string name, int[] value)
        {
            Key(name);
            afterKey = false;
            b.Append('[');
            for (int i = 0; i < value.Length; i++)
            {
                if (i > 0) b.Append(',');
                b.Append(value[i].ToString(CultureInfo.InvariantCulture));
            }
            b.Append(']');
            return this;
        }

        public override string ToString() => b.ToString();

        // A value right after its key takes no comma; any other member does unless it is first.
        void Value()
        {
            if (afterKey)
            {
                afterKey = false;
                return;
            }
            if (!first) b.Append(',');
            first = false;
        }
    }

    public static class FriendFormat
    {
        /// <summary>The bits of -1f: a drag speed of -1 lets angle and power set the launch.</summary>
        public const int MinusOneBits = -1082130432;
    }

    public struct FriendUnitState
    {
        public int xBits;
        public int yBits;
        public int hpBits;
        public int floor;
    }

    public struct FriendAimState
    {
        public int angleBits;
        public int powerBits;
        public int dragSpeedBits;
    }
}
