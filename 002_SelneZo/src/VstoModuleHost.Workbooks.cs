/*
 * Connects the host's workbook features to Excel COM objects: converting a file to xlsx, xls, csv
 * or pdf, printing a file, inserting pictures scaled into cells, toggling zebra-stripe conditional
 * formats, hiding formulas, and protecting or unprotecting the sheet held in _sheet. Conversion
 * and printing follow one pattern. They open the source read-only (or reuse or copy a workbook
 * already open), switch DisplayAlerts off and act; in finally they restore alerts, close only what
 * they opened and reactivate _sheet. Picture insertion and protection changes are recorded in
 * AppAssembly.Undo. Most public methods report through FeatureResult, while SetFormulaHidden and
 * the zebra core throw DratetraException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 真实环境下的 IDratetraHost 实现：把"颜色格式 / 公式隐藏 / 工作表保护 /
    /// 图片插入 / 表格另存为"这些能力接到 Excel COM 对象上。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        public FeatureResult ConvertWorkbookFormat(string filePath, string targetFormat, string outputFolder)
        {
            // Normalises the requested format, so " PDF " becomes "pdf". A null format becomes ""
            // and falls to the default branch, so it fails before any file is checked.
            string ext = (targetFormat ?? "").Trim().ToLowerInvariant();
            bool exportPdf = ext == "pdf";
            int fileFormat;
            switch (ext)
            {
                case "xlsx": fileFormat = (int)Excel.XlFileFormat.xlOpenXMLWorkbook; break;
                case "xls":  fileFormat = (int)Excel.XlFileFormat.xlExcel8; break;
                case "csv":  fileFormat = (int)Excel.XlFileFormat.xlCSV; break;
                case "pdf":  fileFormat = 0; break; // ExportAsFixedFormat 路径不会传它
                default:
                    return FeatureResult.Fail("不支持的输出格式：" + targetFormat);
            }
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return FeatureResult.Fail("找不到文件：" + filePath);
            if (string.IsNullOrEmpty(outputFolder))
                return FeatureResult.Fail("未指定输出目录。");

            string outputPath;
            try
            {
                System.IO.Directory.CreateDirectory(outputFolder);
                // The output name is the source's base name with the new extension, so converting
                // Book.xls to xlsx aims at Book.xlsx in outputFolder. UniquePath is given
                // File.Exists so it can avoid a file already there. Folder creation and naming
                // errors become a Fail result, not an exception.
                outputPath = FileNameSanitizer.UniquePath(
                    outputFolder,
                    System.IO.Path.GetFileNameWithoutExtension(filePath),
                    "." + ext,
                    p => File.Exists(p));
            }
            catch (Exception ex)
            {
                return FeatureResult.Fail("准备输出目录失败：" + ex.Message);
            }

            Excel.Application app = Globals.ThisAddIn.App;
            string sourceName = System.IO.Path.GetFileName(filePath);
            string tempCopyPath = null;
            Excel.Workbook sourceWb = null;
            bool oldDisplayAlerts = true;
            bool displayAlertsSet = false;
            try
            {
                // SaveAs on the user's own open workbook would rename that workbook to the output.
                // Instead, its current state, including unsaved edits, is saved to a uniquely
                // named temp file with the same extension, and that copy is opened and converted.
                Excel.Workbook opened = FindOpenWorkbook(app, filePath);
                if (opened != null)
                {
                    tempCopyPath = System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "dratetra-convert-" + Guid.NewGuid().ToString("N") + System.IO.Path.GetExtension(filePath));
                    opened.SaveCopyAs(tempCopyPath);
                    // UpdateLinks 0 skips refreshing external links, and ReadOnly true keeps the
                    // source file from being written; the remaining optional arguments are
                    // Type.Missing.
                    sourceWb = app.Workbooks.Open(
                        tempCopyPath, 0, true, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing);
                }
                else
                {
                    sourceWb = app.Workbooks.Open(
                        filePath, 0, true, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing);
                }

                // The old value is read before displayAlertsSet turns true, so finally restores
                // only a value that was really captured. With alerts off, SaveAs prompts such as
                // format-compatibility warnings do not stop the conversion.
                oldDisplayAlerts = app.DisplayAlerts;
                displayAlertsSet = true;
                app.DisplayAlerts = false;

                // For PDF, ExportAsFixedFormat writes outputPath. Every other format is written by
                // SaveAs with the XlFileFormat chosen above, e.g. "csv" gives xlCSV.
                if (exportPdf)
                {
                    sourceWb.ExportAsFixedFormat(
                        Excel.XlFixedFormatType.xlTypePDF,
                        outputPath,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Type.Missing, Type.Missing, Type.Missing);
                }
                else
                {
                    sourceWb.SaveAs(
                        outputPath,
                        fileFormat,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                        Excel.XlSaveAsAccessMode.xlNoChange,
                        Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                }

                // Success reports one converted item and no failures; the workbook opened here is
                // still closed by finally.
                return FeatureResult.Ok(
                    "已转换为 " + ext.ToUpperInvariant() + "：" + outputPath, 1, 0);
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                return FeatureResult.Fail(ComMessage("转换 " + sourceName + " 失败", cex));
            }
            catch (Exception ex)
            {
                return FeatureResult.Fail("转换 " + sourceName + " 失败：" + ex.Message);
            }
            finally
            {
                if (displayAlertsSet)
                {
                    try { app.DisplayAlerts = oldDisplayAlerts; } catch { }
                }
                if (sourceWb != null)
                {
                    try { ((Excel._Workbook)sourceWb).Close(false); } catch { }
                }
                if (tempCopyPath != null)
                {
                    try { System.IO.File.Delete(tempCopyPath); } catch { }
                }
                try { _sheet.Activate(); } catch { }
            }
        }

        /// <summary>
        /// Returns the chosen paths, or an empty array (never null) when the dialog is cancelled.
        /// With no filter given, every file is listed, and CheckFileExists makes the dialog refuse
        /// names that do not exist.
        /// </summary>
        public string[] PickOpenFiles(string title, string filter)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = title ?? "";
                dlg.Filter = string.IsNullOrEmpty(filter) ? "所有文件|*.*" : filter;
                dlg.Multiselect = true;
                dlg.CheckFileExists = true;
                return dlg.ShowDialog() == DialogResult.OK ? dlg.FileNames : new string[0];
            }
        }

        public FeatureResult InsertPictures(string[] filePaths, string[] anchorCells)
        {
            // The two arrays are parallel, with picture i going to anchorCells[i]. Differing
            // lengths or a null array fail before anything is inserted.
            if (filePaths == null || anchorCells == null || filePaths.Length != anchorCells.Length)
                return FeatureResult.Fail("参数不一致：图片数量与锚点数量不匹配。");

            var inserted = new List<string>();
            var failures = new List<string>();

            for (int i = 0; i < filePaths.Length; i++)
            {
                var path = filePaths[i];
                // A missing file or an insertion error becomes a failure line and the loop moves
                // on, so one bad picture does not stop the rest.
                if (!File.Exists(path))
                {
                    failures.Add("✘ " + System.IO.Path.GetFileName(path) + "：找不到图片文件：" + path);
                    continue;
                }
                try
                {
                    inserted.Add(InsertPictureCore(path, anchorCells[i]));
                }
                catch (Exception ex)
                {
                    failures.Add("✘ " + System.IO.Path.GetFileName(path) + "：" + ex.Message);
                }
            }

            if (inserted.Count > 0)
            {
                // An undo step is recorded only when at least one picture went in. It holds the
                // names of the inserted shapes on _sheet and a delegate that rebuilds by passing
                // the same arrays to InsertPicturesCore.
                AppAssembly.Undo.Record(new RemovePicturesOperation(
                    "批量导入图片", _sheet, inserted.ToArray(),
                    () => InsertPicturesCore(filePaths, anchorCells)));
            }

            // Partial or total failure still returns Ok, and the counts carry the outcome.
            // Example: three files with one missing give "已导入 2 张，失败 1 张：" followed by one failure
            // line, with the trailing newline trimmed.
            if (failures.Count == 0)
                return FeatureResult.Ok("已导入 " + inserted.Count + " 张图片。", inserted.Count, 0);

            var sb = new StringBuilder();
            sb.Append("已导入 ").Append(inserted.Count)
              .Append(" 张，失败 ").Append(failures.Count).Append(" 张：\n");
            foreach (var f in failures) sb.Append(f).Append('\n');
            return FeatureResult.Ok(sb.ToString().TrimEnd('\n'), inserted.Count, failures.Count);
        }

        /// <summary>单张图片落点。按比例缩放至不超过所选区域，再在区域内居中。</summary>
        private string InsertPictureCore(string path, string anchorCell)
        {
            Excel.Range anchor = _sheet.Range[anchorCell];

            // The image is opened only to read its pixel size and is disposed at once, which
            // releases the file before AddPicture reads it.
            float nativeWidth, nativeHeight;
            using (var img = Image.FromFile(path))
            {
                nativeWidth = img.Width;
                nativeHeight = img.Height;
            }

            float regionWidth = (float)anchor.Width;
            float regionHeight = (float)anchor.Height;
            // The smaller ratio fits both sides inside the anchor range while keeping the aspect
            // ratio, and images smaller than the range are enlarged. Example: a 400×200 image in a
            // 100×100 region gives scale min(0.25, 0.5) = 0.25 and size 100×50.
            float scale = Math.Min(regionWidth / nativeWidth, regionHeight / nativeHeight);
            float targetWidth = nativeWidth * scale;
            float targetHeight = nativeHeight * scale;

            // The leftover space is split equally on both sides, so in the example above the
            // picture sits 0 from the left edge and 25 from the top.
            float left = (float)anchor.Left + (regionWidth - targetWidth) / 2f;
            float top = (float)anchor.Top + (regionHeight - targetHeight) / 2f;

            // LinkToFile false and SaveWithDocument true embed the picture, so the workbook keeps
            // it after the source file is moved or deleted.
            Excel.Shape shape = _sheet.Shapes.AddPicture(
                path,
                Microsoft.Office.Core.MsoTriState.msoFalse,
                Microsoft.Office.Core.MsoTriState.msoTrue,
                left, top, targetWidth, targetHeight);
            // The unique name lets the undo step and the rollback in InsertPicturesCore find this
            // exact shape later through Shapes.Item.
            shape.Name = "DratetraPic_" + Guid.NewGuid().ToString("N");
            return shape.Name;
        }

        /// <summary>批量撤销重建路径：逐张插入，任一张失败即删除本次已插入的并重新抛出。</summary>
        private string[] InsertPicturesCore(string[] filePaths, string[] anchorCells)
        {
            // Unlike InsertPictures, there is no file check and no per-picture tolerance: a
            // missing file surfaces as an exception from Image.FromFile and triggers the same
            // rollback. The original exception type is replaced by DratetraException.
            var inserted = new List<string>();
            try
            {
                for (int i = 0; i < filePaths.Length; i++)
                    inserted.Add(InsertPictureCore(filePaths[i], anchorCells[i]));
            }
            catch (Exception ex)
            {
                foreach (var name in inserted)
                {
                    try { _sheet.Shapes.Item(name).Delete(); } catch { }
                }
                throw new DratetraException("导入图片失败：" + ex.Message);
            }
            return inserted.ToArray();
        }

        public FeatureResult PrintWorkbook(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return FeatureResult.Fail("找不到文件：" + filePath);

            Excel.Application app = Globals.ThisAddIn.App;
            string sourceName = System.IO.Path.GetFileName(filePath);

            bool oldDisplayAlerts = true;
            bool displayAlertsSet = false;
            Excel.Workbook sourceWorkbook = null;
            // A workbook the user already has open is printed as it stands and stays open.
            Excel.Workbook opened = FindOpenWorkbook(app, filePath);

            try
            {
                // Alerts go off before the workbook is opened, so prompts from opening or printing
                // do not block. displayAlertsSet follows the assignment, so the old value is
                // restored only after alerts were really changed.
                oldDisplayAlerts = app.DisplayAlerts;
                app.DisplayAlerts = false;
                displayAlertsSet = true;

                // A workbook opened here uses UpdateLinks 0 and read-only mode, so links are not
                // refreshed and the file is not written.
                sourceWorkbook = opened ?? app.Workbooks.Open(
                    filePath, 0, true, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing);

                // Prints all pages, one copy, without preview, on the active printer.
                sourceWorkbook.PrintOut(
                    Type.Missing, Type.Missing, 1, false,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing);

                // Printing reports zero counts; the message only confirms the job was handed over.
                return FeatureResult.Ok("已提交打印：" + sourceName, 0, 0);
            }
            catch (Exception ex)
            {
                return FeatureResult.Fail("打印失败：" + sourceName + "（" + ex.Message + "）");
            }
            finally
            {
                // Comparing references tells a workbook opened here from the user's own, and only
                // the former is closed, without saving.
                if (sourceWorkbook != null && sourceWorkbook != opened)
                {
                    try { ((Excel._Workbook)sourceWorkbook).Close(false); } catch { }
                }
                if (displayAlertsSet)
                {
                    try { app.DisplayAlerts = oldDisplayAlerts; } catch { }
                }
                // Reactivating _sheet puts the sheet the host works on back in front after another
                // workbook may have become active.
                try { _sheet.Activate(); } catch { }
            }
        }

        /// <summary>
        /// 把指定行（可多段、不连续）按连续段依次复制到目标工作表，原表行不变。
        /// 列范围从第 1 列到 UsedRange 的最后一列，复制后同步列宽。
        /// </summary>
        private void CopyRowsIntoSheet(Excel.Worksheet target, int[] sourceRows1Based)
        {
            // Columns always start at 1 even when UsedRange starts further right, and end at its
            // last column. Example: UsedRange C2:F10 gives usedColEnd = 3 + 4 − 1 = 6.
            var used = _sheet.UsedRange;
            int usedColEnd = used.Column + used.Columns.Count - 1;

            int writeRow = 1;
            // Consecutive row numbers are gathered into one segment and copied as one block,
            // packed from row 1 of target in the order given. Example: rows {2,3,4,7,8} copy rows
            // 2–4 to target rows 1–3, then rows 7–8 to target rows 4–5.
            for (int i = 0; i < sourceRows1Based.Length; )
            {
                int segStart = sourceRows1Based[i];
                int segEnd = segStart;
                int j = i + 1;
                while (j < sourceRows1Based.Length && sourceRows1Based[j] == segEnd + 1)
                {
                    segEnd = sourceRows1Based[j];
                    j++;
                }
                int segLen = segEnd - segStart + 1;

                var srcRange = _sheet.Range[
                    _sheet.Cells[segStart, 1],
                    _sheet.Cells[segEnd, usedColEnd]];
                var dstRange = target.Range[
                    target.Cells[writeRow, 1],
                    target.Cells[writeRow + segLen - 1, usedColEnd]];
                // Copy with a destination pastes straight into target, formats included, without a
                // separate Paste call.
                srcRange.Copy(dstRange);

                writeRow += segLen;
                i = j;
            }

            // 松开剪贴板
            try { Globals.ThisAddIn.App.CutCopyMode = 0; }
            catch { }

            // 同步列宽到目标表
            for (int c = 1; c <= usedColEnd; c++)
            {
                // Cell copies do not carry column widths, so each width from column 1 to
                // usedColEnd is set separately. This still runs when the row array is empty.
                target.Columns[c].ColumnWidth = _sheet.Columns[c].ColumnWidth;
            }
        }

        /// <summary>按名字查工作簿里的工作表；找不到返回 null（不抛异常）。</summary>
        private static Excel.Worksheet FindSheet(Excel.Workbook book, string sheetName)
        {
            // Matching ignores case, as Excel sheet names do. A sheet whose Name cannot be read is
            // skipped, and a null book or empty name returns null at once.
            if (book == null || string.IsNullOrEmpty(sheetName)) return null;
            foreach (Excel.Worksheet ws in book.Worksheets)
            {
                string n;
                try { n = ws.Name; } catch { continue; }
                if (string.Equals(n, sheetName, StringComparison.OrdinalIgnoreCase)) return ws;
            }
            return null;
        }

        /// <summary>对工作簿调 SheetNameSanitizer.Sanitize，用 FindSheet 判重。</summary>
        private static string UniqueSheetName(Excel.Workbook book, string suggestedName)
        {
            // The callback treats a name as taken when FindSheet finds it, so the collision test
            // is case-insensitive too.
            return SheetNameSanitizer.Sanitize(suggestedName, n => FindSheet(book, n) != null);
        }

        /// <summary>把带操作语义的 COM 异常转成带操作语境的友好中文消息。</summary>
        private static string ComMessage(string op, System.Runtime.InteropServices.COMException ex)
        {
            // HResult is printed as eight hex digits, so a negative HRESULT appears in its
            // unsigned form, e.g. −2146827284 gives 800A03EC.
            return op + "（COM 0x" + ex.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。";
        }

        public int SetFormulaHidden(string a1Range, bool hidden)
        {
            // The protection check comes first because a protected sheet rejects these property
            // changes. If ProtectContents cannot be read, the sheet is treated as unprotected.
            bool isProtected = false;
            try { isProtected = _sheet.ProtectContents; } catch { }
            if (isProtected)
                throw new DratetraException("工作表受保护时无法修改公式隐藏状态，请先取消保护。");

            Excel.Range formulaRange;
            try
            {
                // SpecialCells narrows the range to formula cells. An invalid address also raises
                // COMException inside this try, so it returns 0 as well.
                formulaRange = _sheet.Range[a1Range]
                    .SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // SpecialCells 在没有任何匹配单元格时抛 0x800A03EC；算作 0 处理。
                return 0;
            }

            int count = 0;
            try
            {
                foreach (Excel.Range cell in formulaRange)
                {
                    // Locked is set to true whether hiding or unhiding, so formula cells always
                    // end up locked. Both properties take effect only once the sheet is protected,
                    // and count ends as the number of formula cells changed.
                    cell.FormulaHidden = hidden;
                    cell.Locked = true;
                    count++;
                }
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // 扫描期间用户开了写锁定 → 把保护失效映射成白话提示。
                throw new DratetraException("工作表受保护时无法修改公式隐藏状态，请先取消保护。");
            }

            return count;
        }

        public FeatureResult ProtectSheet(string password)
        {
            try
            {
                // The undo step is recorded only after Protect succeeds, so a failure leaves
                // nothing to undo. Any exception, whatever its cause, becomes the same Fail
                // message.
                _sheet.Protect(password);
                AppAssembly.Undo.Record(new SheetProtectionOperation("保护工作表", _sheet, password, false));
                return FeatureResult.Ok("", 0, 0);
            }
            catch
            {
                return FeatureResult.Fail("保护工作表失败：请检查工作表是否已被保护。");
            }
        }

        public FeatureResult UnprotectSheet(string password)
        {
            bool isProtected = false;
            try { isProtected = _sheet.ProtectContents; } catch { }
            // An unprotected sheet, or one whose state cannot be read, returns Ok with zero counts
            // and records no undo step.
            if (!isProtected)
                return FeatureResult.Ok("", 0, 0);

            try
            {
                // A wrong password makes Unprotect throw, and the catch turns that into the
                // password message. Success counts one change and records an undo step that holds
                // the password.
                _sheet.Unprotect(password);
                AppAssembly.Undo.Record(new SheetProtectionOperation("取消保护", _sheet, password, true));
                return FeatureResult.Ok("", 1, 0);
            }
            catch
            {
                return FeatureResult.Fail("取消工作表保护失败，请检查密码是否正确。");
            }
        }
        // ---------------- 隔行填色 ----------------

public FeatureResult ToggleZebraFill(string a1Range, int step, bool byRow, string color)
        {
            // Band 0 selects the plain-formula path in the core, and no step check is made here.
            return ToggleZebraFillCore(a1Range, step, 0, byRow, color);
        }

        public FeatureResult ToggleZebraFillBands(string a1Range, int step, int band, bool byRow, string color)
        {
            // Bands must be at least one row or column wide and shorter than the step. Step 3 with
            // band 3 is rejected, while step 4 with band 2 passes.
            if (band < 1)
                return FeatureResult.Fail("一次填色的行数/列数必须至少为 1。");
            if (step <= band)
                return FeatureResult.Fail("间隔必须大于一次填色的行数/列数（当前间隔 "
                    + step + "，一次填 " + band + "），否则色带会连成一片。");
            return ToggleZebraFillCore(a1Range, step, band, byRow, color);
        }

        private FeatureResult ToggleZebraFillCore(string a1Range, int step, int band, bool byRow, string color)
        {
            int bgr;
            // The #RRGGBB text is turned into the integer Excel's Color property takes. A
            // malformed value raises ArgumentException, which is rethrown as DratetraException.
            try { bgr = SpotlightRules.ToOleColor(color); }
            catch (ArgumentException)
            {
                throw new DratetraException("颜色格式无效（应为 #RRGGBB）：" + color + "。");
            }

            Excel.Range targetRange;
            Excel.FormatConditions conds;
            try
            {
                targetRange = _sheet.Range[a1Range];
                conds = targetRange.FormatConditions;
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                throw new DratetraException(ComMessage("读取条件格式失败", cex));
            }

            int removed = 0;
            try
            {
                // The loop runs from the last condition down, because deleting shifts later
                // conditions to lower indexes and a forward loop would skip the one after each
                // delete.
                for (int i = conds.Count; i >= 1; i--)
                {
                    Excel.FormatCondition cond = conds[i];
                    if (IsZebraCondition(cond, byRow))
                    {
                        cond.Delete();
                        removed++;
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                throw new DratetraException(ComMessage("清除隔行填色失败", cex));
            }

            // This makes the method a toggle. When any matching stripe condition was removed, the
            // call ends here; only a range without one gets a new condition, so two calls add and
            // then remove.
            if (removed > 0)
                return FeatureResult.Ok(byRow ? "已清除隔行填色。" : "已清除隔列填色。", 0, 0);

            try
            {
                // A positive band picks the band formula; ToggleZebraFill passes 0 and so gets the
                // plain formula.
                string formula = band > 0
                    ? ZebraRules.BuildBandFormula(a1Range, step, band, byRow)
                    : ZebraRules.BuildFormula(a1Range, step, byRow);
                // An expression-type condition applies its fill to each cell in the range where
                // the formula evaluates to true.
                Excel.FormatCondition fc = targetRange.FormatConditions.Add(
                    Excel.XlFormatConditionType.xlExpression, Type.Missing, formula);
                fc.Interior.Color = bgr;
            }
            catch (System.Runtime.InteropServices.COMException cex)
            {
                throw new DratetraException(ComMessage("添加隔行填色失败", cex));
            }

            // The message repeats the settings. Step 4 with band 2 by row reads "已添加隔行填色（每 4 行填 2
            // 行）。", with one condition added and none failed.
            return FeatureResult.Ok(band > 0
                ? (byRow ? "已添加隔行填色（每 " : "已添加隔列填色（每 ")
                    + step + (byRow ? " 行填 " : " 列填 ") + band + (byRow ? " 行）。" : " 列）。")
                : (byRow ? "已添加隔行填色（间隔 " : "已添加隔列填色（间隔 ") + step + "）。", 1, 0);
        }
    }
}
