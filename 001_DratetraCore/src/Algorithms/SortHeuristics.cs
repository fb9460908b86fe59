/*
 * Two checks on raw cell values before sorting: whether a first value reads as a header, and
 * whether a key column holds date text. Both rely on TryParseDateText, which accepts only the
 * fixed formats below.
 */
using System.Globalization;
using System.Linq;
using Dratetra.Core.Common;

namespace Dratetra.Core.Algorithms;

/// <summary>
/// 排序前的两个判定：首行是否为表头、关键列是否为“日期文本”列（按文本排会把 2024/10/1 排在 2024/2/1 前）。
/// </summary>
public static class SortHeuristics
{
    /// <summary>
    /// Single-letter M, d and H accept one or two digits, so both 2024-3-5 and 2024-03-05 match;
    /// the T in the last format is a literal separator.
    /// </summary>
    private static readonly string[] DateFormats =
    {
        "yyyy/M/d", "yyyy-M-d", "yyyy.M.d", "yyyy年M月d日",
        "yyyy/M/d H:mm", "yyyy-M-d H:mm", "yyyy/M/d H:mm:ss", "yyyy-M-d H:mm:ss", "yyyy-M-dTH:mm:ss",
    };

    /// <summary>日期文本（如 2024/3/5、2024-03-05、2024年3月5日，可带时间）→ 日期。</summary>
    public static bool TryParseDateText(string? text, out DateTime date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        return DateTime.TryParseExact(text!.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
    }

    /// <summary>
    /// 日期文本列：非空值里至少有一个日期文本，且其余非空值都是日期文本或数字（Excel 真日期即数字）。
    /// </summary>
    public static bool IsDateTextColumn(IReadOnlyList<object?> values)
    {
        // Only date strings set this flag, so a column of plain numbers returns false, as does an
        // empty or all-blank column; any non-date string or other type ends the scan with false.
        bool any = false;
        foreach (var v in values ?? Array.Empty<object?>())
        {
            if (IsBlank(v)) continue;
            if (v is string s)
            {
                if (!TryParseDateText(s, out _)) return false;
                any = true;
            }
            else if (!CellValues.IsNumeric(v) && !(v is DateTime)) return false;
        }
        return any;
    }

    /// <summary>
    /// 首值像表头：它是非数字、非日期的文本，且其下的数据要么多数是数字/日期，
    /// 要么都是等长文本而首值长度不同（同 CSV 表头嗅探的类型/长度两条规则）。
    /// </summary>
    public static bool LooksLikeHeader(object? first, IReadOnlyList<object?> rest)
    {
        if (!(first is string head) || head.Trim().Length == 0) return false;
        if (IsNumberLike(head)) return false;
        var data = (rest ?? Array.Empty<object?>()).Where(v => !IsBlank(v)).ToList();
        if (data.Count == 0) return false;
        int numeric = data.Count(v => CellValues.IsNumeric(v) || v is DateTime || (v is string s && IsNumberLike(s)));
        // More than half numeric or date wins: with rest 10, 20 and "x", 2 × 2 > 3 gives true; any
        // numeric count short of a majority rules out the length test.
        if (numeric * 2 > data.Count) return true;
        if (numeric > 0) return false;
        var lengths = data.Select(v => CellValues.ToText(v).Trim().Length).Distinct().ToList();
        // Head "Name" over "abc" and "def" gives the single length 3, which differs from 4, so the
        // result is true.
        return lengths.Count == 1 && lengths[0] != head.Trim().Length;
    }

    private static bool IsNumberLike(string s)
        => double.TryParse(s.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _)
           || TryParseDateText(s, out _);

    /// <summary>
    /// Unlike MergedCellSorter, whitespace-only strings count as blank here.
    /// </summary>
    private static bool IsBlank(object? v) => v == null || v is DBNull || (v is string s && s.Trim().Length == 0);
}
