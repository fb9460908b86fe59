/*
 * Writes a user-supplied string into an Excel selection, and builds a short text preview of a
 * selection. The write path asks AiWriteValue.TryBuildWriteGrid to judge the value against the
 * selection's size. A value that is too large fails without writing anything. A grid is written
 * into a block anchored at the selection's top-left cell. Any other value is classified once and
 * assigned to the whole selection. Cells that will hold strings that are not formulas get text
 * format "@" before the values are assigned, and the out parameter reports which range was
 * written.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Common;

namespace SelneZo
{
    public sealed partial class MallFormV2 : Form
    {
        /// <summary>选区内容的简短预览：最多前 8 行、前 4 列，单格超过 20 字截断。</summary>
        private static string BuildRangePreview(Range target)
        {
            var sb = new System.Text.StringBuilder();
            const int previewMaxRows = 8;
            const int previewMaxCols = 4;
            // Rows are capped at 8 and columns at 4, so a 20×6 selection previews 8 rows of 4
            // cells each.
            int rows = Math.Min(target.Rows.Count, previewMaxRows);
            int cols = Math.Min(target.Columns.Count, previewMaxCols);
            for (int r = 1; r <= rows; r++)
            {
                if (r > 1)
                {
                    sb.Append("；");
                }

                // Each row is labelled with its absolute sheet row: for a range starting at row
                // 10, r=3 prints "12=".
                sb.Append(target.Row + r - 1).Append("=");
                for (int c = 1; c <= cols; c++)
                {
                    if (c > 1)
                    {
                        sb.Append("|");
                    }

                    try
                    {
                        // A null Value2 becomes empty text, and line breaks are flattened so the
                        // preview stays on one line; a cell read that throws shows "?" instead.
                        var cellText = (target.Cells[r, c].Value2 ?? "").ToString().Replace("\r", "").Replace("\n", " ");
                        sb.Append(cellText.Length > 20 ? cellText.Substring(0, 20) + "…" : cellText);
                    }
                    catch
                    {
                        sb.Append("?");
                    }
                }
            }
            // Only row truncation is reported; extra columns are dropped without a note.
            if (target.Rows.Count > rows)
            {
                sb.Append($"（共 {target.Rows.Count} 行，仅读前 {rows} 行）");
            }

            return sb.ToString();
        }

        internal static FeatureResult RunWriteValue(Range target, string value)
        {
            // Overload for callers that do not need the written range.
            return RunWriteValue(target, value, out _);
        }

        /// <summary>把值写入选区：可拆成表格时逐格写入，否则整体写入单一值；非公式文本设为文本格式。</summary>
        internal static FeatureResult RunWriteValue(Range target, string value, out Range writtenRange)
        {
            Dratetra.Core.Recipe.WriteGridKind gridKind = Dratetra.Core.Recipe.AiWriteValue.TryBuildWriteGrid(
                value,
                target.Rows.Count,
                target.Columns.Count,
                out object[,] grid,
                out string displayValue,
                out string plainStringReason);
            if (gridKind == Dratetra.Core.Recipe.WriteGridKind.TooLarge)
            {
                // 不得退化为单格写入：用户贴大量文本却只落 1 格比报错更糟（静默错误数据）
                writtenRange = target;
                return FeatureResult.Fail("值未写入：" + plainStringReason);
            }

            if (gridKind == Dratetra.Core.Recipe.WriteGridKind.Grid)
            {
                int rows = grid.GetLength(0);
                int cols = grid.GetLength(1);
                // Resize keeps the selection's top-left corner, so the block can be larger or
                // smaller than the selection.
                Range block = target.Resize[rows, cols];
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        object cell = grid[r, c];
                        // Doubles keep their existing format so Excel stores them as numbers.
                        if (cell is double)
                        {
                            continue;
                        }

                        string s = cell?.ToString() ?? "";
                        string sTrim = s.TrimStart();
                        bool longDigit = s.Length >= 16 && long.TryParse(s, out _);
                        if (longDigit || !sTrim.StartsWith("="))
                        {
                            try
                            {
                                // Cells is indexed linearly in row-major order from 1, so in a
                                // 3-column block r=1, c=2 maps to 1*3+2+1=6, the third cell of the
                                // second row.
                                block.Cells[r * cols + c + 1].NumberFormat = "@";
                            }
                            catch
                            {
                                // ignore
                            }
                        }
                    }
                }

                // Formats are set before the assignment so that Excel stores the marked strings as
                // text rather than converting them.
                block.Value2 = grid;
                writtenRange = block;
                return FeatureResult.Ok($"逐格写入 {rows * cols} 格（{rows} 行×{cols} 列）");
            }

            object cellValue = Dratetra.Core.Recipe.AiWriteValue.ClassifyCellValue(displayValue);
            // The same text-format rule as in the grid path, applied to the whole target at once.
            if (!(cellValue is double) && !displayValue.TrimStart().StartsWith("="))
            {
                try
                {
                    target.NumberFormat = "@";
                }
                catch
                {
                    // ignore
                }
            }

            // Assigning a single value to a multi-cell range fills every cell with it.
            target.Value2 = cellValue;
            writtenRange = target;
            return FeatureResult.Ok("写入「" + displayValue + "」");
        }

    }
}
