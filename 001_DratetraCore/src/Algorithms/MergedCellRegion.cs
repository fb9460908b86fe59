/*
 * Immutable bounds of a merged area, zero-based from the sort range's top-left and inclusive at
 * both ends, so rows 2 to 4 give RowSpan 3; MergedCellSorter checks the bounds before use.
 */
namespace Dratetra.Core.Algorithms;

/// <summary>
/// 合并区域（相对排序数据区左上角，0 起，首尾均含）。
/// </summary>
public sealed class MergedCellRegion
{
    public MergedCellRegion(int topRow, int bottomRow, int leftColumn, int rightColumn)
    {
        TopRow = topRow;
        BottomRow = bottomRow;
        LeftColumn = leftColumn;
        RightColumn = rightColumn;
    }

    public int TopRow { get; }
    public int BottomRow { get; }
    public int LeftColumn { get; }
    public int RightColumn { get; }

    /// <summary>跨越的行数（首尾均含）。</summary>
    public int RowSpan => BottomRow - TopRow + 1;
}
