// Stand-in for the Unity engine: JsonUtility (public fields, [Serializable] nested types and lists).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        static IEnumerable<FieldInfo> Fields(Type t)
        {
            // Base class fields first, in declaration order.
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object); b = b.BaseType) chain.Insert(0, b);
            foreach (var b in chain)
                foreach (var f in b.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && Supported(f.FieldType)) yield return f;
        }

        /// <summary>
        /// Vector2, Vector3, Color and the other structs of this stub carry no [Serializable]
        /// attribute, so fields of those types are dropped from both ToJson and FromJson, whereas
        /// Unity writes them as objects holding their x, y and z or r, g, b and a components.
        /// </summary>
        static bool Serializable(Type t) => t.IsDefined(typeof(SerializableAttribute), false) && !t.IsPrimitive && t != typeof(string) && !t.IsEnum;

        static Type Element(Type t) =>
            t.IsArray ? t.GetElementType() :
            t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static bool Scalar(Type t) =>
            t == typeof(int) || t == typeof(long) || t == typeof(float) || t == typeof(double) || t == typeof(bool) ||
            t == typeof(string) || t == typeof(short) || t == typeof(byte) || t == typeof(uint) || t == typeof(ulong) || t.IsEnum;

        static bool Supported(Type t)
        {
            if (Scalar(t)) return true;
            var e = Element(t);
            if (e != null) return Element(e) == null && (Scalar(e) || Serializable(e));
            return Serializable(t);
        }

        static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (var f in Fields(obj.GetType()))
            {
                if (!first) sb.Append(',');
                first = false;
                Indent(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.FieldType, f.GetValue(obj), pretty, depth + 1);
            }
            if (!first) Indent(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, Type t, object v, bool pretty, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(float)) { sb.Append(((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t == typeof(double)) { sb.Append(((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v).ToString(CultureInfo.InvariantCulture)); return; }
            if (Scalar(t)) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            var e = Element(t);
            if (e != null)
            {
                sb.Append('[');
                int n = 0;
                if (v != null)
                    foreach (var item in (IEnumerable)v)
                    {
                        if (n++ > 0) sb.Append(',');
                        Indent(sb, pretty, depth + 1);
                        WriteValue(sb, e, item, pretty, depth + 1);
                    }
                if (n > 0) Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? Activator.CreateInstance(t, true), pretty, depth);
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            try
            {
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                    var obj = Activator.CreateInstance(typeof(T), true);
                    Fill(obj, doc.RootElement);
                    return (T)obj;
                }
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        static void Fill(object obj, JsonElement el)
        {
            foreach (var f in Fields(obj.GetType()))
            {
                if (!el.TryGetProperty(f.Name, out var v)) continue;
                if (Read(f.FieldType, v, out var value)) f.SetValue(obj, value);
            }
        }

        // False when the JSON value does not fit the field; the field is then left alone.
        static bool Read(Type t, JsonElement v, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string)) { if (v.ValueKind != JsonValueKind.String) return false; value = v.GetString(); return true; }
                if (t == typeof(bool))
                {
                    if (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False) { value = v.GetBoolean(); return true; }
                    return false;
                }
                if (Scalar(t))
                {
                    if (v.ValueKind != JsonValueKind.Number) return false;
                    if (t == typeof(float)) value = v.GetSingle();
                    else if (t == typeof(double)) value = v.GetDouble();
                    else if (t.IsEnum) value = Enum.ToObject(t, v.GetInt64());
                    else value = Convert.ChangeType(v.GetDouble() % 1 == 0 ? (object)v.GetInt64() : v.GetDouble(), t, CultureInfo.InvariantCulture);
                    return true;
                }
                var e = Element(t);
                if (e != null)
                {
                    if (v.ValueKind != JsonValueKind.Array) return false;
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(e));
                    foreach (var item in v.EnumerateArray())
                        list.Add(Read(e, item, out var iv) ? iv : (e.IsValueType ? Activator.CreateInstance(e) : null));
                    if (t.IsArray)
                    {
                        var arr = Array.CreateInstance(e, list.Count);
                        list.CopyTo(arr, 0);
                        value = arr;
                    }
                    else value = list;
                    return true;
                }
                if (v.ValueKind != JsonValueKind.Object) return false;
                value = Activator.CreateInstance(t, true);
                Fill(value, v);
                return true;
            }
            catch (FormatException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (OverflowException) { return false; }
        }
    }
}
