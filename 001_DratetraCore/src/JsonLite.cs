/*
 * Reads string and integer values from JSON text by plain scanning, without parsing its structure.
 * Both getters use FindValue to locate where the value starts, then read the token in place.
 */
using System.Globalization;
using Dratetra.Core.Recipe;
using Dratetra.Core.Services;

namespace Dratetra.Core
{
    /// <summary>扁平 JSON 小工具：转义字符串值，按键名取首个 "key": 的字符串或整数值（嵌套层级也能找到）。</summary>
    public static class JsonLite
    {
        /// <summary>JSON 字符串转义（" \ 与控制字符）；null 得到空串。</summary>
        public static string Esc(string s) => DaemonEventLines.Esc(s);

        public static bool TryGetString(string json, string key, out string value)
        {
            value = "";
            int pos = FindValue(json, key);
            if (pos < 0 || json[pos] != '"') return false;
            int end = pos + 1;
            // Steps over the character after each backslash so an escaped quote does not end the
            // string; with no closing quote the lookup fails.
            while (end < json.Length && json[end] != '"')
            {
                end += json[end] == '\\' ? 2 : 1;
            }
            if (end >= json.Length) return false;
            value = AiWriteValue.JsonUnescape(json.Substring(pos + 1, end - pos - 1));
            return true;
        }

        public static bool TryGetLong(string json, string key, out long value)
        {
            value = 0;
            int pos = FindValue(json, key);
            if (pos < 0) return false;
            int end = pos;
            if (end < json.Length && json[end] == '-') end++;
            while (end < json.Length && json[end] >= '0' && json[end] <= '9') end++;
            // A fraction or exponent makes the whole lookup fail instead of truncating, and
            // overflow fails through TryParse.
            if (end < json.Length && (json[end] == '.' || json[end] == 'e' || json[end] == 'E')) return false;
            return long.TryParse(json.Substring(pos, end - pos), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>首个 "key" 后跟冒号处的值起点；找不到返回 -1。</summary>
        private static int FindValue(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return -1;
            string quoted = "\"" + key + "\"";
            // Nesting is not tracked, so the first match at any depth wins. A match not followed
            // by a colon is a string value and is skipped, as in {"a":"id","id":5}, where the
            // second "id" is the one found.
            for (int i = json.IndexOf(quoted, System.StringComparison.Ordinal); i >= 0;
                 i = json.IndexOf(quoted, i + 1, System.StringComparison.Ordinal))
            {
                int p = SkipWs(json, i + quoted.Length);
                if (p < json.Length && json[p] == ':')
                {
                    p = SkipWs(json, p + 1);
                    return p < json.Length ? p : -1;
                }
            }
            return -1;
        }

        private static int SkipWs(string s, int p)
        {
            while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
            return p;
        }
    }
}
