/*
 * Carries out worksheet and workbook operations on Excel through COM interop. It batch-fills cell
 * colors with undo recording, reads sheet names and ranges from external files, creates and
 * deletes sheets, copies rows and column widths into another sheet, and exports rows to a newly
 * saved workbook. Most operations find the current workbook through the active sheet's Parent and
 * look up target sheets with FindSheet. Several of them reactivate _sheet afterwards so the user's
 * position is kept. The external-file readers share FindOpenWorkbook, which reuses a workbook the
 * user already has open and leaves it open, while a workbook opened here is closed without saving
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        // 按颜色分桶批量着色：同色单元格合并地址分批赋值 Interior.Color，而不是逐格循环。
        public FeatureResult FillCellsColored(string sheetName, string[] a1Addresses, string[] colors)
        {
            // All three checks run before any COM work, so a count mismatch, empty input or more
            // than 2000 cells leaves the sheet untouched.
            if (a1Addresses == null || colors == null || a1Addresses.Length != colors.Length)
                return FeatureResult.Fail("地址与颜色数量不一致。");

            if (a1Addresses.Length == 0)
                return FeatureResult.Fail("没有要填色的单元格。");

            const int maxCells = 2000;
            if (a1Addresses.Length > maxCells)
                return FeatureResult.Fail("填色单元格超过 " + maxCells + " 格，请缩小选区后重试。");

            // 目标工作表：空表名取激活表，否则在当前工作簿内按名查找。
            Excel.Worksheet target = _sheet;
            if (!string.IsNullOrEmpty(sheetName))
            {
                // Names are looked up only in the workbook that owns the active sheet.
                target = FindSheet(_sheet?.Parent as Excel.Workbook, sheetName);
                if (target == null)
                    return FeatureResult.Fail("找不到工作表「" + sheetName + "」。");
            }

            // Reached when no name was given and there is no active sheet.
            if (target == null)
                return FeatureResult.Fail("没有可填色的工作表。");

            // Each bucket keeps every cell's original color so FillColorOperation can restore it
            // on undo. colorOrder keeps colors in first-appearance order, which the apply loop and
            // the undo list follow. For example, colors ["#FF0000","#00FF00","#FF0000"] give two
            // buckets: red holds cells 0 and 2, and green holds cell 1.
            var byColor = new Dictionary<int, List<(string A1, int OldColor)>>();
            var colorOrder = new List<int>();
            for (var i = 0; i < a1Addresses.Length; i++)
            {
                var address = a1Addresses[i];
                int newColor;
                try
                {
                    // FromHtml parses the text and ToOle gives the integer Excel expects, so
                    // "#FF0000" becomes 255 (0x0000FF).
                    newColor = System.Drawing.ColorTranslator.ToOle(
                        System.Drawing.ColorTranslator.FromHtml(colors[i]));
                }
                catch (Exception colorError) when (colorError is ArgumentException || colorError is FormatException)
                {
                    // This throws instead of returning Fail. Because every color is parsed in this
                    // first loop, a bad entry aborts before any cell is painted.
                    throw new DratetraException("颜色格式无效（应为 #RRGGBB）：" + colors[i] + "。");
                }

                if (!byColor.TryGetValue(newColor, out var list))
                {
                    list = new List<(string, int)>();
                    byColor[newColor] = list;
                    colorOrder.Add(newColor);
                }

                // Old colors are read here, before any write, so the recorded value is the true
                // original. An address listed twice is recorded twice.
                list.Add((address, Convert.ToInt32(target.Range[address].Interior.Color)));
            }

            var ops = new List<IUndoableOperation>();
            foreach (var newColor in colorOrder)
            {
                var group = byColor[newColor];
                // Same-color addresses are comma-joined 30 at a time so each reference string
                // stays bounded, and each chunk costs one COM call. For example, 65 cells of one
                // color give chunks of 30, 30 and 5.
                for (var offset = 0; offset < group.Count; offset += 30)
                {
                    var size = Math.Min(30, group.Count - offset);
                    var addresses = new string[size];
                    for (var k = 0; k < size; k++)
                        addresses[k] = group[offset + k].A1;

                    target.Range[string.Join(",", addresses)].Interior.Color = newColor;
                }

                // Each color gets one undo operation that holds its whole group along with the old
                // colors.
                ops.Add(new FillColorOperation("填色", target, group, newColor));
            }

            // ops is never empty here, because at least one address exists. A single color is
            // recorded directly, and several colors are wrapped in a composite so one undo reverts
            // the whole fill.
            if (ops.Count == 1)
                AppAssembly.Undo.Record(ops[0]);
            else if (ops.Count > 1)
                AppAssembly.Undo.Record(new CompositeUndoOperation("多色填色", ops));

            // The reported count is the input length, duplicates included.
            return FeatureResult.Ok("已填色 " + a1Addresses.Length + " 格。", a1Addresses.Length);
        }

        private static Excel.Workbook FindOpenWorkbook(Excel.Application app, string filePath)
        {
            // A path that cannot be resolved returns null, which callers treat as not open, and
            // they then try to open the file themselves.
            string fullTarget;
            try { fullTarget = Path.GetFullPath(filePath); }
            catch { return null; }
            // Excel collections are 1-based. The comparison is a case-insensitive match of the
            // fully resolved path against each workbook's FullName.
            for (var i = 1; i <= app.Workbooks.Count; i++)
            {
                try
                {
                    var wb = app.Workbooks[i];
                    if (string.Equals(wb.FullName, fullTarget, StringComparison.OrdinalIgnoreCase))
                        return wb;
                }
                catch { /* 个别未保存工作簿 FullName 可能抛错，跳过 */ }
            }
            return null;
        }

        // 打开（或复用已打开的）外部工作簿，返回工作表名列表。
        public string[] ListWorkbookSheets(string filePath)
        {
            var app = Globals.ThisAddIn.App;
            var wb = FindOpenWorkbook(app, filePath);
            // This flag records ownership: only a workbook opened here is closed in finally.
            var openedByUs = wb == null;
            try
            {
                // The file is opened with UpdateLinks 0 and ReadOnly true, so link updating is
                // skipped and the file is opened read-only.
                if (wb == null) wb = app.Workbooks.Open(filePath, 0, true);
                var list = new List<string>();
                foreach (Excel.Worksheet ws in wb.Worksheets)
                    list.Add(ws.Name);
                return list.ToArray();
            }
            finally
            {
                // Close(false) discards anything changed in the session.
                if (openedByUs && wb != null) wb.Close(false);
            }
        }

        // 读取外部工作簿的指定区域（表名留空则取第一张表），返回二维数组。
        public object[,] ReadWorkbookRange(string filePath, string sheetName, string a1Address)
        {
            var app = Globals.ThisAddIn.App;
            var wb = FindOpenWorkbook(app, filePath);
            var openedByUs = wb == null;
            try
            {
                if (wb == null) wb = app.Workbooks.Open(filePath, 0, true);
                Excel.Worksheet ws;
                // A blank name or "/" selects the first worksheet by position.
                if (string.IsNullOrWhiteSpace(sheetName) || sheetName == "/")
                {
                    ws = wb.Worksheets[1] as Excel.Worksheet;
                }
                else
                {
                    ws = null;
                    foreach (Excel.Worksheet candidate in wb.Worksheets)
                    {
                        // The match is ordinal and case-sensitive, so "sheet1" does not find
                        // "Sheet1".
                        if (string.Equals(candidate.Name, sheetName, StringComparison.Ordinal))
                        {
                            ws = candidate;
                            break;
                        }
                    }

                    if (ws == null) throw new DratetraException("找不到工作表「" + sheetName + "」。");
                }

                var range = ws.Range[a1Address];
                // Size is checked before any values are read. For example, A1:J10001 is 100010
                // cells and is rejected.
                if (range.Cells.Count > 100000)
                    throw new DratetraException("读取区域过大（" + range.Cells.Count + " 格，上限 10 万），请缩小范围。");

                // An exception thrown here still passes through finally, so an owned workbook is
                // closed either way.
                return RangeIo.NormalizeValues(range);
            }
            finally
            {
                if (openedByUs && wb != null) wb.Close(false);
            }
        }

        public string GetActiveSheetName()
        {
            // A null _sheet or any COM failure yields "" instead of an exception.
            try { return _sheet.Name ?? ""; }
            catch { return ""; }
        }

        public string GetUsedRangeAddress()
        {
            try
            {
                Excel.Range used = _sheet.UsedRange;
                // External:false drops the workbook and sheet prefix, giving a form such as
                // "$A$1:$D$20".
                return used.Address[External: false];
            }
            catch { return null; }
        }

        // 任意工作表的已用区域；表不存在返回 null。
        public string GetSheetUsedRangeAddress(string sheetName)
        {
            // A missing sheet and a COM failure both come back as null.
            try
            {
                var ws = FindSheet(_sheet?.Parent as Excel.Workbook, sheetName);
                if (ws == null) return null;
                Excel.Range used = ws.UsedRange;
                return used.Address[External: false];
            }
            catch { return null; }
        }

        // 新表追加到最后一张表之后；完成后重新激活原表，用户所在位置不变。
        public string CreateSheet(string suggestedName)
        {
            var wb = _sheet.Parent as Excel.Workbook;
            if (wb == null) throw new DratetraException("找不到当前工作簿，无法新建工作表。");

            var finalName = UniqueSheetName(wb, suggestedName);
            Excel.Worksheet created = null;
            try
            {
                // Type.Missing for Before and the last sheet for After append the new sheet at the
                // end.
                created = (Excel.Worksheet)wb.Worksheets.Add(Type.Missing, wb.Worksheets[wb.Worksheets.Count]);
                created.Name = finalName;
                return created.Name;
            }
            catch (COMException ex)
            {
                // created is set only if Add succeeded, so a failed rename deletes the half-made
                // sheet instead of leaving a default-named one behind.
                if (created != null)
                {
                    try { created.Delete(); } catch { /* 清理失败不再覆盖原始异常 */ }
                }

                // The HResult is shown as eight hex digits.
                throw new DratetraException("新建工作表失败（" + finalName + "）：工作簿可能已被保护，请先撤销保护后重试（COM 0x" + ex.HResult.ToString("X8") + "）。");
            }
            finally
            {
                // Adding a sheet activates it, so _sheet is reactivated on both success and
                // failure.
                try { _sheet.Activate(); } catch { /* 还原 */ }
            }
        }

        public FeatureResult CopyRowsToSheet(int[] sourceRows1Based, string targetSheetName, int targetRow1Based)
        {
            if (sourceRows1Based == null || sourceRows1Based.Length == 0)
                return FeatureResult.Fail("没有要复制到新表的行。");

            if (targetRow1Based < 1)
                return FeatureResult.Fail("目标起始行必须大于 0。");

            var wb = _sheet.Parent as Excel.Workbook;
            var target = FindSheet(wb, targetSheetName);
            if (target == null)
                return FeatureResult.Fail("找不到目标工作表「" + targetSheetName + "」。");

            // Copying into the source sheet itself is refused.
            if (ReferenceEquals(target, _sheet))
                return FeatureResult.Fail("目标工作表不能是当前工作表。");

            foreach (var row1 in sourceRows1Based)
            {
                // 1048576 is the worksheet row limit. Every row is validated before anything is
                // copied.
                if (row1 < 1 || row1 > 1048576)
                    return FeatureResult.Fail("源行号越界：" + row1 + "。");
            }

            try
            {
                // 按连续行段整块复制；Range.Copy 指定目标时会一并带上格式。
                Excel.Range used = _sheet.UsedRange;
                // The copy width runs from column 1 to the right edge of the used range. For
                // example, a used range of C2:F10 gives lastColumn 3+4-1=6.
                var lastColumn = used.Column + used.Columns.Count - 1;
                var dest = targetRow1Based;

                var i = 0;
                // Rows are grouped into runs of consecutive ascending numbers, and each run is
                // copied with one Range.Copy. For example, [3,4,5,9,10] copies 3–5 to dest and
                // 9–10 to dest+3. Unsorted input only makes more runs, so [5,4] copies row 5 and
                // then row 4.
                while (i < sourceRows1Based.Length)
                {
                    var runStart = sourceRows1Based[i];
                    var runEnd = runStart;
                    var j = i + 1;
                    while (j < sourceRows1Based.Length && sourceRows1Based[j] == runEnd + 1)
                    {
                        runEnd = sourceRows1Based[j];
                        j++;
                    }

                    var runLen = runEnd - runStart + 1;
                    // This check is made per run, so runs already pasted stay in place when a
                    // later run fails it.
                    if (dest + runLen - 1 > 1048576)
                        return FeatureResult.Fail("复制后超出工作表行数上限，请减少行数。");

                    Excel.Range copyRange = _sheet.Range[_sheet.Cells[runStart, 1], _sheet.Cells[runEnd, lastColumn]];
                    Excel.Range pasteRange = target.Range[target.Cells[dest, 1], target.Cells[dest + runLen - 1, lastColumn]];
                    copyRange.Copy(pasteRange);
                    dest += runLen;
                    i = j;
                }

                try { Globals.ThisAddIn.App.CutCopyMode = 0; }
                catch { /* Copy 不走剪贴板，清理失败无影响 */ }

                return FeatureResult.Ok("已复制 " + sourceRows1Based.Length + " 行到「" + targetSheetName + "」。", sourceRows1Based.Length);
            }
            catch (COMException ex)
            {
                return FeatureResult.Fail(ComMessage("复制到新表失败", ex));
            }
        }

        public FeatureResult CopyColumnWidthsToSheet(int columnCount, string targetSheetName)
        {
            if (columnCount < 1)
                return FeatureResult.Fail("列宽复制的列数必须大于 0。");

            // A count above 16384, the worksheet column limit, is clamped instead of rejected.
            const int maxColumns = 16384;
            if (columnCount > maxColumns)
                columnCount = maxColumns;

            var wb = _sheet.Parent as Excel.Workbook;
            var target = FindSheet(wb, targetSheetName);
            if (target == null)
                return FeatureResult.Fail("找不到目标工作表「" + targetSheetName + "」。");

            try
            {
                // Each column is copied with its own COM call, in order from column 1.
                for (var c = 1; c <= columnCount; c++)
                    target.Columns[c].ColumnWidth = _sheet.Columns[c].ColumnWidth;

                return FeatureResult.Ok("已复制 " + columnCount + " 列列宽。", columnCount);
            }
            catch (COMException ex)
            {
                return FeatureResult.Fail(ComMessage("复制列宽失败", ex));
            }
        }

        public FeatureResult DeleteSheet(string sheetName)
        {
            var wb = _sheet.Parent as Excel.Workbook;
            var target = FindSheet(wb, sheetName);
            // A missing sheet counts as success, so repeated deletes are harmless.
            if (target == null)
                return FeatureResult.Ok("工作表「" + sheetName + "」不存在，无需删除。");

            var app = Globals.ThisAddIn.App;
            // The default of true gives finally a value to restore if reading DisplayAlerts itself
            // fails.
            var previousAlerts = true;
            try
            {
                previousAlerts = app.DisplayAlerts;
                // Turning alerts off suppresses Excel's delete confirmation prompt.
                app.DisplayAlerts = false;
                target.Delete();
                return FeatureResult.Ok("已删除工作表「" + sheetName + "」。");
            }
            catch (COMException ex)
            {
                // Every COM failure here is reported with the last-sheet explanation, whatever its
                // actual cause.
                throw new DratetraException("删除工作表「" + sheetName + "」失败：工作簿至少要保留一张工作表（COM 0x" + ex.HResult.ToString("X8") + "）。");
            }
            finally
            {
                try { app.DisplayAlerts = previousAlerts; }
                catch { /* 还原失败不掩盖原始异常 */ }
            }
        }

        public string GetActiveWorkbookFullName()
        {
            try
            {
                var wb = _sheet?.Parent as Excel.Workbook;
                return wb?.FullName ?? "";
            }
            catch { return ""; }
        }

        public string PickFolder(string title)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = title ?? "";
                dlg.ShowNewFolderButton = true;
                // A cancelled dialog returns null.
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedPath : null;
            }
        }

        public string ExportRowsAsWorkbook(int[] sourceRows1Based, string folderPath, string fileNameBase)
        {
            if (sourceRows1Based == null || sourceRows1Based.Length == 0)
                throw new DratetraException("导出工作簿失败：没有要复制的行。");

            if (string.IsNullOrEmpty(folderPath))
                throw new DratetraException("导出工作簿失败：未指定保存文件夹。");

            var app = Globals.ThisAddIn.App;
            Excel.Workbook newWb = null;
            try
            {
                newWb = app.Workbooks.Add();
                // The rows go into the new workbook's first sheet, which is renamed after the
                // copy.
                var targetSheet = (Excel.Worksheet)newWb.Worksheets[1];
                CopyRowsIntoSheet(targetSheet, sourceRows1Based);
                targetSheet.Name = UniqueSheetName(newWb, fileNameBase);

                // File.Exists is passed as the existence test used to choose the save path.
                var fullPath = FileNameSanitizer.UniquePath(folderPath, fileNameBase, File.Exists);
                // xlOpenXMLWorkbook saves in .xlsx format.
                newWb.SaveAs(fullPath, Excel.XlFileFormat.xlOpenXMLWorkbook);
                return fullPath;
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("导出工作簿失败", ex));
            }
            finally
            {
                // The new workbook is closed without saving further on both success and failure.
                // _sheet is then reactivated because Workbooks.Add moved focus to the new
                // workbook.
                if (newWb != null)
                {
                    try { newWb.Close(false); }
                    catch { /* 关闭失败不掩盖原始异常 */ }

                    try { _sheet.Activate(); }
                    catch { /* 还原 */ }
                }
            }
        }
    }
}
