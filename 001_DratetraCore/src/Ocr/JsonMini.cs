/*
 * Turns JSON text into an immutable tree of JsonValue nodes. Parse calls ReadValue, which looks at
 * the first non-space character and recurses into objects and arrays, carrying a depth counter.
 * Parse then checks that only whitespace follows. Every reader advances one shared position passed
 * by reference and throws FormatException with that position at the first unexpected character.
 * JsonValue answers missing keys and wrong kinds with the shared Null value, so reads such as
 * v["a"]["b"] can be chained without null checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dratetra.Core.Recipe;

namespace Dratetra.Core.Ocr
{
    /// <summary>
    /// Kind of a parsed node; Null covers both a literal null and the result of any failed lookup.
    /// </summary>
    public enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object,
    }

    /// <summary>只读 JSON 值。缺失的键与错类型的读取都得到 <see cref="Null"/>，从不返回 null。</summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Single instance reused for literal null, missing keys and failed lookups.
        /// </summary>
        public static readonly JsonValue Null = new JsonValue(JsonKind.Null);

        /// <summary>
        /// Shared empty list given to every non-array node, so Array is never null.
        /// </summary>
        private static readonly IReadOnlyList<JsonValue> NoItems = new JsonValue[0];

        /// <summary>
        /// Properties of an object node; null for every other kind, which makes TryGet return
        /// false.
        /// </summary>
        private readonly Dictionary<string, JsonValue>? _props;

        internal JsonValue(JsonKind kind, string str = "", double num = 0, bool b = false,
            List<JsonValue>? items = null, Dictionary<string, JsonValue>? props = null)
        {
            Kind = kind;
            StringValue = str;
            NumberValue = num;
            BoolValue = b;
            Array = items ?? NoItems;
            _props = props;
        }

        public JsonKind Kind { get; }

        public string StringValue { get; }

        public double NumberValue { get; }

        public bool BoolValue { get; }

        /// <summary>数组元素；非数组为空列表。</summary>
        public IReadOnlyList<JsonValue> Array { get; }

        /// <summary>
        /// Indexer for chained reads; a non-object node or a missing key gives Null.
        /// </summary>
        public JsonValue this[string key] => TryGet(key, out JsonValue v) ? v : Null;

        public bool TryGet(string key, out JsonValue value)
        {
            // A null key fails here instead of throwing from the dictionary.
            if (_props != null && key != null && _props.TryGetValue(key, out JsonValue? v))
            {
                value = v;
                return true;
            }
            value = Null;
            return false;
        }
    }

    /// <summary>小型递归下降 JSON 读取器；非法 JSON 抛 <see cref="FormatException"/>。重复键以后者为准。</summary>
    public static class JsonMini
    {
        /// <summary>
        /// Nesting limit checked in ReadValue, so deeply nested input fails with FormatException
        /// before the call stack runs out; the root is depth 0.
        /// </summary>
        private const int MaxDepth = 256;

        public static JsonValue Parse(string text)
        {
            if (text == null) throw new FormatException("JSON 为空。");
            int pos = 0;
            JsonValue v = ReadValue(text, ref pos, 0);
            SkipWs(text, ref pos);
            // Trailing non-space text, as in "[1] x", is rejected at its position.
            if (pos != text.Length) throw Bad(pos);
            return v;
        }

        private static FormatException Bad(int pos) => new FormatException("JSON 格式错误，位置 " + pos + "。");

        /// <summary>
        /// Only space, tab, carriage return and line feed are skipped.
        /// </summary>
        private static void SkipWs(string s, ref int pos)
        {
            while (pos < s.Length && (s[pos] == ' ' || s[pos] == '\t' || s[pos] == '\r' || s[pos] == '\n')) pos++;
        }

        private static JsonValue ReadValue(string s, ref int pos, int depth)
        {
            if (depth > MaxDepth) throw Bad(pos);
            SkipWs(s, ref pos);
            if (pos >= s.Length) throw Bad(pos);
            char c = s[pos];
            switch (c)
            {
                case '{':
                {
                    pos++;
                    // Ordinal keys, so "A" and "a" are distinct; assigning by index keeps the
                    // later of two duplicate keys.
                    var props = new Dictionary<string, JsonValue>(StringComparer.Ordinal);
                    SkipWs(s, ref pos);
                    if (pos < s.Length && s[pos] == '}') { pos++; return new JsonValue(JsonKind.Object, props: props); }
                    while (true)
                    {
                        SkipWs(s, ref pos);
                        // Keys must be strings, so a trailing comma as in {"a":1,} fails here
                        // because the next character is '}'.
                        if (pos >= s.Length || s[pos] != '"') throw Bad(pos);
                        string key = ReadString(s, ref pos);
                        SkipWs(s, ref pos);
                        if (pos >= s.Length || s[pos] != ':') throw Bad(pos);
                        pos++;
                        props[key] = ReadValue(s, ref pos, depth + 1);
                        SkipWs(s, ref pos);
                        if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                        if (pos < s.Length && s[pos] == '}') { pos++; return new JsonValue(JsonKind.Object, props: props); }
                        throw Bad(pos);
                    }
                }
                case '[':
                {
                    pos++;
                    var items = new List<JsonValue>();
                    SkipWs(s, ref pos);
                    if (pos < s.Length && s[pos] == ']') { pos++; return new JsonValue(JsonKind.Array, items: items); }
                    while (true)
                    {
                        items.Add(ReadValue(s, ref pos, depth + 1));
                        SkipWs(s, ref pos);
                        // After each item only ',' or ']' may follow. In [1,] the ']' after the
                        // comma reaches ReadNumber, finds no digits and throws.
                        if (pos < s.Length && s[pos] == ',') { pos++; continue; }
                        if (pos < s.Length && s[pos] == ']') { pos++; return new JsonValue(JsonKind.Array, items: items); }
                        throw Bad(pos);
                    }
                }
                case '"':
                    return new JsonValue(JsonKind.String, str: ReadString(s, ref pos));
                case 't':
                    Expect(s, ref pos, "true");
                    return new JsonValue(JsonKind.Bool, b: true);
                case 'f':
                    Expect(s, ref pos, "false");
                    return new JsonValue(JsonKind.Bool, b: false);
                case 'n':
                    Expect(s, ref pos, "null");
                    return JsonValue.Null;
                // Any other character is taken as the start of a number, so stray text fails
                // inside ReadNumber.
                default:
                    return new JsonValue(JsonKind.Number, num: ReadNumber(s, ref pos));
            }
        }

        private static void Expect(string s, ref int pos, string word)
        {
            // Only the word itself is checked: a truncated "tru" at the end compares unequal,
            // while any character after a full word is left for the caller to reject.
            if (string.CompareOrdinal(s, pos, word, 0, word.Length) != 0) throw Bad(pos);
            pos += word.Length;
        }

        /// <summary>
        /// Checks the number shape before handing the span to double.Parse with the invariant
        /// culture: an optional minus, then digits, an optional fraction and an optional exponent.
        /// For "-1.5e3" the whole token is the span and the result is -1500. A leading '+', a bare
        /// '.' or "1." throws with the token's start position.
        /// </summary>
        private static double ReadNumber(string s, ref int pos)
        {
            int start = pos;
            if (pos < s.Length && s[pos] == '-') pos++;
            int digits = pos;
            while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') pos++;
            if (pos == digits) throw Bad(start);
            if (pos < s.Length && s[pos] == '.')
            {
                pos++;
                int frac = pos;
                while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') pos++;
                if (pos == frac) throw Bad(start);
            }
            if (pos < s.Length && (s[pos] == 'e' || s[pos] == 'E'))
            {
                pos++;
                if (pos < s.Length && (s[pos] == '+' || s[pos] == '-')) pos++;
                int exp = pos;
                while (pos < s.Length && s[pos] >= '0' && s[pos] <= '9') pos++;
                if (pos == exp) throw Bad(start);
            }
            return double.Parse(s.Substring(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string ReadString(string s, ref int pos)
        {
            // The scan only locates the closing quote. A backslash skips the next character, so \"
            // does not end the string, and escape decoding is left to JsonUnescape.
            int start = ++pos; // after the opening quote
            while (pos < s.Length && s[pos] != '"')
            {
                pos += s[pos] == '\\' ? 2 : 1;
            }
            // An unterminated string reports the position of its opening quote. This includes a
            // string ending in a lone backslash, which steps pos past the end.
            if (pos >= s.Length) throw Bad(start - 1);
            // The pos++ runs after the length is taken, moving past the closing quote.
            return AiWriteValue.JsonUnescape(s.Substring(start, pos++ - start));
        }
    }
}
