using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A JSON object that keeps its keys in the order they were added, so a saved file reads in
    /// the order it was written.
    /// </summary>
    internal sealed class JsonObject
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        public readonly List<string> Keys = new List<string>();

        /// <summary>
        /// A key that is already there throws ArgumentException, as Dictionary.Add does.
        /// </summary>
        public void Add(string key, object value)
        {
            values.Add(key, value);
            Keys.Add(key);
        }

        public bool TryGet(string key, out object value)
        {
            return values.TryGetValue(key, out value);
        }
    }

    /// <summary>
    /// Reads and writes JSON: objects are JsonObject, arrays List&lt;object&gt;, numbers double,
    /// then string, bool and null.
    /// </summary>
    internal static class Json
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        // --- reading values -------------------------------------------------------------------------------

        private static object Get(object o, string key)
        {
            JsonObject j = o as JsonObject;
            object v;
            return j != null && j.TryGet(key, out v) ? v : null;
        }

        /// <summary>
        /// Null when o is not an object, the key is missing or the value is not a string; the same
        /// for Num and Obj.
        /// </summary>
        public static string Str(object o, string key)
        {
            return Get(o, key) as string;
        }

        public static double? Num(object o, string key)
        {
            object v = Get(o, key);
            return v is double ? (double?)(double)v : null;
        }

        /// <summary>
        /// An empty list where there is no array, so the result can go straight into foreach.
        /// </summary>
        public static List<object> Arr(object o, string key)
        {
            return Get(o, key) as List<object> ?? new List<object>();
        }

        public static JsonObject Obj(object o, string key)
        {
            return Get(o, key) as JsonObject;
        }

        // --- parsing --------------------------------------------------------------------------------------

        /// <summary>
        /// Throws FormatException on anything that is not one complete JSON value, including an
        /// empty text.
        /// </summary>
        public static object Parse(string text)
        {
            int i = 0;
            object v = Value(text, ref i);
            Skip(text, ref i);
            if (i < text.Length) throw Bad(i);
            return v;
        }

        private static FormatException Bad(int i)
        {
            return new FormatException("Not valid JSON at character " + i.ToString(C) + ".");
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }

        /// <summary>
        /// Skips white space and then the given character, which must be next.
        /// </summary>
        private static void Expect(string s, ref int i, char c)
        {
            Skip(s, ref i);
            if (i >= s.Length || s[i] != c) throw Bad(i);
            i++;
        }

        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw Bad(i);
            char c = s[i];
            if (c == '{')
            {
                JsonObject o = new JsonObject();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == '}') { i++; return o; }
                while (true)
                {
                    Skip(s, ref i);
                    if (i >= s.Length || s[i] != '"') throw Bad(i);
                    string key = Text(s, ref i);
                    Expect(s, ref i, ':');
                    o.Add(key, Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, '}');
                    return o;
                }
            }
            if (c == '[')
            {
                List<object> a = new List<object>();
                i++;
                Skip(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return a; }
                while (true)
                {
                    a.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    Expect(s, ref i, ']');
                    return a;
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            return Number(s, ref i);
        }

        private static bool Word(string s, ref int i, string word)
        {
            if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) return false;
            i += word.Length;
            return true;
        }

        /// <summary>
        /// -?digits(.digits)?(e[+-]?digits)?, as JSON allows, read as a double.
        /// </summary>
        private static double Number(string s, ref int i)
        {
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            if (!Digits(s, ref i)) throw Bad(start);
            if (i < s.Length && s[i] == '.')
            {
                i++;
                if (!Digits(s, ref i)) throw Bad(i);
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (!Digits(s, ref i)) throw Bad(i);
            }
            return double.Parse(s.Substring(start, i - start), NumberStyles.Float, C);
        }

        private static bool Digits(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            return i > start;
        }

        /// <summary>
        /// A quoted string, starting at its opening quote.
        /// </summary>
        private static string Text(string s, ref int i)
        {
            StringBuilder b = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length || s[i] < ' ') throw Bad(i);
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                if (i >= s.Length) throw Bad(i);
                c = s[i++];
                switch (c)
                {
                    case '"': case '\\': case '/': b.Append(c); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'u':
                        int code;
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, C, out code))
                            throw Bad(i);
                        b.Append((char)code);
                        i += 4;
                        break;
                    default: throw Bad(i - 1);
                }
            }
        }

        // --- writing --------------------------------------------------------------------------------------

        /// <summary>
        /// Writes null, string, bool, int, double, JsonObject and List&lt;object&gt;; indented text
        /// puts each member on its own line, two spaces a level.
        /// </summary>
        public static string Serialize(object value, bool indented)
        {
            StringBuilder b = new StringBuilder();
            Write(b, value, indented, 0);
            return b.ToString();
        }

        private static void Line(StringBuilder b, bool indented, int depth)
        {
            if (indented) b.Append('\n').Append(' ', depth * 2);
        }

        private static void Write(StringBuilder b, object v, bool indented, int depth)
        {
            JsonObject o = v as JsonObject;
            List<object> a = v as List<object>;
            if (v == null) b.Append("null");
            else if (v is string) Quote(b, (string)v);
            else if (v is bool) b.Append((bool)v ? "true" : "false");
            else if (v is int) b.Append(((int)v).ToString(C));
            else if (v is double) b.Append(Number((double)v));
            else if (o != null)
            {
                b.Append('{');
                for (int k = 0; k < o.Keys.Count; k++)
                {
                    object item;
                    o.TryGet(o.Keys[k], out item);
                    if (k > 0) b.Append(',');
                    Line(b, indented, depth + 1);
                    Quote(b, o.Keys[k]);
                    b.Append(indented ? ": " : ":");
                    Write(b, item, indented, depth + 1);
                }
                if (o.Keys.Count > 0) Line(b, indented, depth);
                b.Append('}');
            }
            else if (a != null)
            {
                b.Append('[');
                for (int k = 0; k < a.Count; k++)
                {
                    if (k > 0) b.Append(',');
                    Line(b, indented, depth + 1);
                    Write(b, a[k], indented, depth + 1);
                }
                if (a.Count > 0) Line(b, indented, depth);
                b.Append(']');
            }
            else throw new ArgumentException("JSON cannot hold a " + v.GetType().Name + ".");
        }

        /// <summary>
        /// "R" gives the shortest text that reads back as the same double: 41.2 stays 41.2. On the
        /// .NET Framework "R" can miss for a few values on 64-bit, and then G17 is used.
        /// </summary>
        private static string Number(double d)
        {
            string r = d.ToString("R", C);
            return double.Parse(r, C) == d ? r : d.ToString("G17", C);
        }

        private static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': b.Append("\\\""); break;
                    case '\\': b.Append("\\\\"); break;
                    case '\n': b.Append("\\n"); break;
                    case '\r': b.Append("\\r"); break;
                    case '\t': b.Append("\\t"); break;
                    default:
                        if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4", C));
                        else b.Append(c);
                        break;
                }
            }
            b.Append('"');
        }
    }
}
