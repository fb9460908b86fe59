/*
 * Shared cell helpers. CellValues classifies raw Value2 objects and formats them without depending
 * on culture, and ColumnChoice turns typed column input into a column number. Two plain data
 * records carry cell formats and comments.
 */
using System;
using System.Globalization;

namespace Dratetra.Core.Common
{
    /// <summary>单元格格式快照数据记录 — 地址 / 文本 / 数值 / 是否数字 / 数字格式 / 加粗 / 填充色 / 字体色。</summary>
    public sealed record CellFormatInfo(string Address, string Text, double Number, bool IsNumber, string NumberFormat, bool Bold, string? FillColor, string? FontColor);

    /// <summary>单元格值判定工具 — IsError / IsNumeric / ToText 共享静态工具。</summary>
    public static class CellValues
    {
        /// <summary>Excel CVErr 错误码段 (-2146826300..-2146826200) 判定。</summary>
        public static bool IsError(object? value) => value is int code && code >= -2146826300 && code <= -2146826200;

        /// <summary>
        /// True only for boxed numeric primitives; numeric text such as "12", bool and DateTime all
        /// return false.
        /// </summary>
        public static bool IsNumeric(object? value) => value is double or float or decimal or byte or sbyte or short or ushort or int or uint or long or ulong;

        /// <summary>
        /// Value2 → 文本（表头匹配 / 空白判定用）。一律按不变区域性格式化，避免随系统区域设置变化。
        /// 错误值返回空串。
        /// </summary>
        public static string ToText(object? value)
        {
            // The error check comes first because error codes arrive as int and would otherwise be
            // formatted as numbers.
            if (value == null || IsError(value)) return "";
            if (value is string s) return s;
            if (value is bool b) return b ? "TRUE" : "FALSE";
            if (value is DateTime d) return d.ToString("yyyy/M/d", CultureInfo.InvariantCulture);
            // G15 drops floating-point noise, so 0.1 + 0.2 prints as "0.3" instead of its full
            // round-trip digits.
            if (value is double dbl) return dbl.ToString("G15", CultureInfo.InvariantCulture);
            if (value is float flt) return flt.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        /// <summary>
        /// Loops from each dimension's lower bound, so 1-based arrays are counted correctly; empty
        /// strings count as non-null.
        /// </summary>
        public static int CountNonNull(object[,] values)
        {
            int count = 0;
            for (int r = values.GetLowerBound(0); r <= values.GetUpperBound(0); r++)
                for (int c = values.GetLowerBound(1); c <= values.GetUpperBound(1); c++)
                    if (values[r, c] != null) count++;
            return count;
        }
    }

    /// <summary>列选择解析小工具: 解析"字母/数字"输入 → 绝对列号, 供按列字母 / 按列序号两路共用。</summary>
    public static class ColumnChoice
    {
        /// <summary>Excel A..XFD 最大列 16384。</summary>
        private const int MaxColumn = 16384;

        /// <summary>解析列输入 → (是否有效, 列号)。纯数字(1..16384)按绝对列号解析，
        /// 否则按 1..3 个字母(A..XFD)解析；`$` 会被去掉。
        /// 纯数字走 int.TryParse(NumberStyles.None) → 只接受 ASCII 数字, 拒含正负号 / 小数点 / 千分位 / 指数。</summary>
        public static bool TryParse(string? text, out int columnNumber)
        {
            columnNumber = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // `$` is removed after the outer trim, so a second trim is needed for input like "$
            // C".
            var t = text.Trim().Replace("$", string.Empty).Trim();
            if (t.Length == 0) return false;
            // Digits-only input is tried first, so "03" is column 3. Mixed input such as "A1"
            // fails here and then also fails the letter loop.
            if (int.TryParse(t, System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var n))
            {
                if (n < 1 || n > MaxColumn) return false;
                columnNumber = n;
                return true;
            }
            if (t.Length > 3) return false; // A..XFD 最多 3 字母
            n = 0;
            foreach (var c in t)
            {
                var u = char.ToUpperInvariant(c);
                if (u < 'A' || u > 'Z') return false; // 非 A..Z 一律拒绝
                n = n * 26 + ((u - 'A') + 1);
                // Stopping as soon as the running value passes 16384 rejects "XFE" (16385), while
                // "XFD" = 24·676 + 6·26 + 4 = 16384 passes.
                if (n > MaxColumn) return false;
            }
            columnNumber = n;
            return true;
        }

        /// <summary>列号 → 输入框字母表示 (1→A, 2→B)。</summary>
        public static string ToInput(int columnNumber) => Recipe.A1Range.ColumnLetter(columnNumber);
    }

    /// <summary>批注数据记录 — 单元格地址 + 批注文本(可为 null)。</summary>
    public sealed record CommentInfo(string Address, string? Text);
}
