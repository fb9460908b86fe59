/*
 * Scans an Excel selection cell by cell and returns each merged area it covers as a region
 * relative to the selection's top-left corner, with zero-based inclusive bounds. A merged area
 * that sticks out of the selection aborts the whole scan with a DratetraException. A boolean grid
 * marks every cell of an area already recorded, so each area is added once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Label = System.Windows.Forms.Label;
using Dratetra.Core.Algorithms;
using Dratetra.Core.Common;

namespace SelneZo
{
    public sealed partial class MallFormV2 : Form
    {
        /// <summary>
        /// 探测选区覆盖的所有合并区域（基于 Range.MergeCells / MergeArea）。
        /// 返回的区域以选区左上角为原点（0 起），按已覆盖标记去重。
        /// </summary>
        private static List<MergedCellRegion> DetectMergedRegions(Excel.Range target)
        {
            var regions = new List<MergedCellRegion>();
            int baseRow = target.Row;
            int baseCol = target.Column;
            int selRows = target.Rows.Count;
            int selCols = target.Columns.Count;
            // 避免重复处理已识别过的区域：按相对行列索引标记
            var seen = new bool[selRows, selCols];
            for (int r = 0; r < selRows; r++)
                for (int c = 0; c < selCols; c++)
                {
                    // Skip cells that belong to an area already recorded.
                    if (seen[r, c]) continue;
                    object mergeCellsRaw;
                    // A failed read of MergeCells is treated as unmerged.
                    try { mergeCellsRaw = target.Cells[r + 1, c + 1].MergeCells; }
                    catch { mergeCellsRaw = null; }
                    // MergeCells may come back as a bool or an int; a nonzero int counts as
                    // merged, and null or any other value counts as unmerged.
                    bool isMerged = mergeCellsRaw is bool mb ? mb : (mergeCellsRaw is int mi && mi != 0);
                    if (!isMerged) continue;
                    // MergeArea 返回实际覆盖的合并区域
                    dynamic mergeArea = target.Cells[r + 1, c + 1].MergeArea;
                    int mergeRow = mergeArea.Row;         // 1-based
                    int mergeCol = mergeArea.Column;      // 1-based
                    int mergeRows = mergeArea.Rows.Count;
                    int mergeCols = mergeArea.Columns.Count;
                    // 判定区域是否完整落在选区内
                    bool inside =
                        mergeRow >= baseRow && mergeCol >= baseCol &&
                        mergeRow + mergeRows - 1 <= baseRow + selRows - 1 &&
                        mergeCol + mergeCols - 1 <= baseCol + selCols - 1;
                    // Example: selection rows 5–8 and a merge starting at row 7 spanning 3 rows
                    // ends at row 9, so this throws and the message reports row 3.
                    if (!inside)
                        throw new DratetraException(
                            "合并区域超出排序选区范围（选区第 " + (mergeRow - baseRow + 1) + " 行起），无法安全排序——请调整选区包含完整合并区域");
                    // Example: base (5,2) and a 2×3 merge at (6,2) gives rows 1..2 and columns
                    // 0..2.
                    regions.Add(new MergedCellRegion(
                        mergeRow - baseRow,
                        mergeRow - baseRow + mergeRows - 1,
                        mergeCol - baseCol,
                        mergeCol - baseCol + mergeCols - 1));
                    // 标记所有落在选区内的格为已覆盖
                    for (int rr = mergeRow; rr < mergeRow + mergeRows; rr++)
                        for (int cc = mergeCol; cc < mergeCol + mergeCols; cc++)
                            if (rr >= baseRow && cc >= baseCol &&
                                rr <= baseRow + selRows - 1 && cc <= baseCol + selCols - 1)
                                seen[rr - baseRow, cc - baseCol] = true;
                }
            // Empty when the selection holds no merged cells.
            return regions;
        }
    }
}
