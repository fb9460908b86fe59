/*
 * Output of MergedCellSorter.Sort: the input row objects in their new order, and the merged
 * regions already shifted to match.
 */
namespace Dratetra.Core.Algorithms;

/// <summary>
/// 合并单元格安全排序的结果：Rows 为按新顺序排列的原行对象（引用不变，调用方据此映射回原行号），
/// MergedRegions 为随行块移动后的合并区域。
/// </summary>
public sealed class MergedSortResult
{
    public MergedSortResult(IReadOnlyList<IReadOnlyList<object>> rows, IReadOnlyList<MergedCellRegion> mergedRegions)
    {
        Rows = rows;
        MergedRegions = mergedRegions;
    }

    public IReadOnlyList<IReadOnlyList<object>> Rows { get; }
    public IReadOnlyList<MergedCellRegion> MergedRegions { get; }
}
