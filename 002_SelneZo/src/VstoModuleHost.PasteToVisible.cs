/*
 * Pastes a two-dimensional block of values into only the visible cells of the current selection,
 * and applies print options to the sheet's page setup. For the paste, each selected area is
 * described to VisiblePastePlanner with lazily cached hidden-row and hidden-column lookups. The
 * returned target cells are first used to snapshot a bounding rectangle per area, then written in
 * row-major order, then recorded as undo operations with before and after snapshots. Both methods
 * read shared host state (_selRange, _sheet) and wrap COM failures in DratetraException.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    /// <summary>
    /// 把 VSTO 的 Excel COM 对象适配为 DratetraModules 所需的 <see cref="IDratetraHost"/>。
    /// 同一个实例同时把业务模块的写操作转入撤销队列。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Returns the number of written cells both in the message and as the result count.
        /// </summary>
        public FeatureResult PasteToVisible(object[,] values)
        {
            // Empty input is rejected before the selection is checked, so an empty paste reports
            // missing data even when nothing is selected.
            if (values == null || values.GetLength(0) == 0 || values.GetLength(1) == 0)
            {
                throw new DratetraException("没有要粘贴的数据。");
            }
            if (_selRange == null)
            {
                throw new DratetraException("当前没有选区，请先选中要粘贴的区域。");
            }
            int rows = values.GetLength(0), cols = values.GetLength(1);
            // The product is computed in long to avoid int overflow; for example 400 rows by 300
            // columns gives 120000 and is refused.
            if ((long)rows * cols > 100000)
            {
                throw new DratetraException("数据超过 10 万格，请分批粘贴。");
            }
            try
            {
                // A multi-area selection has one entry per rectangle, and Excel indexes Areas from
                // 1.
                Excel.Areas areas = _selRange.Areas;
                var definitions = new List<VisiblePastePlanner.Area>(areas.Count);
                for (int a = 1; a <= areas.Count; a++)
                {
                    Excel.Range current = areas[a];
                    var rowHidden = new Dictionary<int, bool>();
                    var columnHidden = new Dictionary<int, bool>();
                    // Caches each area-relative row's hidden flag so every row costs at most one
                    // COM call, however often the planner asks.
                    Func<int, bool> hiddenRow = r =>
                    {
                        bool hidden;
                        if (!rowHidden.TryGetValue(r, out hidden))
                        {
                            hidden = current.Rows[r].EntireRow.Hidden;
                            rowHidden[r] = hidden;
                        }
                        return hidden;
                    };
                    Func<int, bool> hiddenColumn = c =>
                    {
                        bool hidden;
                        if (!columnHidden.TryGetValue(c, out hidden))
                        {
                            hidden = current.Columns[c].EntireColumn.Hidden;
                            columnHidden[c] = hidden;
                        }
                        return hidden;
                    };
                    // The planner receives each area's size and the two lookups, and Plan returns
                    // at most rows*cols targets whose AreaIndex is 0-based.
                    definitions.Add(new VisiblePastePlanner.Area(
                        current.Rows.Count, current.Columns.Count, hiddenRow, hiddenColumn));
                }
                IReadOnlyList<VisiblePastePlanner.Cell> targets =
                    VisiblePastePlanner.Plan(definitions, rows * cols);

                // These arrays track, per area, the bounding rectangle of the cells the planner
                // chose.
                var minRow = new int[areas.Count];
                var maxRow = new int[areas.Count];
                var minCol = new int[areas.Count];
                var maxCol = new int[areas.Count];
                for (int i = 0; i < areas.Count; i++)
                {
                    // Minimums start at int.MaxValue and maximums stay 0, so an area that got no
                    // targets keeps a maximum row of 0 and is skipped below.
                    minRow[i] = int.MaxValue;
                    minCol[i] = int.MaxValue;
                }
                foreach (VisiblePastePlanner.Cell target in targets)
                {
                    int area = target.AreaIndex;
                    if (target.Row < minRow[area]) minRow[area] = target.Row;
                    if (target.Row > maxRow[area]) maxRow[area] = target.Row;
                    if (target.Column < minCol[area]) minCol[area] = target.Column;
                    if (target.Column > maxCol[area]) maxCol[area] = target.Column;
                }

                var changedRanges = new Excel.Range[areas.Count];
                var snapshots = new RangeSnapshotData[areas.Count];
                for (int a = 0; a < areas.Count; a++)
                {
                    if (maxRow[a] == 0)
                    {
                        continue;
                    }
                    Excel.Range currentArea = areas[a + 1];
                    // The rectangle runs from the min corner to the max corner; targets at (1,1)
                    // and (3,2) give rows 1 to 3 and columns 1 to 2, hidden row 2 included. It is
                    // captured before any write so undo can restore it.
                    Excel.Range changed = _selRange.Worksheet.Range[
                        currentArea.Cells[minRow[a], minCol[a]],
                        currentArea.Cells[maxRow[a], maxCol[a]]];
                    changedRanges[a] = changed;
                    snapshots[a] = RangeIo.Capture(changed);
                }

                int pasted = 0;
                foreach (VisiblePastePlanner.Cell target in targets)
                {
                    Excel.Range cell = areas[target.AreaIndex + 1].Cells[target.Row, target.Column];
                    // The running count maps targets onto values row by row; with cols = 3, the
                    // fifth target (pasted = 4) takes values[1,1].
                    object value = values[pasted / cols, pasted % cols];
                    // The text format is set before the value so that Excel stores the value as
                    // text.
                    if (VisiblePastePlanner.RequiresTextFormat(value))
                    {
                        cell.NumberFormat = "@";
                    }
                    cell.Value2 = value;
                    pasted++;
                }

                // Each touched area gets its own undo record, whose after-state is captured only
                // once all writes are done.
                for (int a = 0; a < areas.Count; a++)
                {
                    if (changedRanges[a] != null)
                    {
                        AppAssembly.Undo.Record(new RangeSnapshotOperation(
                            "粘贴到可见单元格", changedRanges[a], snapshots[a],
                            RangeIo.Capture(changedRanges[a])));
                    }
                }
                return FeatureResult.Ok("已粘贴 " + pasted + " 格（跳过隐藏行、隐藏列）。", pasted, 0);
            }
            catch (COMException cex)
            {
                // DratetraException raised inside the try is not a COMException, so it passes
                // through unchanged.
                throw new DratetraException(ComMessage("粘贴到可见单元格失败", cex));
            }
        }

        // ── 打印选项（PageSetup 属性链，WPS 对部分属性不支持，逐项容错） ──
        public FeatureResult SetPrintOptions(bool duplex, int pagesPerSheet, bool landscape)
        {
            // Zero means pages per sheet is left unchanged.
            if (pagesPerSheet < 0 || pagesPerSheet > 4)
            {
                throw new DratetraException("每页版数需在 0~4 之间（0 表示不改）。");
            }
            var done = new List<string>();
            try
            {
                Excel.PageSetup ps = _sheet.PageSetup;
                // Orientation sits outside the inner tries, so a COM failure here aborts the whole
                // method through the outer catch.
                ps.Orientation = landscape ? Excel.XlPageOrientation.xlLandscape : Excel.XlPageOrientation.xlPortrait;
                done.Add(landscape ? "横向" : "纵向");

                try
                {
                    ((dynamic)ps).Duplex = duplex ? 2 : -4103;
                    done.Add(duplex ? "双面打印" : "单面打印");
                }
                catch (Exception ex)
                {
                    // A failure only matters when double-sided printing was requested; turning it
                    // off is logged and skipped.
                    if (duplex)
                    {
                        throw new DratetraException("当前 WPS/Excel 版本不支持双面打印设置，请在打印对话框中手动选择双面。");
                    }
                    ThisAddIn.SafeLog("MODULE Duplex 关单面忽略失败：" + ex.Message);
                }

                if (pagesPerSheet > 0)
                {
                    try
                    {
                        ((dynamic)ps).PagesPerSheet = pagesPerSheet;
                        done.Add("每页 " + pagesPerSheet + " 版");
                    }
                    catch (Exception ex)
                    {
                        ThisAddIn.SafeLog("MODULE PagesPerSheet 不受支持，回退 Zoom：" + ex.Message);
                        // The fallback zoom maps 1 to 100, 2 to 70, 3 to 55 and 4 to 45 percent.
                        ps.Zoom = pagesPerSheet == 1 ? 100 : pagesPerSheet == 2 ? 70 : pagesPerSheet == 3 ? 55 : 45;
                        done.Add("已按缩放 " + ps.Zoom + "% 模拟每页 " + pagesPerSheet + " 版");
                    }
                }
                // The message lists only the settings that were applied, joined in the order they
                // were set.
                return FeatureResult.Ok("已设置打印选项：" + string.Join("、", done.ToArray()) + "。", 0, 0);
            }
            catch (COMException cex)
            {
                throw new DratetraException(ComMessage("设置打印选项失败", cex));
            }
        }
    }
}
