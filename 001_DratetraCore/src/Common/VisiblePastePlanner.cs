/*
 * Lists paste targets that skip hidden rows and columns, and flags strings that Excel would
 * reinterpret on entry. Plan walks the areas in order, then the rows, then the columns within each
 * row, and stops at max. RequiresTextFormat is independent of Plan and works on single values.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dratetra.Core.Common;

/// <summary>
/// 粘贴到可见单元格：按区域顺序、区域内逐行（行内逐列）列出未隐藏的目标格，至多 max 个；
/// 并判定哪些文本值写入时会被 Excel 转换（须先设为文本格式）。
/// </summary>
public static class VisiblePastePlanner
{
    /// <summary>一个选区块：行列数与隐藏判定（参数为块内 1 起的行号/列号）。</summary>
    public sealed class Area
    {
        public Area(int rows, int columns, Func<int, bool> hiddenRow, Func<int, bool> hiddenColumn)
        {
            Rows = rows;
            Columns = columns;
            HiddenRow = hiddenRow;
            HiddenColumn = hiddenColumn;
        }

        public int Rows { get; }
        public int Columns { get; }
        public Func<int, bool> HiddenRow { get; }
        public Func<int, bool> HiddenColumn { get; }
    }

    /// <summary>目标格：AreaIndex 0 起；Row/Column 为块内 1 起。</summary>
    public readonly struct Cell
    {
        public Cell(int areaIndex, int row, int column)
        {
            AreaIndex = areaIndex;
            Row = row;
            Column = column;
        }

        public int AreaIndex { get; }
        public int Row { get; }
        public int Column { get; }
    }

    public static IReadOnlyList<Cell> Plan(IList<Area> areas, int max)
    {
        var cells = new List<Cell>();
        // Null areas or a non-positive max give an empty list.
        if (areas == null || max <= 0) return cells;
        for (int a = 0; a < areas.Count; a++)
        {
            var area = areas[a];
            // Visible columns are found once per area; an area with none is skipped without
            // querying its rows.
            var visibleColumns = new List<int>();
            for (int c = 1; c <= area.Columns; c++)
                if (!area.HiddenColumn(c)) visibleColumns.Add(c);
            if (visibleColumns.Count == 0) continue;
            for (int r = 1; r <= area.Rows; r++)
            {
                if (area.HiddenRow(r)) continue;
                foreach (int c in visibleColumns)
                {
                    cells.Add(new Cell(a, r, c));
                    // Stops exactly at max: two visible columns, rows 1–3 with row 2 hidden and
                    // max 3 give (1,c1), (1,c2), (3,c1).
                    if (cells.Count == max) return cells;
                }
            }
        }
        return cells;
    }

    private static readonly Regex DateOrTime = new Regex(
        @"^(\d{1,4}[/\-.]\d{1,2}([/\-.]\d{1,4})?|\d{1,2}:\d{2}(:\d{2})?|\d{4}年\d{1,2}月(\d{1,2}日)?|\d{1,2}月\d{1,2}日)$");

    /// <summary>
    /// 文本写入会被 Excel 改写时为 true：数字样文本（含前导零、千分位、百分号、科学计数）、日期/时间样文本、
    /// TRUE/FALSE、以 = 开头（会变公式）。非文本值为 false。
    /// </summary>
    public static bool RequiresTextFormat(object? value)
    {
        if (!(value is string s)) return false;
        string t = s.Trim();
        if (t.Length == 0) return false;
        if (t[0] == '=') return true;
        if (t.Equals("TRUE", StringComparison.OrdinalIgnoreCase) || t.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return true;
        // A trailing % is dropped before the number test, so 12% passes; leading zeros, thousands
        // separators, signs and exponents such as 1e5 also parse as numbers.
        string number = t.EndsWith("%", StringComparison.Ordinal) ? t.Substring(0, t.Length - 1) : t;
        if (double.TryParse(number, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _)) return true;
        // Catches short date and time shapes such as 3/5, 2024-3-5, 12:30, and year-month forms
        // written with Chinese characters.
        return DateOrTime.IsMatch(t);
    }
}
