/*
 * Inserts whole rows or columns next to the current selection and merges listed ranges on the host
 * worksheet, recording every change in the shared undo stack. All three methods read shared
 * fields: `_sheet` and `_selRange`, plus `_anchorRow`/`_anchorCol` when inserting before the
 * selection, so these must be set first. Failures come back as `FeatureResult.Fail` rather than
 * exceptions, and COM errors are formatted through `ComMessage`. `InsertLinesDirected` hands the
 * insert-before case to `InsertLines`.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    /// <summary>VSTO 工作簿宿主：插入行列、合并单元格，并记录撤销。</summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Inserts count full rows or columns starting at the anchor, shifting existing cells down
        /// or right. Example: anchor row 5 with count 3 addresses rows 5–7 of column 1, and
        /// `EntireRow` widens that to three whole rows.
        /// </summary>
        public FeatureResult InsertLines(bool isRows, int count)
        {
            try
            {
                if (_selRange == null) return FeatureResult.Fail("当前没有选区，请先选中要插入位置附近的单元格。");
                // Both checks run before any sheet change, so a rejected request leaves the
                // workbook untouched.
                if (count <= 0 || count > 1000) return FeatureResult.Fail("插入数量无效（1~1000）。");
                if (isRows)
                {
                    dynamic r = _sheet.Range[_sheet.Cells[_anchorRow, 1], _sheet.Cells[_anchorRow + count - 1, 1]];
                    r.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                    // The undo entry stores the same start and count that were inserted, so
                    // undoing removes exactly those lines.
                    AppAssembly.Undo.Record(new InsertLinesOperation("插入行", _sheet, true, _anchorRow, count));
                }
                else
                {
                    dynamic c = _sheet.Range[_sheet.Cells[1, _anchorCol], _sheet.Cells[1, _anchorCol + count - 1]];
                    c.EntireColumn.Insert(XlInsertShiftDirection.xlShiftToRight, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                    AppAssembly.Undo.Record(new InsertLinesOperation("插入列", _sheet, false, _anchorCol, count));
                }
                return FeatureResult.Ok("已插入 " + count + (isRows ? " 行" : " 列"));
            }
            catch (System.Runtime.InteropServices.COMException ex) { return FeatureResult.Fail(ComMessage("插入失败", ex)); }
            catch (Exception ex) { return FeatureResult.Fail("插入失败，原因：" + ex.Message); }
        }

        /// <summary>
        /// With after false this behaves exactly like `InsertLines`; with after true, insertion
        /// starts on the first row or column past the selection's end.
        /// </summary>
        public FeatureResult InsertLinesDirected(bool isRows, int count, bool after)
        {
            if (!after) return InsertLines(isRows, count);
            try
            {
                if (_selRange == null) return FeatureResult.Fail("当前没有选区，请先选中要插入位置附近的单元格。");
                if (count <= 0 || count > 1000) return FeatureResult.Fail("插入数量无效（1~1000）。");
                if (isRows)
                {
                    // Example: a selection over rows 10–12 gives 10 + 3 = 13, so five new rows
                    // occupy 13–17.
                    int after0 = _selRange.Row + _selRange.Rows.Count; // 紧接选区下方的 1 基行号
                    // 1048576 is the sheet's last row; the failure message reports how many rows
                    // remain below, never less than zero.
                    if (after0 + count - 1 > 1048576)
                        return FeatureResult.Fail("选区下方只剩 " + Math.Max(0, 1048576 - after0 + 1) + " 行，插不下 " + count + " 行；请减少数量或改选上方插入。");
                    dynamic r = _sheet.Range[_sheet.Cells[after0, 1], _sheet.Cells[after0 + count - 1, 1]];
                    r.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                    AppAssembly.Undo.Record(new InsertLinesOperation("插入行", _sheet, true, after0, count));
                    return FeatureResult.Ok("已在选区下方插入 " + count + " 行");
                }
                else
                {
                    int after0 = _selRange.Column + _selRange.Columns.Count;
                    // 16384 is the sheet's last column, checked the same way as rows.
                    if (after0 + count - 1 > 16384)
                        return FeatureResult.Fail("选区右侧只剩 " + Math.Max(0, 16384 - after0 + 1) + " 列，插不下 " + count + " 列；请减少数量或改选左侧插入。");
                    dynamic c = _sheet.Range[_sheet.Cells[1, after0], _sheet.Cells[1, after0 + count - 1]];
                    c.EntireColumn.Insert(XlInsertShiftDirection.xlShiftToRight, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                    AppAssembly.Undo.Record(new InsertLinesOperation("插入列", _sheet, false, after0, count));
                    return FeatureResult.Ok("已在选区右侧插入 " + count + " 列");
                }
            }
            catch (System.Runtime.InteropServices.COMException ex) { return FeatureResult.Fail(ComMessage("插入失败", ex)); }
            catch (Exception ex) { return FeatureResult.Fail("插入失败，原因：" + ex.Message); }
        }

        /// <summary>
        /// Merges each listed region and centers it both ways, collecting one undo per region; all
        /// of them are recorded as a single composite entry.
        /// </summary>
        public FeatureResult MergeCells(string[] a1List)
        {
            System.Collections.Generic.List<IUndoableOperation> undos = new System.Collections.Generic.List<IUndoableOperation>();
            try
            {
                if (a1List == null || a1List.Length == 0) return FeatureResult.Fail("没有可合并的区域。");
                if (a1List.Length > 60) return FeatureResult.Fail("合并区域过多（上限 60），请缩小范围。");
                foreach (string raw in a1List)
                {
                    // Dollar signs are stripped so absolute addresses work, and the stripped
                    // address is what the undo stores.
                    string a1 = raw.Replace("$", "");
                    Range rg = _sheet.Range[a1];
                    // Contents, prior merge state and both alignments are read before `Merge`,
                    // because merging and centering overwrite them.
                    RangeSnapshotData before = RangeIo.Capture(rg);
                    bool wasMerged = MergeRegionOperation.IsMerged(rg);
                    object ha = MergeRegionOperation.ReadAlignment(rg, true);
                    object va = MergeRegionOperation.ReadAlignment(rg, false);
                    rg.Merge();
                    rg.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                    rg.VerticalAlignment = XlVAlign.xlVAlignCenter;
                    undos.Add(MergeRegionOperation.ForMerge("合并单元格", _sheet, a1, before, wasMerged, ha, va));
                }
                AppAssembly.Undo.Record(new CompositeUndoOperation("合并单元格", undos));
                return FeatureResult.Ok("已合并 " + a1List.Length + " 个区域");
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // If a COM error stops the loop partway, regions already merged are still recorded
                // so the user can undo them.
                if (undos.Count > 0) AppAssembly.Undo.Record(new CompositeUndoOperation("合并单元格（部分完成）", undos));
                return FeatureResult.Fail(ComMessage("合并失败", ex));
            }
        }
    }
}
