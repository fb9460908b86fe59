/*
 * Carries out sheet-level operations for the host adapter through Excel COM interop: listing
 * merged areas in a range, toggling superscript or subscript, setting or removing a workbook's
 * open password, duplicating a sheet, and exporting pictures to PNG files. COM failures are
 * rethrown as DratetraException, with messages built by ComMessage or inline text. Most methods
 * work on the shared _sheet field, and picture export also reads _selRange to choose the range it
 * scans. Picture export makes two passes: it first exports shapes through a temporary chart, then
 * exports DISPIMG-embedded images, and the file numbering carries on from the first pass.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;
using Color = System.Drawing.Color;
using Range = Microsoft.Office.Interop.Excel.Range;
using Shape = Microsoft.Office.Interop.Excel.Shape;
using Workbook = Microsoft.Office.Interop.Excel.Workbook;
using Worksheet = Microsoft.Office.Interop.Excel.Worksheet;

namespace SelneZo
{
    /// <summary>
    /// 宿主适配器：实现 Core 的 IDratetraHost，把 Office COM 接到 Core 的方法契约上。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        public string[] GetMergedAreas(string a1Range)
        {
            Range r;
            try { r = _sheet.Range[a1Range]; }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            // 整块已合并：返回整块（O(1)，快速路径）
            try
            {
                object mc = r.MergeCells;
                // MergeCells is read as an object and counts as merged only when it is true or a
                // nonzero int. Any other value falls through to the per-cell scan.
                bool merged = (mc is bool && (bool)mc) || (mc is int && (int)mc != 0);
                // A range that is exactly one merged area yields that single address without
                // touching individual cells.
                if (merged)
                {
                    var area = (string)r.MergeArea.Address;
                    // For example, if r is A1:C3 and that block is merged, both addresses are
                    // $A$1:$C$3 and the single address is returned. If r is only A1 inside that
                    // merge, the addresses differ and the scan runs instead.
                    if (string.Equals(area, (string)r.Address, StringComparison.OrdinalIgnoreCase))
                        return new[] { area };
                }
            }
            catch { }
            // The 50,000-cell cap applies only to the per-cell scan, which makes one COM call per
            // cell. A range that is a single merged area of any size has already returned above.
            if (r.Cells.Count > 50000)
                throw new DratetraException("合并区读取区域超过 5 万格，请缩小区域后重试。");
            // Every cell of a merged area reports the same MergeArea address, so a 2x2 merge gives
            // four hits during the scan. The set keeps only one of them, and the list keeps the
            // order in which areas are first met.
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<string>();
            try
            {
                foreach (Range cell in r.Cells)
                    if ((bool)Convert.ToBoolean(cell.MergeCells))
                    {
                        var addr = (string)cell.MergeArea.Address;
                        if (set.Add(addr)) list.Add(addr);
                    }
            }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("读取合并区失败", ex)); }
            return list.ToArray();
        }

        public int SetFontScript(string a1Range, int script)
        {
            // 0 clears both flags, 1 sets superscript only, and 2 sets subscript only.
            if (script < 0 || script > 2)
                throw new DratetraException("字形参数无效（0=取消，1=上标，2=下标）。");
            Range r;
            int n;
            try { r = _sheet.Range[a1Range]; }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            n = r.Cells.Count;
            // The size check runs before any font change, so a range that is too large is left
            // untouched. The returned value is the range's cell count.
            if (n > 200000) throw new DratetraException("区域超过 20 万格，请缩小区域后重试。");
            try
            {
                var f = r.Font;
                // Both flags are written every time, so choosing superscript also clears
                // subscript, and the other way round.
                f.Superscript = (script == 1);
                f.Subscript = (script == 2);
            }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("设置上标/下标失败", ex)); }
            return n;
        }

        /// <summary>Excel OLE 颜色值（BGR 编码）转 #RRGGBB。</summary>
        private static string OleColorToHex(int oleColor)
        {
            // FromOle reads the int in BGR order, so 255 (0x0000FF) becomes R=255, G=0, B=0 and
            // returns "#FF0000".
            Color c = ColorTranslator.FromOle(oleColor);
            return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }

        public FeatureResult SetWorkbookPassword(string filePath, string password, bool remove)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new DratetraException("请提供文件路径。");
            if (!File.Exists(filePath)) throw new DratetraException("文件不存在：" + filePath);
            var app = Globals.ThisAddIn.App;
            // 优先复用宿主已打开的同路径工作簿（避免重复 Open 报错）；否则自行打开并在完成后关闭
            var wb = FindOpenWorkbook(app, filePath);
            // Only a workbook opened here is closed in the finally block. A workbook that was
            // already open in the host stays open after its password is changed.
            bool openedByUs = wb == null;
            try
            {
                if (wb == null)
                {
                    try
                    {
                        // 签名约定 Open(filename, updateLinks, readOnly, format, password, writeResPassword, …)：
                        // password 必须固定放在第 5 个实参位置。
                        wb = app.Workbooks.Open(filePath, 0, false, Type.Missing, password ?? "",
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                            Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    }
                    catch (COMException ex) { throw new DratetraException("打开工作簿失败，请确认密码正确且文件未被占用（COM 0x" + ex.HResult.ToString("X8") + "）。"); }
                }
                try
                {
                    wb.Password = remove ? "" : (password ?? "");
                    // The new Password value reaches the file only through this Save.
                    wb.Save();
                }
                catch (COMException ex) { throw new DratetraException(ComMessage("设置工作簿密码失败", ex)); }
                var name = System.IO.Path.GetFileName(filePath);
                return FeatureResult.Ok(remove ? "已取消打开密码：" + name : "已设置打开密码：" + name, 0, 0);
            }
            finally
            {
                if (openedByUs && wb != null)
                {
                    // Close(false) discards any unsaved changes. A failure here is swallowed so it
                    // cannot replace the result or the exception already produced.
                    try { wb.Close(false); } catch { }
                }
            }
        }

        public string DuplicateSheet(string sourceSheetName, string newSheetName)
        {
            if (string.IsNullOrWhiteSpace(sourceSheetName) || string.IsNullOrWhiteSpace(newSheetName))
                throw new DratetraException("源表名和新表名都不能为空。");
            var wb = _sheet.Parent as Workbook;
            var source = FindSheet(wb, sourceSheetName);
            if (source == null) throw new DratetraException("找不到工作表：" + sourceSheetName);
            try
            {
                var after = (Worksheet)wb.Worksheets[wb.Worksheets.Count];
                // The copy is placed after the last worksheet. The next line relies on the copy
                // becoming the active sheet so it can pick it up through ActiveSheet.
                source.Copy(Type.Missing, after);
                var copy = (Worksheet)Globals.ThisAddIn.App.ActiveSheet;
                // UniqueSheetName may return a name other than the requested one, so the actual
                // name is read back and returned.
                copy.Name = UniqueSheetName(wb, newSheetName);
                copy.Activate();
                return copy.Name;
            }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("复制工作表失败", ex)); }
        }

        public FeatureResult ExportPictures(string folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) throw new DratetraException("请提供导出文件夹路径。");
            try { Directory.CreateDirectory(folderPath); }
            catch (Exception ex) { throw new DratetraException("创建导出文件夹失败：" + ex.Message); }
            Range pictureRange = ResolvePictureExportRange();
            var shapes = _sheet.Shapes;
            var charts = (ChartObjects)_sheet.ChartObjects(Type.Missing);
            int saved = 0, failedShape = 0;
            // 第一遍：Office 对象模型图片（插入图片 + 单元格内嵌图 DISPIMG）
            for (int i = 1; i <= shapes.Count; i++)
            {
                ChartObject host = null;
                try
                {
                    var sh = shapes.Item(i);
                    // 单一图片格式：无论插入图片还是单元格内嵌图（DISPIMG），都只导出
                    // 规范形状 msoPicture，其余形状（文本框、矢量等）一律跳过。
                    if (sh.Type != Microsoft.Office.Core.MsoShapeType.msoPicture) continue;
                    if (!IsShapeInPictureRange(sh, pictureRange)) continue;
                    // Files are numbered from saved+1, so failed shapes leave no gaps. For
                    // example, if two pictures are saved and the third fails, the next success is
                    // written as 图片_3.png.
                    var file = Path.Combine(folderPath, "图片_" + (saved + 1) + ".png");
                    // The temporary chart is sized to the shape, so the exported PNG has the
                    // picture's dimensions.
                    host = charts.Add(0, 0, sh.Width, sh.Height);
                    // If Copy throws, CopyPicture puts a screen bitmap on the clipboard instead.
                    // Either way, Paste then places the image into the chart.
                    try { sh.Copy(); }
                    catch { sh.CopyPicture(XlPictureAppearance.xlScreen, XlCopyPictureFormat.xlBitmap); }
                    host.Chart.Paste(Type.Missing);
                    host.Chart.Export(file, "PNG", false);
                    saved++;
                }
                catch (Exception ex) { failedShape++; ThisAddIn.SafeLog("MODULE ExportPictures 单张失败：" + ex.Message); }
                finally { if (host != null) { try { host.Delete(); } catch { /* 图表宿主清理尽力而为 */ } } }
            }
            // 第二遍：收集区域内公式为 DISPIMG 的内嵌图片并导出
            var embeddedIds = CollectEmbeddedPictureIds(pictureRange);
            // Passing saved as the starting index keeps the embedded-image file names in sequence
            // after the shape files. The count that ExportEmbeddedPictures returns is added to the
            // total.
            if (embeddedIds.Count > 0) saved += ExportEmbeddedPictures(embeddedIds, folderPath, saved);
            // failedShape counts only first-pass shape failures. The message therefore separates
            // "no pictures" from "every shape failed".
            if (saved == 0)
                return FeatureResult.Fail(failedShape == 0
                    ? "当前表没有图片。"
                    : "没有成功导出图片（失败 " + failedShape + " 张）：请确认图片未被锁定、剪贴板未被占用。");
            var msg = "已导出 " + saved + " 张图片到：" + folderPath;
            if (failedShape > 0) msg = msg + "（" + failedShape + " 张失败）";
            return FeatureResult.Ok(msg, saved, 0);
        }

        /// <summary>
        /// 选区为单单元格（含内嵌图 DISPIMG）时只导出该区域；
        /// 选区覆盖多格时导出选区内图片；其余情况导出已用区域。
        /// </summary>
        private Range ResolvePictureExportRange()
        {
            Range used = _sheet.UsedRange;
            if (_selRange == null) return used;
            // A multi-cell selection is used as it is. A single cell is used only when its formula
            // yields a DISPIMG id; otherwise the whole used range is scanned.
            if (_selRange.Cells.Count > 1) return _selRange;
            if (CellImageArchive.ParseDispImgId(_selRange.Formula as string) != null) return _selRange;
            return used;
        }

        private static bool IsShapeInPictureRange(Shape shape, Range range)
        {
            try
            {
                Range topLeft = shape.TopLeftCell;
                if (topLeft == null) return false;
                // For example, a range of B2:D5 gives Row 2 and Rows.Count 4, so lastRow is 5 and
                // columns run from 2 to 4. Only a shape's top-left anchor cell is tested, so a
                // picture that starts inside the range but extends beyond it still counts.
                int lastRow = range.Row + range.Rows.Count - 1;
                int lastCol = range.Column + range.Columns.Count - 1;
                return topLeft.Row >= range.Row && topLeft.Row <= lastRow
                    && topLeft.Column >= range.Column && topLeft.Column <= lastCol;
            }
            catch { return false; }
        }
    }
}
