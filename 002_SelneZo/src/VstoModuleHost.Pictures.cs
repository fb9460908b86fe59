/*
 * Implements the picture and comment tools against the current worksheet `_sheet` through Excel
 * interop. Embedded in-cell pictures are handled in two steps. First, the whole range's formulas
 * are read once and their DISPIMG ids are collected. Then a temporary .xlsx copy of the workbook
 * is saved and its cell-image archive is read, and only the requested images are written to a
 * folder under sanitized extensions. The watermark, resize, picture-comment and comment
 * read/write/delete methods each check their inputs first, then walk shapes or cells, and turn COM
 * failures into DratetraException messages. The watermark tool also records an undo operation that
 * reuses its own creation delegate for redo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;
using WinDrawing = System.Drawing;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;
using Microsoft.Office.Interop.Excel;
using System.Net.Http;



namespace SelneZo
{
    /// <summary>
    /// Dratetra.Core 工具门面（模块层）在 VSTO 环境下的实现：图片与批注工具。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        // === 内部实现 ===

        /// <summary>收集范围内所有 DISPIMG 单元格内嵌图片的 cellImage ID（Excel 365 真图片列）。</summary>
        private System.Collections.Generic.List<string> CollectEmbeddedPictureIds(Microsoft.Office.Interop.Excel.Range range)
        {
            // `ids` keeps the order in which ids are first seen, while `seen` removes duplicates
            // case-insensitively, so "ID_A" and "id_a" count as one picture.
            var ids = new System.Collections.Generic.List<string>();
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                long cellCount = (long)range.Cells.Count;
                // The size is checked before any formulas are read, so an oversized selection
                // fails quickly with a size message instead of pulling a huge formula array over
                // COM.
                if (cellCount > 200000)
                {
                    throw new DratetraException("导出范围过大（" + cellCount + " 格），请缩小选区后再导出图片。");
                }
                // 一次性读取 range.Formula 再逐格解析，避免逐格访问 COM
                var grid = SelectionGrid.Normalize(range.Formula, range.Rows.Count, range.Columns.Count);
                // A null grid gives back the empty list, which the caller treats as a range with
                // no embedded pictures.
                if (grid == null) return ids;
                int rows = grid.GetLength(0), cols = grid.GetLength(1);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // A formula entry that is not a string becomes null through `as`, and that
                        // null is what the parser receives.
                        string formula = grid[r, c] as string;
                        string id = Dratetra.Core.Services.CellImageArchive.ParseDispImgId(formula);
                        // `seen.Add` returns false for a repeat, so a picture that many cells
                        // reference is exported only once.
                        if (id != null && seen.Add(id))
                        {
                            // The limit counts distinct ids, and the 2001st throws, so no partial
                            // list is returned.
                            if (seen.Count > 2000)
                            {
                                throw new DratetraException("内嵌图片超过 2000 张，请缩小选区后重试。");
                            }
                            ids.Add(id);
                        }
                    }
                }
            }
            catch (DratetraException) { throw; }
            catch (COMException ex)
            {
                // DratetraException passes through unchanged because of the catch above. Only COM
                // failures are wrapped here, with the HResult shown as eight uppercase hex digits.
                throw new InvalidOperationException(
                    "读取单元格公式失败（COM 0x" + ex.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。");
            }
            return ids;
        }

        /// <summary>
        /// Returns how many files were written. `startIndex` continues the numbering of earlier
        /// exports: with startIndex 3 and two matches, the files are 图片_4 and 图片_5.
        /// </summary>
        private int ExportEmbeddedPictures(System.Collections.Generic.List<string> ids, string folderPath, int startIndex)
        {
            var wb = _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (wb == null)
            {
                // If the sheet's parent is not a Workbook, the method writes nothing and reports
                // zero instead of failing.
                return 0;
            }
            // Only the plain xlOpenXMLWorkbook format passes this check. Other formats, including
            // the macro-enabled Open XML variant, are rejected before any copy is saved.
            if (wb.FileFormat != Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook)
            {
                throw new DratetraException("当前工作簿不是 .xlsx 格式，请先另存为 .xlsx 后再导出图片。");
            }
            // A GUID in "N" form adds 32 hex characters to the name, so concurrent exports do not
            // write to the same temporary file.
            string copyPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "dratetra-pictures-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                // SaveCopyAs writes the workbook's current state, unsaved edits included, without
                // changing the path of the open workbook.
                wb.SaveCopyAs(copyPath);
                System.Collections.Generic.IReadOnlyList<Dratetra.Core.Services.CellImage> archive;
                // The stream is closed before the loop starts, so the finally block can delete the
                // copy afterwards.
                using (var fs = System.IO.File.OpenRead(copyPath))
                {
                    archive = Dratetra.Core.Services.CellImageArchive.Read(fs);
                }
                // This set uses the same case-insensitive comparer as the collection step, so ids
                // match regardless of case.
                var wanted = new System.Collections.Generic.HashSet<string>(ids, System.StringComparer.OrdinalIgnoreCase);
                int written = 0;
                foreach (Dratetra.Core.Services.CellImage image in archive)
                {
                    // An entry with no id, an id that was not requested, or empty data is skipped
                    // and does not use up a file number.
                    if (image.Id == null || !wanted.Contains(image.Id) || image.Data == null || image.Data.Length == 0)
                    {
                        continue;
                    }
                    string ext = SafePictureExtension(image.Extension);
                    // WriteAllBytes replaces any existing file of the same name in the folder.
                    System.IO.File.WriteAllBytes(
                        System.IO.Path.Combine(folderPath, "图片_" + (startIndex + written + 1) + ext), image.Data);
                    written++;
                }
                // 一张都未命中时留痕便于排查
                if (written == 0)
                {
                    ThisAddIn.SafeLog("MODULE ExportPictures 内嵌图片归档未命中：DISPIMG="
                        + ids.Count + "，归档条目=" + archive.Count);
                }
                return written;
            }
            catch (DratetraException) { throw; }
            catch (Exception ex)
            {
                // Any other failure is logged and rewrapped so the caller gets a single exception
                // type, and the temporary copy is still removed.
                ThisAddIn.SafeLog("MODULE ExportPictures 内嵌图片导出失败：" + ex.Message);
                throw new DratetraException("导出单元格内嵌图片失败：" + ex.Message);
            }
            finally
            {
                // Errors during cleanup are swallowed, so a locked temporary file cannot replace
                // the real result or exception.
                try { if (System.IO.File.Exists(copyPath)) System.IO.File.Delete(copyPath); } catch { }
            }
        }

        /// <summary>
        /// 图片扩展名白名单：仅允许 "." 加 1~9 位小写字母或数字；
        /// 不符合的一律回退 .png，避免把归档里的畸形扩展名拼进输出文件名。
        /// </summary>
        private static string SafePictureExtension(string extension)
        {
            // The length bounds are 2 to 10 including the dot. For example, ".JPEG" becomes
            // ".jpeg", "jpg" with no dot becomes ".png", and ".svg+xml" becomes ".png".
            if (string.IsNullOrEmpty(extension) || extension[0] != '.' || extension.Length < 2 || extension.Length > 10)
            {
                return ".png";
            }
            string ext = extension.ToLowerInvariant();
            // The loop starts at 1 because position 0 was already checked to be the dot.
            for (int i = 1; i < ext.Length; i++)
            {
                char ch = ext[i];
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9'))
                {
                    return ".png";
                }
            }
            return ext;
        }
        // === 图片工具 ===

        public FeatureResult AddWatermark(string text, int fontSize, string color)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                throw new DratetraException("水印文字不能为空。");
            }
            // Both bounds are inclusive, so a size of 8 or 200 is accepted.
            if (fontSize < 8 || fontSize > 200)
            {
                throw new DratetraException("水印字号需在 8~200 之间。");
            }
            if (string.IsNullOrWhiteSpace(color))
            {
                color = "#C0C0C0";   // 默认浅灰 RGB(192,192,192)
            }
            int rgb;
            // FromHtml also accepts named colours, and ToOle puts red in the low byte, so
            // "#FF0000" becomes 0x000000FF.
            try
            {
                // "#RRGGBB" → OLE 颜色 0x00BBGGRR
                rgb = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml(color));
            }
            catch (System.Exception colorError) when (colorError is System.ArgumentException || colorError is System.FormatException)
            {
                throw new DratetraException("颜色格式无效（应为 #RRGGBB）：" + color + "。");
            }
            // The same delegate handles the first creation and any redo. Each call adds a new
            // shape under a new random name.
            Func<string[]> createWatermarks = () =>
            {
                try
                {
                    // The shape is placed at the sheet's top-left corner, with bold and italic off
                    // and a fixed font.
                    Microsoft.Office.Interop.Excel.Shape shape = _sheet.Shapes.AddTextEffect(
                        Office.MsoPresetTextEffect.msoTextEffect1, text, "微软雅黑", fontSize,
                        Office.MsoTriState.msoFalse, Office.MsoTriState.msoFalse, 0f, 0f);
                    // A unique name lets the undo operation find and delete exactly this shape
                    // later.
                    shape.Name = "无忧办公水印_" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                    shape.Rotation = -30f;
                    shape.Fill.Visible = Office.MsoTriState.msoTrue;
                    shape.Fill.ForeColor.RGB = rgb;
                    shape.Fill.Transparency = 0.5f;
                    shape.Line.Visible = Office.MsoTriState.msoFalse;
                    // Sending the shape to the back keeps the watermark behind existing shapes.
                    shape.ZOrder(Office.MsoZOrderCmd.msoSendToBack);

                    return new[] { shape.Name };
                }
                catch (COMException ex)
                {
                    throw new DratetraException(ComMessage("添加水印失败", ex));
                }
            };
            // The shape is created before the undo record is made, so a failed creation throws
            // without leaving an undo entry.
            string[] names = createWatermarks();
            // 撤销：删除新建水印；重做：再建一个
            AppAssembly.Undo.Record(new RemovePicturesOperation("添加水印", _sheet, names, createWatermarks));
            return FeatureResult.Ok("已添加水印：" + text, names.Length, 0);
        }

        /// <summary>
        /// Returns the number of pictures changed. A zero dimension means that side is scaled in
        /// proportion to the other.
        /// </summary>
        public int ResizePictures(int width, int height)
        {
            if (width < 0 || height < 0)
            {
                throw new DratetraException("宽高不能为负数（0 表示按另一维等比缩放）。");
            }
            if (width == 0 && height == 0)
            {
                throw new DratetraException("宽高不能都为 0，请至少指定一个尺寸。");
            }
            try
            {
                Microsoft.Office.Interop.Excel.Shapes shapes = _sheet.Shapes;
                int changed = 0;
                // Shapes are indexed from 1 through COM. The loop adds no shapes, so Count stays
                // stable.
                for (int i = 1; i <= shapes.Count; i++)
                {
                    Microsoft.Office.Interop.Excel.Shape shape = shapes.Item(i);
                    // Only shapes of type msoPicture are resized. Linked pictures, charts and
                    // text-effect shapes such as the watermarks are left alone.
                    if (shape.Type != Office.MsoShapeType.msoPicture)
                    {
                        continue;
                    }
                    if (width > 0 && height > 0)
                    {
                        // The aspect lock is released first; otherwise setting Height would
                        // rescale the Width that was just set.
                        shape.LockAspectRatio = Office.MsoTriState.msoFalse;
                        shape.Width = width;
                        shape.Height = height;
                    }
                    else
                    {
                        // For example, width 300 with height 0 locks the aspect ratio and sets
                        // Width to 300, and Excel then derives the height.
                        shape.LockAspectRatio = Office.MsoTriState.msoTrue;   // 留给 Excel 自动换算另一维
                        if (width > 0)
                        {
                            shape.Width = width;
                        }
                        else
                        {
                            shape.Height = height;
                        }
                    }
                    changed++;
                }
                return changed;
            }
            catch (COMException ex)
            {
                // Pictures resized before the failure keep their new size.
                throw new DratetraException(ComMessage("调整图片尺寸失败", ex));
            }
        }

        public FeatureResult AddPictureComments(string[] filePaths, string[] anchorCells)
        {
            if (filePaths == null || anchorCells == null || filePaths.Length != anchorCells.Length)
            {
                throw new DratetraException("图片数量与锚点数量必须一致。");
            }
            if (filePaths.Length == 0)
            {
                throw new DratetraException("请至少提供一张图片。");
            }
            var failed = new System.Collections.Generic.List<string>();
            int added = 0;
            // Each pair is handled on its own, so a bad file or address only adds an entry to
            // `failed` and the loop continues.
            for (int i = 0; i < filePaths.Length; i++)
            {
                try
                {
                    if (!File.Exists(filePaths[i]))
                    {
                        throw new FileNotFoundException("图片文件不存在");
                    }
                    // An invalid address throws here and is recorded against that anchor like any
                    // other failure.
                    Microsoft.Office.Interop.Excel.Range anchorCell = _sheet.Range[anchorCells[i]];
                    Microsoft.Office.Interop.Excel.Comment comment = anchorCell.Comment;
                    // An existing comment is reused, and its text is replaced by the file name.
                    if (comment == null)
                    {
                        comment = anchorCell.AddComment(Path.GetFileName(filePaths[i]));
                    }
                    else
                    {
                        comment.Text(Path.GetFileName(filePaths[i]));
                    }
                    // The picture becomes the fill of the comment box, so it shows when the
                    // comment is displayed.
                    comment.Shape.Fill.UserPicture(filePaths[i]);
                    added++;
                }
                catch (Exception ex)
                {
                    failed.Add(anchorCells[i] + "：" + ex.Message);
                }
            }
            // When every item failed, the method returns a Fail result listing all failures
            // instead of throwing.
            if (added == 0)
            {
                return FeatureResult.Fail("没有成功添加图片批注：" + string.Join("；", failed.ToArray()));
            }
            string msg = "已添加 " + added + " 张图片批注。";
            if (failed.Count > 0)
            {
                msg += "失败 " + failed.Count + " 张：" + string.Join("；", failed.ToArray());
            }
            return FeatureResult.Ok(msg, added, 0);
        }

        // === 批注工具 ===

        public CommentInfo[] ReadComments(string a1Range)
        {
            Microsoft.Office.Interop.Excel.Range range;
            try
            {
                range = _sheet.Range[a1Range];
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("读取区域失败", ex));
            }
            // The cap is checked before the loop because each cell below is read through a
            // separate COM call.
            if (range.Cells.Count > 50000)
            {
                throw new DratetraException("区域超过 5 万格，请缩小区域后重试。");
            }

            var comments = new System.Collections.Generic.List<CommentInfo>();
            foreach (Microsoft.Office.Interop.Excel.Range cell in range.Cells)
            {
                Microsoft.Office.Interop.Excel.Comment comment = cell.Comment;
                if (comment != null)
                {
                    string text;
                    // If reading the text fails, the comment is still listed, with empty text.
                    try
                    {
                        text = comment.Text();
                    }
                    catch
                    {
                        text = "";
                    }
                    // The address arguments request a relative A1 form such as "B3", and Replace
                    // removes any "$" that is left.
                    comments.Add(new CommentInfo(
                        cell.Address[false, false, XlReferenceStyle.xlA1].Replace("$", ""),
                        text ?? ""));
                }
            }
            return comments.ToArray();
        }

        public FeatureResult WriteComments(string[] addresses, string[] texts)
        {
            // Empty arrays pass this check and report zero updates.
            if (addresses == null || texts == null || addresses.Length != texts.Length)
            {
                throw new DratetraException("地址数量与批注数量必须一致。");
            }
            try
            {
                int modified = 0;
                for (int i = 0; i < addresses.Length; i++)
                {
                    // Nothing is caught per item, so a COM failure on one entry stops the loop and
                    // keeps the changes already made.
                    Microsoft.Office.Interop.Excel.Range cell = _sheet.Range[addresses[i]];
                    string text = texts[i];
                    Microsoft.Office.Interop.Excel.Comment existing = cell.Comment;
                    // Null or empty text means delete. A missing comment then counts as no change,
                    // so `modified` reflects only real edits.
                    if (string.IsNullOrEmpty(text))
                    {
                        if (existing != null)
                        {
                            existing.Delete();
                            modified++;
                        }
                    }
                    else if (existing != null)
                    {
                        existing.Text(text);
                        modified++;
                    }
                    else
                    {
                        cell.AddComment(text);
                        modified++;
                    }
                }
                return FeatureResult.Ok("已更新 " + modified + " 条批注。", modified, 0);
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("写入批注失败", ex));
            }
        }

        public int DeleteComments(string a1Range)
        {
            Microsoft.Office.Interop.Excel.Range range;
            try
            {
                range = _sheet.Range[a1Range];
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("读取区域失败", ex));
            }
            // The same 50,000-cell cap as reading applies, since each cell is visited through COM.
            if (range.Cells.Count > 50000)
            {
                throw new DratetraException("区域超过 5 万格，请缩小区域后重试。");
            }

            try
            {
                int deleted = 0;
                foreach (Microsoft.Office.Interop.Excel.Range cell in range.Cells)
                {
                    Microsoft.Office.Interop.Excel.Comment comment = cell.Comment;
                    if (comment != null)
                    {
                        comment.Delete();
                        deleted++;
                    }
                }
                // The count covers only cells that actually had a comment.
                return deleted;
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("删除批注失败", ex));
            }
        }
    }
}
