/*
 * Implements row- and range-level sheet actions for the host: unmerging merged regions and filling
 * them with their top-left value, selecting and scrolling to addresses, listing sheets, reading
 * ranges with a cell cap, picking workbook files, and deleting or inserting whole rows. All
 * actions work on the shared _sheet, and DeleteRows also depends on _selRange and _anchorRow to
 * turn selection-relative offsets into sheet rows. The methods that change the sheet record undo
 * operations through AppAssembly.Undo: UnmergeAndFill records one composite after its loop (or a
 * partial one on failure), DeleteRows records a snapshot before deleting, and InsertRowsAt records
 * after inserting. Count limits on areas, rows and cells are checked before any cell is changed.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    /// <summary>VSTO 侧对 Dratetra.Core 的宿主实现。</summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        public FeatureResult UnmergeAndFill(string[] a1List)
        {
            // Holds one undo operation per finished area, so the catch blocks can still record the
            // areas already unmerged when a later area fails.
            var ops = new List<IUndoableOperation>();
            try
            {
                if (a1List == null || a1List.Length == 0)
                    return FeatureResult.Fail("没有可取消合并的区域。");
                // This limit counts the input addresses; the one below counts the merged regions
                // found inside them, since one selection can contain many merges.
                if (a1List.Length > 60)
                    return FeatureResult.Fail("区域过多（上限 60），请缩小范围。");

                // 选区 → 实际合并区（去重，稳定 A1，保持顺序）
                var areas = new List<string>();
                // The case-insensitive set on $-stripped addresses makes "$A$1:$B$2" and "a1:b2"
                // count as one region, while the areas list keeps first-seen order.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var a in a1List)
                {
                    foreach (var m in GetMergedAreas(a))
                    {
                        var n = m.Replace("$", "");
                        if (seen.Add(n)) areas.Add(n);
                    }
                }

                if (areas.Count == 0)
                    return FeatureResult.Fail("选区内没有合并单元格，无需取消合并。");
                if (areas.Count > 60)
                    return FeatureResult.Fail($"选区内合并单元格过多（{areas.Count} 处，上限 60），请缩小范围后重试。");

                // 逐块：记录 → 取消合并 → 填充（原左上值）
                foreach (var addr in areas)
                {
                    var area = _sheet.Range[addr];
                    var before = RangeIo.Capture(area);
                    // Merge state and both alignments must be read before UnMerge changes them;
                    // they are handed to the undo operation so it can restore the merge.
                    bool wasMerged = MergeRegionOperation.IsMerged(area);
                    var hAlign = MergeRegionOperation.ReadAlignment(area, horizontal: true);
                    var vAlign = MergeRegionOperation.ReadAlignment(area, horizontal: false);

                    // Read before UnMerge because afterwards only the top-left cell keeps the
                    // value and the rest are empty.
                    object firstVal = area.Cells[1, 1].Value2;
                    area.UnMerge();
                    // 文本型数字（如学号）若不预设 @ 会被识别为数值并显示为科学计数，必须预设 @
                    bool textNumber = firstVal is string s && double.TryParse(s, out _);
                    if (textNumber)
                        area.NumberFormat = "@";
                    // Assigning one scalar to a multi-cell range writes it into every cell of the
                    // former merge.
                    area.Value2 = firstVal;  // 整体赋值（而非逐格），撤销可原样还原

                    ops.Add(MergeRegionOperation.ForUnmergeFill("取消合并并填充", _sheet, addr,
                        before, wasMerged, hAlign, vAlign, firstVal, textNumber));
                }

                // Recorded once after all areas, so a single undo reverts every area together.
                AppAssembly.Undo.Record(new CompositeUndoOperation("取消合并并填充", ops));
                return FeatureResult.Ok($"已取消合并并填充 {areas.Count} 处", 0, 0);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // 部分已完成的块也落撤销记录
                if (ops.Count > 0)
                    AppAssembly.Undo.Record(new CompositeUndoOperation("取消合并并填充（部分完成）", ops));
                return FeatureResult.Fail(ComMessage("取消合并失败", ex));
            }
            catch (DratetraException ex)
            {
                if (ops.Count > 0)
                    AppAssembly.Undo.Record(new CompositeUndoOperation("取消合并并填充（部分完成）", ops));
                return FeatureResult.Fail(ex.Message);
            }
        }

        public FeatureResult SelectCells(string[] a1List)
        {
            try
            {
                if (a1List == null || a1List.Length == 0)
                    return FeatureResult.Fail("没有可定位的单元格。");
                if (a1List.Length > 60)
                    return FeatureResult.Fail("定位结果过多（上限 60 处），请缩小范围。");

                // Joins the addresses into one comma-separated multi-area reference, e.g.
                // ["$A$1","B3:C4"] becomes "A1,B3:C4", so they are selected together in one call.
                string addr = string.Join(",", Array.ConvertAll(a1List, a => a.Replace("$", "")));
                _sheet.Range[addr].Select();
                // Failures while activating or scrolling are swallowed here, so the selection made
                // above is still reported as success.
                try
                {
                    var first = _sheet.Range[a1List[0].Replace("$", "")];
                    first.Activate();
                    var win = _sheet.Application.ActiveWindow;
                    if (win != null)
                    {
                        // Example: a first cell at row 10, column 5 scrolls to row 7, column 3,
                        // leaving some context above and to the left; Math.Max keeps the values at
                        // least 1 near the sheet edge.
                        win.ScrollRow = Math.Max(1, first.Row - 3);
                        win.ScrollColumn = Math.Max(1, first.Column - 2);
                    }
                }
                catch (System.Runtime.InteropServices.COMException) { }
                return FeatureResult.Ok($"已定位 {a1List.Length} 处", 0, 0);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                return FeatureResult.Fail(ComMessage("定位失败", ex));
            }
        }

        public string[] ListSheetNames()
        {
            // Names come back in the workbook's Worksheets order.
            var wb = _sheet.Parent as Workbook;
            var names = new List<string>();
            foreach (Worksheet ws in wb.Worksheets)
                names.Add(ws.Name);
            return names.ToArray();
        }

        public object[,] ReadRange(string sheetName, string a1Address)
        {
            var wb = _sheet.Parent as Workbook;
            var ws = wb.Worksheets[sheetName] as Worksheet;
            if (ws == null)
                throw new InvalidOperationException($"找不到工作表「{sheetName}」。");
            var r = ws.Range[a1Address];
            // The cell count is checked before any values are read, so an oversized address throws
            // instead of returning a huge array.
            if (r.Cells.Count > 100000)
                throw new InvalidOperationException($"读取区域过大（{r.Cells.Count} 格，上限 10 万），请缩小范围。");
            return RangeIo.NormalizeValues(r);
        }

        public string[] PickWorkbookFiles()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择工作簿";
                dlg.Filter = "Excel 工作簿|*.xlsx;*.xls|所有文件|*.*";
                dlg.Multiselect = true;
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileNames : new string[0];
            }
        }

        public object[,] ReadWorkbookRange(string filePath, string a1Address) => ReadWorkbookRange(filePath, "", a1Address);

        /// <summary>
        /// Offsets are 0-based relative to the selection's first row (_anchorRow); invalid input
        /// throws DratetraException rather than returning a Fail result.
        /// </summary>
        public FeatureResult DeleteRows(int[] rowOffsets)
        {
            if (_selRange == null) throw new DratetraException("当前没有选区，请先选中要删除的行。");
            if (rowOffsets == null || rowOffsets.Length == 0) throw new DratetraException("没有可删除的行。");
            if (rowOffsets.Length > 1000) throw new DratetraException("删除行数超过 1000 行，请缩小选区后重试。");

            int totalRows = _selRange.Rows.Count;
            foreach (var off in rowOffsets)
                if (off < 0 || off >= totalRows) throw new DratetraException($"删除行偏移越界（0~{totalRows - 1}）。");

            // Sorting a clone leaves the caller's array in its original order.
            var offsets = (int[])rowOffsets.Clone();
            Array.Sort(offsets);
            // 去重；之后倒序（自下而上）删行，上方行号不随之变化
            var distinct = new List<int>();
            foreach (var r in offsets)
                if (distinct.Count == 0 || distinct[distinct.Count - 1] != r)
                    distinct.Add(r);

            var used = _sheet.UsedRange;
            // lastCol is the used range's right edge; the snapshot spans column 1 through it for
            // every selected row.
            int lastCol = used.Column + used.Columns.Count - 1;

            // 删前整区快照 + 行样式快照，供撤销
            var wholeRows = _sheet.Range[_sheet.Cells[_anchorRow, 1], _sheet.Cells[_anchorRow + totalRows - 1, lastCol]];
            var wholeSnapshot = RangeIo.Capture(wholeRows);
            var distinctArr = distinct.ToArray();
            var styles = RowStylesSnapshot.Capture(wholeRows, distinctArr);
            // Recorded before deleting because the snapshot must hold the rows as they were.
            AppAssembly.Undo.Record(new RowsSnapshotOperation("删除行", wholeRows, wholeSnapshot, distinctArr, styles));

            // Bottom-up order: with anchor 10 and offsets {1,3}, row 13 is deleted before row 11;
            // deleting 11 first would shift the target up to row 12.
            for (int i = distinct.Count - 1; i >= 0; i--)
            {
                // distinct[i] 是 0 基偏移，Excel 里的实际行号要加 anchorRow
                int excelRow = _anchorRow + distinct[i];
                // EntireRow removes the full sheet row, not just columns A through lastCol.
                _sheet.Range[$"A{excelRow}:{Dratetra.Core.Recipe.A1Range.ColumnLetter(lastCol)}{excelRow}"].EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
            }

            return FeatureResult.Ok($"已删除 {distinct.Count} 行。", distinct.Count, 0);
        }

        public FeatureResult InsertRowsAt(int[] firstRows1Based, int count)
        {
            if (count < 1 || count > 1000) return FeatureResult.Fail("插入行数无效（1~1000）。");
            if (firstRows1Based == null || firstRows1Based.Length == 0) return FeatureResult.Fail("没有指定插入位置。");
            foreach (var r in firstRows1Based)
                if (r < 1 || r > 1048576) return FeatureResult.Fail("插入位置无效（1~1048576）。");

            // Sorting and removing adjacent duplicates turns {5,2,5} into {2,5}.
            var sorted = (int[])firstRows1Based.Clone();
            Array.Sort(sorted);
            var distinct = new List<int>();
            foreach (var r in sorted)
                if (distinct.Count == 0 || distinct[distinct.Count - 1] != r) distinct.Add(r);

            // 从下往上插入，不改变此前相对行序
            for (int i = distinct.Count - 1; i >= 0; i--)
            {
                // Bottom-up again: with count 2 and positions {2,5}, inserting at 5 first leaves
                // row 2 unchanged, so each position still refers to the sheet as it was before the
                // call.
                int row = distinct[i];
                // Inserts count rows starting at row, taking formats from the row above.
                _sheet.Range[_sheet.Cells[row, 1], _sheet.Cells[row + count - 1, 1]].EntireRow.Insert(
                    Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftDown,
                    Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
            }
            AppAssembly.Undo.Record(new InsertRowsAtOperation("插入行", _sheet, distinct.ToArray(), count, true));
            // The total is positions times count, e.g. 2 positions with count 3 report 6 rows.
            return FeatureResult.Ok($"已插入 {distinct.Count * count} 行。", distinct.Count * count, 0);
        }
    }
}
