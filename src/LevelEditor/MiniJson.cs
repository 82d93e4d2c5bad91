using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Maui.LevelEditor
{
    /// <summary>
    /// The editor's JSON: an order-keeping parser into JsonObject / List&lt;object&gt; (numbers come
    /// back as double) and a writer, plus typed getters that fall back to a default. Unity's
    /// JsonUtility cannot be used: it drops unknown keys and cannot read dictionary-form items.
    /// </summary>
    public static class MiniJson
    {
        // ---- Reading ----

        /// <summary>Parses text whose root is an object. Throws FormatException on bad JSON.</summary>
        public static JsonObject ParseObject(string json)
        {
            var p = new Parser(json ?? "");
            // A TextAsset's text can start with a byte-order mark, which is not white space.
            if (p.Peek() == '\uFEFF') p.Pos++;
            object v = p.Value();
            p.SkipWhite();
            if (p.Pos < p.Text.Length) throw p.Fail("text after the end");
            var o = v as JsonObject;
            if (o == null) throw new FormatException("JSON root is not an object");
            return o;
        }

        sealed class Parser
        {
            public readonly string Text;
            public int Pos;
            public Parser(string text) { Text = text; }

            public char Peek() { return Pos < Text.Length ? Text[Pos] : '\0'; }

            public FormatException Fail(string what)
            {
                return new FormatException("JSON: " + what + " at character " + Pos);
            }

            public void SkipWhite()
            {
                while (Pos < Text.Length && char.IsWhiteSpace(Text[Pos])) Pos++;
            }

            void Expect(char c)
            {
                SkipWhite();
                if (Peek() != c) throw Fail("expected '" + c + "'");
                Pos++;
            }

            public object Value()
            {
                SkipWhite();
                char c = Peek();
                if (c == '{') return Object();
                if (c == '[') return Array();
                if (c == '"') return String();
                if (c == '-' || (c >= '0' && c <= '9')) return Number();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                throw Fail(Pos < Text.Length ? "unexpected '" + c + "'" : "unexpected end");
            }

            bool Word(string w)
            {
                if (string.CompareOrdinal(Text, Pos, w, 0, w.Length) != 0) return false;
                Pos += w.Length;
                return true;
            }

            JsonObject Object()
            {
                var o = new JsonObject();
                Pos++;
                SkipWhite();
                if (Peek() == '}') { Pos++; return o; }
                while (true)
                {
                    SkipWhite();
                    if (Peek() != '"') throw Fail("expected a key");
                    string key = String();
                    Expect(':');
                    // A repeated key keeps its first place and takes the last value.
                    o.Add(key, Value());
                    SkipWhite();
                    char c = Peek();
                    Pos++;
                    if (c == '}') return o;
                    if (c != ',') { Pos--; throw Fail("expected ',' or '}'"); }
                }
            }

            List<object> Array()
            {
                var a = new List<object>();
                Pos++;
                SkipWhite();
                if (Peek() == ']') { Pos++; return a; }
                while (true)
                {
                    a.Add(Value());
                    SkipWhite();
                    char c = Peek();
                    Pos++;
                    if (c == ']') return a;
                    if (c != ',') { Pos--; throw Fail("expected ',' or ']'"); }
                }
            }

            string String()
            {
                var sb = new StringBuilder();
                Pos++;
                while (true)
                {
                    if (Pos >= Text.Length) throw Fail("unterminated string");
                    char c = Text[Pos++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= Text.Length) throw Fail("unterminated string");
                    char e = Text[Pos++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Pos + 4 > Text.Length || !int.TryParse(Text.Substring(Pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Fail("bad \\u escape");
                            sb.Append((char)code);
                            Pos += 4;
                            break;
                        default: throw Fail("bad escape");
                    }
                }
            }

            double Number()
            {
                int start = Pos;
                while (Pos < Text.Length && "+-0123456789.eE".IndexOf(Text[Pos]) >= 0) Pos++;
                double d;
                if (!double.TryParse(Text.Substring(start, Pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    Pos = start;
                    throw Fail("bad number");
                }
                return d;
            }
        }

        // ---- Typed getters: the value under a key, or the default when it is missing, null
        // or of another type (or when the object itself is null) ----

        /// <summary>A nested object, or null.</summary>
        public static JsonObject Obj(JsonObject o, string key) { return Get(o, key) as JsonObject; }

        /// <summary>A nested array, or null.</summary>
        public static List<object> Arr(JsonObject o, string key) { return Get(o, key) as List<object>; }

        /// <summary>A string, or def.</summary>
        public static string Str(JsonObject o, string key, string def) { return Get(o, key) as string ?? def; }

        /// <summary>Any number as an int (the exporter's own boxed ints included), or def.</summary>
        public static int Int(JsonObject o, string key, int def)
        {
            object v = Get(o, key);
            if (v is int i) return i;
            if (v is double d) return (int)d;
            if (v is long l) return (int)l;
            if (v is float f) return (int)f;
            return def;
        }

        /// <summary>Any number as a float, or def.</summary>
        public static float Float(JsonObject o, string key, float def)
        {
            object v = Get(o, key);
            if (v is double d) return (float)d;
            if (v is float f) return f;
            if (v is int i) return i;
            if (v is long l) return l;
            return def;
        }

        /// <summary>A bool, or def.</summary>
        public static bool Bool(JsonObject o, string key, bool def) { return Get(o, key) is bool b ? b : def; }

        static object Get(JsonObject o, string key) { return o == null ? null : o[key]; }

        // ---- Writing ----

        /// <summary>
        /// Writes a value as JSON. Keys are always followed by ": ". Pretty output puts an object or
        /// array that holds only plain values on one line (so a long platform is one line) and
        /// indents the rest; compact output is one line. Non-ASCII text is written as it is.
        /// </summary>
        public static string Write(object value, bool pretty)
        {
            var sb = new StringBuilder();
            WriteValue(sb, value, pretty, 0);
            return sb.ToString();
        }

        static void WriteValue(StringBuilder sb, object v, bool pretty, int depth)
        {
            if (v == null) sb.Append("null");
            else if (v is bool b) sb.Append(b ? "true" : "false");
            else if (v is string s) WriteString(sb, s);
            else if (v is int i) sb.Append(i.ToString(CultureInfo.InvariantCulture));
            else if (v is long l) sb.Append(l.ToString(CultureInfo.InvariantCulture));
            // "R" gives the shortest text that reads back to the same float, so 0.1f is 0.1.
            else if (v is float f) sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
            else if (v is double d) sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
            else if (v is JsonObject o) WriteObject(sb, o, pretty, depth);
            else if (v is List<object> a) WriteArray(sb, a, pretty, depth);
            else throw new ArgumentException("MiniJson cannot write a " + v.GetType().Name);
        }

        static void WriteObject(StringBuilder sb, JsonObject o, bool pretty, int depth)
        {
            bool flat = !pretty || IsFlat(o.ConvertAll(kv => kv.Value));
            sb.Append('{');
            for (int k = 0; k < o.Count; k++)
            {
                if (k > 0) sb.Append(flat && pretty ? ", " : ",");
                if (!flat) NewLine(sb, depth + 1);
                WriteString(sb, o[k].Key);
                sb.Append(": ");
                WriteValue(sb, o[k].Value, pretty, depth + 1);
            }
            if (!flat && o.Count > 0) NewLine(sb, depth);
            sb.Append('}');
        }

        static void WriteArray(StringBuilder sb, List<object> a, bool pretty, int depth)
        {
            bool flat = !pretty || IsFlat(a);
            sb.Append('[');
            for (int k = 0; k < a.Count; k++)
            {
                if (k > 0) sb.Append(flat && pretty ? ", " : ",");
                if (!flat) NewLine(sb, depth + 1);
                WriteValue(sb, a[k], pretty, depth + 1);
            }
            if (!flat && a.Count > 0) NewLine(sb, depth);
            sb.Append(']');
        }

        // Plain values only; an empty object or array counts as plain.
        static bool IsFlat(List<object> values)
        {
            foreach (object v in values)
                if ((v is JsonObject o && o.Count > 0) || (v is List<object> a && a.Count > 0)) return false;
            return true;
        }

        static void NewLine(StringBuilder sb, int depth)
        {
            sb.Append('\n').Append(' ', depth * 2);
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
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
