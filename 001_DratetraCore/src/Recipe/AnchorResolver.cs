using System.Text.RegularExpressions;
using Dratetra.Core.Common;

namespace Dratetra.Core.Recipe;

/// <summary>
/// 锚点解析：把 <c>@selection</c> 系锚点 + 选区地址解析为绝对区域地址。
/// 成员：<c>@selection</c>（= selection）/ <c>@selection.row(N)</c>（N=1 首行，越界回报）/
/// <c>@selection.col(N)</c>（N=1 首列）/ <c>@selection.below</c>（选区末行之下）。
/// 不识别的锚点（如 <c>@cell(D6)</c>）视为非法。
/// </summary>
public static class AnchorResolver
{
    /// <summary>
    /// Group 2 holds row or col, and group 3 holds N as digits. ".below" and the bare form leave
    /// group 3 empty.
    /// </summary>
    private static readonly Regex AnchorPattern =
        new(@"^@selection(\.(row|col)\((\d+)\)|\.below)?$", RegexOptions.Compiled);

    /// <summary>
    /// 锚点文本校验（装配期形状检查）：<c>@selection</c> 系成员
    /// （<c>@selection</c> / <c>@selection.row(N)</c>(N≥1) / <c>@selection.col(N)</c> / <c>@selection.below</c>）合法；
    /// 其余含 <c>@cell(...)</c>、非法括号语法、<c>@selection.row(0)</c>/<c>(-1)</c> 均 false。不依赖任何选区上下文。
    /// </summary>
    public static bool IsValidAnchor(string? anchor)
    {
        if (string.IsNullOrEmpty(anchor)) return false;
        var m = AnchorPattern.Match(anchor);
        if (!m.Success) return false;
        var indexText = m.Groups[3].Value;   // row/col 行列序号；其他后缀（.below/无）为空
        // The digit string may be too large for int, in which case TryParse fails and the anchor
        // is invalid. N must be at least 1.
        return indexText.Length == 0 || (int.TryParse(indexText, out var n) && n >= 1);
    }

    /// <summary>
    /// 解析锚点为绝对 A1 地址。选区 <paramref name="selectionAddress"/> 为 A1 地址。
    /// 非法锚点或 N 越界抛 <see cref="DratetraException"/>——承载方 catch 后回报。
    /// </summary>
    public static string Resolve(string anchor, string selectionAddress)
    {
        // The selection is parsed first, so a bad selection address fails before the anchor is
        // checked.
        var sel = A1Range.Parse(selectionAddress);
        if (!IsValidAnchor(anchor))
            throw new DratetraException($"锚点「{anchor}」非法（支持 @selection/@selection.row(N)/@selection.col(N)/@selection.below）");

        if (anchor == "@selection") return sel.ToString();
        if (anchor == "@selection.below")
            return new A1Range(sel.LastRow + 1, sel.LastRow + 1, sel.FirstCol, sel.LastCol).ToString();

        var m = AnchorPattern.Match(anchor);
        var n = int.Parse(m.Groups[3].Value);          // IsValidAnchor 已保数字 ≥1
        if (m.Groups[2].Value == "row")
        {
            var rowCount = sel.LastRow - sel.FirstRow + 1;
            if (n > rowCount)
                throw new DratetraException($"锚点「{anchor}」越界：选区只有 {rowCount} 行");
            // N is 1-based from the selection's first row. For example, with selection B3:D8 and
            // row(2), the result is B4:D4.
            return new A1Range(sel.FirstRow + n - 1, sel.FirstRow + n - 1, sel.FirstCol, sel.LastCol).ToString();
        }
        // col
        var colCount = sel.LastCol - sel.FirstCol + 1;
        if (n > colCount)
            throw new DratetraException($"锚点「{anchor}」越界：选区只有 {colCount} 列");
        // Column N is the full row height of the selection. For example, with B3:D8 and col(3),
        // the result is D3:D8.
        return new A1Range(sel.FirstRow, sel.LastRow, sel.FirstCol + n - 1, sel.FirstCol + n - 1).ToString();
    }
}
