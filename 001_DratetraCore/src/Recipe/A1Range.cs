/*
 * Converts A1-style addresses such as A1, $B$2 or A1:D10 into an immutable record of 1-based,
 * inclusive row and column bounds, and renders them back as text. Parse is strict: each endpoint
 * needs both letters and digits, and any fault throws DratetraException. TryParseRowSpan and
 * TryParseColSpan are the lenient path. They run through SplitEndpoints and TryParseEndpoint,
 * accept whole-row or whole-column endpoints such as 3:5 or A:D, and return false on failure.
 * ColumnLetter and ToString produce text that Parse reads back.
 */
using Dratetra.Core.Common;

namespace Dratetra.Core.Recipe;

/// <summary>
/// A1 选区地址（如 A1、A1:D10）解析与归一化。纯计算、完全跨平台。
/// 归一化为整型行列区间（1-based），供 apply_recipe 的跳过条件等校验「选区实际 rows/cols 与
/// 配方 scope 一致」。
/// </summary>
public sealed record A1Range(int FirstRow, int LastRow, int FirstCol, int LastCol)
{
    /// <summary>
    /// Upper bounds checked by every parse path and by ColumnLetter; the column limit corresponds
    /// to XFD, as ParseCell's error message says.
    /// </summary>
    private const int MaxRow = 1048576;
    private const int MaxCol = 16384;

    /// <summary>
    /// 解析 A1 地址。支持 2 种形态：
    /// 单格 <c>A1</c> → A1:A1；区域 <c>A1:D10</c> → 第 1 行~第 10 行、A~D 列。
    /// 非法抛 <see cref="DratetraException"/>。
    /// </summary>
    public static A1Range Parse(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            throw new DratetraException("地址为空，无法解析");

        // Dollar signs are dropped so absolute references like $A$1 parse like A1. Nothing is
        // trimmed here, so a leading space makes ParseCell throw.
        var parts = address.Replace("$", "").Split(':');
        if (parts.Length > 2)
            throw new DratetraException($"地址「{address}」格式非法（含多个冒号）");

        var (firstRow, firstCol) = ParseCell(parts[0], address);
        if (parts.Length == 1)
            return new A1Range(firstRow, firstRow, firstCol, firstCol);

        var (lastRow, lastCol) = ParseCell(parts[1], address);
        // Only the two-endpoint form needs this check: D10:A1 is rejected while A1:D10 passes.
        if (lastRow < firstRow || lastCol < firstCol)
            throw new DratetraException($"地址「{address}」非法（必须左上→右下）");
        return new A1Range(firstRow, lastRow, firstCol, lastCol);
    }

    /// <summary>
    /// 仅**解析正向**行区间（如 <c>A3</c>、<c>A3:D5</c>、<c>3:5</c>）——本方法不涉工作表/越界校验（那是承载方职责）。
    /// 各端须含行号；纯列 / 反转 / 含逗号 / 语法非法 → false。
    /// </summary>
    public static bool TryParseRowSpan(string address, out int firstRow, out int lastRow)
    {
        firstRow = 0;
        lastRow = 0;
        if (!SplitEndpoints(address, out var left, out var right)) return false;
        // The endpoint's column data is discarded, so A3:D5 yields rows 3..5 whatever its columns
        // are.
        if (!TryParseEndpoint(left, out var row1, out _, out var leftRow, out _)) return false;

        if (right is null)
        {
            if (!leftRow) return false;   // 单纯列 A 无行信息
            lastRow = firstRow = row1;
            return true;
        }

        if (!TryParseEndpoint(right, out var row2, out _, out var rightRow, out _)) return false;
        if (!leftRow || !rightRow || row2 < row1) return false;   // 反转/纯列-纯列 → 反例
        firstRow = row1;
        lastRow = row2;
        return true;
    }

    /// <summary>
    /// <see cref="TryParseRowSpan"/> 的列维对照：各端须含列字母；纯行 / 反转 / 含逗号 / 语法非法 → false。
    /// </summary>
    public static bool TryParseColSpan(string address, out int firstCol, out int lastCol)
    {
        firstCol = 0;
        lastCol = 0;
        if (!SplitEndpoints(address, out var left, out var right)) return false;
        // Mirror of the row case: A:D gives columns 1..4, while 3:5 fails at the leftCol check
        // below.
        if (!TryParseEndpoint(left, out _, out var col1, out _, out var leftCol)) return false;

        if (right is null)
        {
            if (!leftCol) return false;   // 单纯行 5 无列信息
            lastCol = firstCol = col1;
            return true;
        }

        if (!TryParseEndpoint(right, out _, out var col2, out _, out var rightCol)) return false;
        if (!leftCol || !rightCol || col2 < col1) return false;   // 反转/纯行-纯行 → 反例
        firstCol = col1;
        lastCol = col2;
        return true;
    }

    /// <summary>切地址为 1-2 段（切走 $ 与首尾空白；含逗号 → false）；null = 仅一段。</summary>
    private static bool SplitEndpoints(string address, out string left, out string? right)
    {
        left = null!;
        right = null;
        if (string.IsNullOrWhiteSpace(address)) return false;
        var clean = address.Replace("$", "").Trim();
        // Unlike Parse, whitespace was trimmed above; comma-separated multi-area addresses such as
        // A1,B2 are refused by both span methods.
        if (clean.IndexOf(',') >= 0) return false;
        var parts = clean.Split(':');
        if (parts.Length > 2) return false;
        left = parts[0];
        right = parts.Length == 2 ? parts[1] : null;
        // A dangling colon, as in A1: or :B2, leaves an empty half and fails.
        return left.Length > 0 && (right is null || right.Length > 0);
    }

    /// <summary>
    /// 解析端点：与 ParseCell 同语法（列字母≤3 + 纯数字行，均非法 → false），但允许纯列段
    /// （有列无行）/ 纯行段（有行无列）——用于区间正向判定。
    /// </summary>
    private static bool TryParseEndpoint(string part, out int row, out int col, out bool hasRow, out bool hasCol)
    {
        row = 0;
        col = 0;
        hasRow = false;
        hasCol = false;
        if (string.IsNullOrEmpty(part)) return false;
        int i = 0;
        while (i < part.Length && IsAsciiLetter(part[i])) i++;
        // At most three letters are allowed, so ABCD1 fails before any column value is computed.
        if (i > 3) return false;
        if (i > 0)
        {
            int c = 0;
            // Bijective base-26 with A=1: AB gives 1*26+2 = 28, and XFD gives 24*676+6*26+4 =
            // 16384.
            for (int k = 0; k < i; k++)
                c = c * 26 + (char.ToUpperInvariant(part[k]) - 'A' + 1);
            if (c < 1 || c > MaxCol) return false;
            col = c;
            hasCol = true;
        }
        // Everything after the letters must be a digit, so A1B or A-1 fails; a part made only of
        // letters skips this block and leaves hasRow false.
        if (i < part.Length)
        {
            for (int k = i; k < part.Length; k++)
                if (part[k] is < '0' or > '9') return false;
            // int.TryParse also catches overflow, so an over-long digit run like 99999999999 fails
            // instead of wrapping.
            if (!int.TryParse(part[i..], out var r) || r < 1 || r > MaxRow) return false;
            row = r;
            hasRow = true;
        }
        return hasRow || hasCol;
    }

    /// <summary>列号 → A1 列字母（1→A，27→AA；bijective base-26）。供「选区末行之下」锚点渲染。</summary>
    public static string ColumnLetter(int col)
    {
        if (col < 1 || col > MaxCol)
            throw new DratetraException($"列号「{col}」超出范围（1..{MaxCol}）");
        var s = "";
        while (col > 0)
        {
            // Decrementing before the remainder makes the base bijective: for 27, 26 gives A, then
            // 1 becomes 0 and gives A, so AA; for 26 the single step gives Z.
            col--;
            s = (char)('A' + col % 26) + s;
            col /= 26;
        }
        return s;
    }

    /// <summary>回归 A1 地址（round-trip，供锚点解析与诊断）：1×1 → `A5` / `B5`；其余 `A1:D10`。</summary>
    public override string ToString()
    {
        var a = ColumnLetter(FirstCol) + FirstRow;
        // A single cell prints without a colon, e.g. B5; anything else prints both corners, so the
        // output parses back to an equal record.
        return FirstRow == LastRow && FirstCol == LastCol
            ? a
            : $"{a}:{ColumnLetter(LastCol)}{LastRow}";
    }

    private static (int Row, int Col) ParseCell(string cell, string original)
    {
        int i = 0;
        while (i < cell.Length && IsAsciiLetter(cell[i])) i++;
        // Both letters and digits are required here, so a bare column A or a bare row 5 throws,
        // unlike in TryParseEndpoint.
        if (i == 0 || i > 3 || i == cell.Length)
            throw new DratetraException($"地址「{original}」格式非法（应为 列字母+行号）");

        int col = 0;
        for (int k = 0; k < i; k++)
        {
            var c = char.ToUpperInvariant(cell[k]);
            col = col * 26 + (c - 'A' + 1);
        }
        if (col > MaxCol)
            throw new DratetraException($"地址「{original}」列号超出上限（XFD）");

        for (int k = i; k < cell.Length; k++)
            if (cell[k] is < '0' or > '9')
                throw new DratetraException($"地址「{original}」格式非法（应为 列字母+行号）");
        // Rows outside 1..MaxRow throw, including 0 as in A0.
        if (!int.TryParse(cell[i..], out var row) || row < 1 || row > MaxRow)
            throw new DratetraException($"地址「{original}」行号非法（1..{MaxRow}）");
        return (row, col);
    }

    /// <summary>
    /// Only ASCII letters count; any other character ends the column part.
    /// </summary>
    private static bool IsAsciiLetter(char c) => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z';
}
