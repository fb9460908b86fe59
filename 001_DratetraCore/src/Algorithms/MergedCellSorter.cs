/*
 * Sorts a table that contains row-spanning merged areas. It first groups rows into blocks that no
 * region crosses, then takes one key per block and sorts whole blocks. It rebuilds the rows in the
 * new order and shifts each region along with its block. CompareKeys places blanks, and
 * CompareValues with Rank sets the order of types and values.
 */
using System.Linq;
using Dratetra.Core.Common;

namespace Dratetra.Core.Algorithms;

/// <summary>
/// 含合并单元格的数据区排序：跨行的合并区域把所覆盖的行连成一个整体（行块），行块整体参与排序，
/// 合并区域随行块移动。空值总在最后；非空值按 数字 &lt; 文本 &lt; 逻辑值 &lt; 错误值 排列（与 Excel 一致），降序只反转非空值。
/// 同键保持原顺序。
/// </summary>
public static class MergedCellSorter
{
    public static MergedSortResult Sort(IReadOnlyList<IReadOnlyList<object>> rows, int keyIndex, bool descending,
        IReadOnlyList<MergedCellRegion> regions, bool dateText)
    {
        if (rows == null) throw new ArgumentNullException(nameof(rows));
        regions ??= Array.Empty<MergedCellRegion>();
        int n = rows.Count;
        // Every row must contain the key column and every region must fit within the row count,
        // otherwise the sort is refused; for columns only Right ≥ Left is required.
        foreach (var row in rows)
            if (keyIndex < 0 || keyIndex >= row.Count)
                throw new DratetraException("排序关键列超出数据列数，无法排序");
        foreach (var m in regions)
            if (m.TopRow < 0 || m.BottomRow >= n || m.BottomRow < m.TopRow || m.RightColumn < m.LeftColumn)
                throw new DratetraException("合并区域超出排序数据区（数据区第 " + (m.TopRow + 1) + " 行起），无法安全排序");

        // 行块：从每个块首行起，把起始于块内的跨行合并区域的末行并入，直至不再延伸。
        var blocks = new List<(int start, int end)>();
        for (int r = 0; r < n;)
        {
            int end = r;
            // Repeats until a full pass adds nothing, because one extension can bring another
            // region's top inside the block: regions on rows 2–4 and 4–6 turn a block starting at
            // 2 into 2–6.
            for (bool grew = true; grew;)
            {
                grew = false;
                foreach (var m in regions)
                    if (m.TopRow >= r && m.TopRow <= end && m.BottomRow > end) { end = m.BottomRow; grew = true; }
            }
            blocks.Add((r, end));
            r = end + 1;
        }

        var keyed = new List<(int start, int end, object key)>(blocks.Count);
        foreach (var (start, end) in blocks)
        {
            // All non-blank key values in a block must be equal under Equals; a block whose keys
            // are all blank keeps a null key and sorts with the blanks.
            object key = null!;
            for (int r = start; r <= end; r++)
            {
                object v = rows[r][keyIndex];
                if (IsBlank(v)) continue;
                if (key == null) key = v;
                else if (!Equals(key, v))
                    throw new DratetraException("第 " + (start + 1) + "-" + (end + 1) + " 行被合并单元格连成一体，但关键列在这几行取值不同，无法安全排序——请先取消该合并或换关键列");
            }
            keyed.Add((start, end, key));
        }

        var ordered = keyed
            .Select((b, i) => (b, i))
            .OrderBy(x => x, Comparer<((int start, int end, object key) b, int i)>.Create((x, y) =>
            {
                // Ties fall back to the original block position, so equal keys keep their input
                // order.
                int c = CompareKeys(x.b.key, y.b.key, descending, dateText);
                return c != 0 ? c : x.i.CompareTo(y.i);
            }))
            .Select(x => x.b)
            .ToList();

        var outRows = new List<IReadOnlyList<object>>(n);
        var outRegions = new List<MergedCellRegion>(regions.Count);
        foreach (var (start, end, _) in ordered)
        {
            // The shift moves regions from the block's old start to its new one: a block at rows
            // 3–4 that is output first gets shift −3, so its region becomes 0–1.
            int shift = outRows.Count - start;
            for (int r = start; r <= end; r++) outRows.Add(rows[r]);
            foreach (var m in regions)
                if (m.TopRow >= start && m.TopRow <= end)
                    outRegions.Add(new MergedCellRegion(m.TopRow + shift, m.BottomRow + shift, m.LeftColumn, m.RightColumn));
        }
        return new MergedSortResult(outRows, outRegions);
    }

    /// <summary>
    /// Only null, DBNull and the empty string are blank here; a whitespace-only string ranks as
    /// text.
    /// </summary>
    private static bool IsBlank(object? v) => v == null || v is DBNull || (v is string s && s.Length == 0);

    private static int CompareKeys(object? a, object? b, bool descending, bool dateText)
    {
        bool ba = IsBlank(a), bb = IsBlank(b);
        if (ba || bb) return ba == bb ? 0 : (ba ? 1 : -1);   // 空值总在最后
        int c = CompareValues(a!, b!, dateText);
        return descending ? -c : c;
    }

    private static int CompareValues(object a, object b, bool dateText)
    {
        int ra = Rank(a, dateText, out double na), rb = Rank(b, dateText, out double nb);
        // Different ranks decide first; for a descending sort CompareKeys negates this too, so
        // error values come first.
        if (ra != rb) return ra.CompareTo(rb);
        switch (ra)
        {
            case 0: return na.CompareTo(nb);
            case 1: return StringComparer.CurrentCultureIgnoreCase.Compare((string)a, (string)b);
            case 2: return ((bool)a).CompareTo((bool)b);
            // Error values compare equal to one another, leaving their order to the index
            // tiebreak.
            default: return 0;
        }
    }

    /// <summary>0 数字（含日期，日期文本列里的日期文本）、1 文本、2 逻辑值、3 错误值。</summary>
    private static int Rank(object v, bool dateText, out double number)
    {
        number = 0;
        if (CellValues.IsError(v)) return 3;
        if (v is bool) return 2;
        // Dates become OLE Automation numbers so they compare on the same scale as plain numbers.
        if (v is DateTime d) { number = d.ToOADate(); return 0; }
        if (CellValues.IsNumeric(v)) { number = Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture); return 0; }
        if (v is string s)
        {
            if (dateText && SortHeuristics.TryParseDateText(s, out DateTime dt)) { number = dt.ToOADate(); return 0; }
            return 1;
        }
        return 1;
    }
}
