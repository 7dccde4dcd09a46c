/*
 * Reads and writes JSON text with one value model shared by both sides: SelriliaJsonObject for
 * objects, List<object> for arrays, double for numbers, plus string, bool and null. Parse moves a
 * single cursor, passed by reference, through ParseAt, End and ParseString; ParseAt recurses for
 * each nested object and array. Write recurses over values, indenting by depth, or writes
 * compactly when no newline is given. The object keeps a key list beside a dictionary, so keys
 * come out in insertion order and equal content always gives the same text. ValueText and
 * ParseValue convert single values to and from typed text, and Clone deep-copies a parsed tree.
 */
global using JObj = SelriliaJson.SelriliaJsonObject;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// The JSON of scenarios and glTF files: objects keep their keys in insertion order, numbers are
/// doubles and arrays are List&lt;object&gt;. Write always gives the same text for the same object,
/// since the editor tells a change by comparing serialized text.
/// </summary>
public static class SelriliaJson
{
    /// <summary>
    /// keys and values always hold the same set of keys, because only the indexer setter adds a key
    /// and Remove takes it from both.
    /// </summary>
    public class SelriliaJsonObject
    {
        readonly List<string> keys = new List<string>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Null when absent. A new key goes after the others.</summary>
        public object this[string key]
        {
            // A null key throws ArgumentNullException from the dictionary. A key stored with a
            // null value also reads as null, so only Has tells the two apart.
            get => values.TryGetValue(key, out object v) ? v : null;
            set
            {
                // A key already present keeps its place: setting "b" on an object with keys a, b,
                // c changes the value, and Write still lists a, b, c.
                if (!values.ContainsKey(key)) keys.Add(key);
                values[key] = value;
            }
        }

        public void Set(string key, object value) => this[key] = value;
        public IReadOnlyList<string> Keys => keys;
        public bool Has(string key) => values.ContainsKey(key);
        /// <summary>
        /// The list is searched first, and the dictionary is touched only when the key was there,
        /// which keeps both in step.
        /// </summary>
        public bool Remove(string key) => keys.Remove(key) && values.Remove(key);

        /// <summary>
        /// Only a stored string counts; a number 5 under the key gives def, not "5".
        /// </summary>
        public string Str(string key, string def = "") => this[key] as string ?? def;
        /// <summary>
        /// Unlike Str, text that reads as a number counts here through ToNumber, so a stored "2.5"
        /// gives 2.5.
        /// </summary>
        public double Num(string key, double def = 0) => ToNumber(this[key], def);
        public float F(string key, float def = 0) => (float)Num(key, def);
        /// <summary>
        /// Only a real bool counts; the string "true" gives def.
        /// </summary>
        public bool Bool(string key, bool def = false) => this[key] is bool b ? b : def;
        public SelriliaJsonObject Obj(string key) => this[key] as SelriliaJsonObject;
        /// <summary>Null when absent or not an array.</summary>
        public List<object> Arr(string key) => this[key] as List<object>;
        /// <summary>The stored array itself, so adding to it edits the object; an absent one is created.</summary>
        public List<object> List(string key) => Arr(key) ?? (List<object>)(this[key] = new List<object>());
        /// <summary>The objects of an array, empty when there is none.</summary>
        public List<SelriliaJsonObject> Objects(string key) =>
            Arr(key)?.OfType<SelriliaJsonObject>().ToList() ?? new List<SelriliaJsonObject>();
    }

    /// <summary>A number from a number, or from text that reads as one; def otherwise.</summary>
    public static double ToNumber(object value, double def = 0)
    {
        // Parsed trees hold only doubles, but float, int and long are taken for values set from
        // code. Text is read in the invariant culture, so "1e3" gives 1000, while "1,5" fails and
        // gives def.
        switch (value)
        {
            case double d: return d;
            case float f: return f;
            case int i: return i;
            case long l: return l;
            case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed): return parsed;
            default: return def;
        }
    }

    /// <summary>
    /// "R" round-trips the double: 0.1 gives "0.1" and 1e21 gives "1E+21", which Parse reads back
    /// as the same number.
    /// </summary>
    public static string NumberText(double d) => d.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>A value as a person types it: text as it is, numbers and true / false as JSON.</summary>
    public static string ValueText(object value) => value switch
    {
        null => "",
        string s => s,
        _ => Write(value, null, 0),
    };

    /// <summary>A number, true / false, or text.</summary>
    public static object ParseValue(string text)
    {
        // Only the trimmed text is compared, so " true " gives true and " 2 " gives 2.0; a null
        // text is treated as empty.
        string t = (text ?? "").Trim();
        if (t == "true") return true;
        if (t == "false") return false;
        // Text that is neither a bool nor a number comes back untrimmed, exactly as given.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : (object)(text ?? "");
    }

    /// <summary>
    /// string is matched before IEnumerable because a string enumerates its chars. Any other
    /// enumerable becomes a new List&lt;object&gt;, numbers, bools and null come back as they are,
    /// and Aggregate copies keys in their order.
    /// </summary>
    public static object Clone(object value) => value switch
    {
        SelriliaJsonObject o => o.Keys.Aggregate(new SelriliaJsonObject(), (c, k) => { c[k] = Clone(o[k]); return c; }),
        string s => s,
        IEnumerable list => list.Cast<object>().Select(Clone).ToList(),
        _ => value,
    };

    /// <summary>Indented by two spaces, keys in their order.</summary>
    public static string Write(SelriliaJsonObject o) => Write(o, "\n", 0);

    /// <summary>
    /// A null newline means compact output, with no indentation and ":" without a space, as
    /// ValueText uses. With "\n", {"a":[1]} gives "{", then newline and two spaces before "a": [,
    /// then newline and four spaces before 1, newline and two spaces before ], and newline before
    /// }.
    /// </summary>
    static string Write(object value, string newline, int depth)
    {
        string Indent(int d) => newline == null ? "" : newline + new string(' ', 2 * d);
        switch (value)
        {
            case null: return "null";
            case bool b: return b ? "true" : "false";
            case string s: return Quote(s);
            // A float gets its own "R" format, so 0.1f is written as 0.1 rather than as the
            // 0.10000000149011612 it would widen to as a double.
            case float f: return f.ToString("R", CultureInfo.InvariantCulture);
            case double or int or long: return NumberText(ToNumber(value));
            case SelriliaJsonObject o:
                // Empty containers stay on one line, with no inner newline at any depth.
                if (o.Keys.Count == 0) return "{}";
                return "{" + string.Join(",", o.Keys.Select(k => Indent(depth + 1) + Quote(k) + (newline == null ? ":" : ": ") + Write(o[k], newline, depth + 1)))
                    + Indent(depth) + "}";
            // This case is reached only after the string case, so text is never written as an
            // array of characters.
            case IEnumerable list:
                var items = list.Cast<object>().ToList();
                if (items.Count == 0) return "[]";
                return "[" + string.Join(",", items.Select(i => Indent(depth + 1) + Write(i, newline, depth + 1))) + Indent(depth) + "]";
            // Any other type, such as a char or a decimal, is written as its ToString text in
            // quotes.
            default: return Quote(value.ToString());
        }
    }

    static string Quote(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c == '\n') sb.Append("\\n");
            else if (c == '\r') sb.Append("\\r");
            else if (c == '\t') sb.Append("\\t");
            else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    /// <summary>Objects come back as SelriliaJsonObject, arrays as List&lt;object&gt;, numbers as double.
    /// Throws FormatException on text that is not JSON.</summary>
    public static object Parse(string text)
    {
        int at = 0;
        object value = ParseAt(text, ref at);
        SkipSpace(text, ref at);
        // Only whitespace may follow the top value; "{} x" throws at the x.
        if (at != text.Length) throw new FormatException($"JSON: unexpected '{text[at]}' at {at}");
        return value;
    }

    static void SkipSpace(string t, ref int at)
    {
        while (at < t.Length && char.IsWhiteSpace(t[at])) at++;
    }

    static object ParseAt(string t, ref int at)
    {
        SkipSpace(t, ref at);
        // Empty or blank text, and a value cut off after a comma or colon, end here.
        if (at >= t.Length) throw new FormatException("JSON: unexpected end");
        char c = t[at];
        if (c == '{')
        {
            var o = new SelriliaJsonObject();
            at++;
            SkipSpace(t, ref at);
            // An empty object is taken before the loop, so "{}" never asks for a key; the same
            // holds for "[]" below.
            if (at < t.Length && t[at] == '}') { at++; return o; }
            while (true)
            {
                SkipSpace(t, ref at);
                if (at >= t.Length || t[at] != '"') throw new FormatException($"JSON: a key expected at {at}");
                string key = ParseString(t, ref at);
                SkipSpace(t, ref at);
                if (at >= t.Length || t[at++] != ':') throw new FormatException($"JSON: ':' expected at {at - 1}");
                // A repeated key overwrites the earlier value but keeps the first one's place,
                // through the indexer setter.
                o[key] = ParseAt(t, ref at);
                if (End(t, ref at, '}')) return o;
            }
        }
        if (c == '[')
        {
            var list = new List<object>();
            at++;
            SkipSpace(t, ref at);
            if (at < t.Length && t[at] == ']') { at++; return list; }
            while (true)
            {
                // A trailing comma, as in "[1,]", sends ParseAt to "]", which is no value, so it
                // throws.
                list.Add(ParseAt(t, ref at));
                if (End(t, ref at, ']')) return list;
            }
        }
        if (c == '"') return ParseString(t, ref at);
        // The literals are tried ordinally before numbers. A cut word such as "tru" at the end
        // fails the compare, and the empty number scan below then throws.
        foreach (var (word, value) in new[] { ("true", (object)true), ("false", false), ("null", null) })
            if (string.CompareOrdinal(t, at, word, 0, word.Length) == 0) { at += word.Length; return value; }
        int start = at;
        while (at < t.Length && "+-.eE0123456789".IndexOf(t[at]) >= 0) at++;
        // The scan takes any run of sign, dot, exponent and digit characters and lets
        // double.TryParse judge it: "1.5e3" gives 1500, while "1.2.3" or an empty run throws.
        if (double.TryParse(t.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
        throw new FormatException($"JSON: unexpected '{c}' at {start}");
    }

    /// <summary>After an item: true at the closing bracket, false at a comma.</summary>
    static bool End(string t, ref int at, char close)
    {
        SkipSpace(t, ref at);
        if (at < t.Length && t[at] == ',') { at++; return false; }
        if (at < t.Length && t[at] == close) { at++; return true; }
        throw new FormatException($"JSON: ',' or '{close}' expected at {at}");
    }

    static string ParseString(string t, ref int at)
    {
        var sb = new StringBuilder();
        // On entry, at is on the opening quote; this steps past it.
        at++;
        while (at < t.Length && t[at] != '"')
        {
            char c = t[at++];
            if (c != '\\') { sb.Append(c); continue; }
            // A backslash as the last character leaves the loop, and the unclosed-string check
            // below throws.
            if (at >= t.Length) break;
            char e = t[at++];
            switch (e)
            {
                case 'n': sb.Append('\n'); break;
                case 'r': sb.Append('\r'); break;
                case 't': sb.Append('\t'); break;
                case 'b': sb.Append('\b'); break;
                case 'f': sb.Append('\f'); break;
                case 'u':
                    if (at + 4 > t.Length) throw new FormatException("JSON: a cut \\u escape");
                    sb.Append((char)Convert.ToInt32(t.Substring(at, 4), 16));
                    at += 4;
                    break;
                // Any other escape gives its own character, which covers \", \\ and \/.
                default: sb.Append(e); break;
            }
        }
        if (at >= t.Length) throw new FormatException("JSON: a string is not closed");
        // Steps past the closing quote, so the caller's cursor is just after the string.
        at++;
        return sb.ToString();
    }
}
