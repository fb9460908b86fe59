/*
 * Computes cell addresses as plain A1 strings instead of Excel Range objects. TopLeft strips `$`
 * and any range tail to get the anchor cell, and SplitCell breaks that cell into letters and row.
 * Below and Offset shift the cell and re-check Excel's bounds, returning null rather than throwing
 * for any unparsable or off-sheet result.
 */
using System;

namespace Dratetra.Core.Common
{
    /// <summary>
    /// A1 地址纯逻辑 — 离屏 xUnit 可测。
    /// <para>表头映射读写都需要"首个单元格的地址"：Range.Address / CurrentRegion.Cells(1)
    /// 都可能返回区域形式（如 `"$B$4:$C$5"`），直接作为起点会让单元格锚点变成区域。</para>
    /// <para>这里把"取左上角单元格"做成纯字符串操作 — 不接触 COM 对象。
    /// 用户在区域里选了两列表头也不会出错（取左上角）。</para>
    /// </summary>
    public static class A1Address
    {
        /// <summary>从 A1/区域地址里取左上角单元格（去掉 `$` 的相对形式 `XR`）。
        /// 输入既可能是 `"$B$4"` 也可能是 `"$B$4:$C$5"`；区域取左上角。非法返回 null。</summary>
        public static string TopLeft(string a1)
        {
            if (string.IsNullOrWhiteSpace(a1)) return null;
            // Only the part before the first colon is kept, so "$B$4:$C$5" becomes "B4". This
            // method keeps the input's letter case, while Below and Offset return uppercase
            // letters.
            var firstCell = a1.Trim().Split(':')[0].Replace("$", "");
            return IsCell(firstCell) ? firstCell : null;
        }

        /// <summary>左上角单元格行号 +rows — 离屏 xUnit 可测（替代 Range.Offset）。
        /// <para>用纯字符串 A1 算式，绕开 Range 对象；越界返回 null。</para>
        /// </summary>
        public static string Below(string a1, int rows)
        {
            var tl = TopLeft(a1);
            if (tl == null) return null;
            var (letters, row) = SplitCell(tl);
            if (letters == null || row <= 0) return null;
            // Widening to long keeps row + rows from overflowing int before the bounds check.
            var r = (long)row + rows;
            if (r <= 0 || r > 1048576) return null;
            return letters + r;
        }

        public static string Offset(string a1, int rows, int cols)
        {
            var tl = TopLeft(a1);
            if (tl == null) return null;
            var (letters, row) = SplitCell(tl);
            if (letters == null || row <= 0) return null;
            var col = ColumnNumber(letters) + (long)cols;
            var r = (long)row + rows;
            // Excel 上限：A..XFD（1..16384）；行 1..1048576
            if (col < 1 || col > 16384) return null;
            if (r < 1 || r > 1048576) return null;
            // Example: Offset("$B$4:$C$5", 1, 2) takes "B4", moves to column 2+2=4 and row 5, and
            // returns "D5".
            return ColumnLetters(col) + r;
        }

        private static long ColumnNumber(string letters)
        {
            long n = 0;
            for (int i = 0; i < letters.Length; i++)
                n = n * 26 + ((letters[i] - 'A') + 1);
            return n;
        }

        /// <summary>
        /// This is bijective base 26: subtracting 1 before each digit makes 26 map to "Z" and 27 to
        /// "AA". For example, 28 gives 27%26=1 → "B", then 27/26=1 → "A", so "AB".
        /// </summary>
        private static string ColumnLetters(long number)
        {
            var s = "";
            var n = number;
            while (n > 0)
            {
                n -= 1;
                s = ((char)('A' + (n % 26))) + s;
                n /= 26;
            }
            return s;
        }

        private static (string letters, int row) SplitCell(string cell)
        {
            int i = 0;
            while (i < cell.Length && char.IsLetter(cell[i])) i++;
            // Input with no leading letters ("4B") or no digits ("B") gives (null, 0), as do a
            // non-numeric tail ("B4X") and row 0.
            if (i == 0 || i == cell.Length) return (null, 0);
            var letters = cell.Substring(0, i).ToUpperInvariant();
            return int.TryParse(cell.Substring(i), out var row) && row > 0 ? (letters, row) : (null, 0);
        }

        private static bool IsCell(string s)
        {
            var (letters, row) = SplitCell(s);
            return letters != null && row > 0;
        }
    }
}
