/*
 * Styles a table block on an Excel sheet by applying borders and per-column horizontal alignment.
 * It also parses hex colors into Excel's BGR form, converts pixel widths into column widths,
 * writes value arrays back with verification and rollback, and shows input prompts. The border and
 * alignment helpers locate the block by its top-left cell and its row and column counts, with
 * title and header rows at the top of the block. Writing captures the target range, applies the
 * values, reads them back, restores the range on mismatch and, on success, builds a before/after
 * snapshot that the short overload pushes onto the undo stack.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;
using Excel = Microsoft.Office.Interop.Excel;
using Task = System.Threading.Tasks.Task;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;

namespace SelneZo
{
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// The border style is trimmed and lower-cased. Empty leaves the borders untouched and
        /// "none" clears them. "outer" draws the four outer edges, "three_line" draws the top edge,
        /// the bottom edge and a rule under the last header row, and every other value gets a thin
        /// full grid.
        /// </summary>
        private static void ApplyOcrBorders(Excel.Worksheet sheet, Excel.Range range,
            int firstRow, int firstCol, int rows, int cols, int titleRows, int headerRows, string border)
        {
            string b = (border ?? "").Trim().ToLowerInvariant();
            if (b.Length == 0) return;
            if (b == "none") { range.Borders.LineStyle = Excel.XlLineStyle.xlLineStyleNone; return; }
            // Unrecognised values fall into the grid branch, so a style such as "dotted" still
            // yields thin lines on every cell edge.
            if (b == "grid" || (b != "outer" && b != "three_line"))
            {
                range.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                range.Borders.Weight = Excel.XlBorderWeight.xlThin;
                return;
            }
            // 三线/外框：清空再按样式描顶/底线
            range.Borders.LineStyle = Excel.XlLineStyle.xlLineStyleNone;
            range.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
            range.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
            if (String.Equals(b, "outer", StringComparison.Ordinal))
            {
                range.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Excel.XlLineStyle.xlContinuous;
                range.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = Excel.XlLineStyle.xlContinuous;
                return;
            }
            if (headerRows > 0)
            {
                // Title rows sit above the header rows. With firstRow 3, titleRows 1 and
                // headerRows 2, headerBottom is 5, so the rule goes under row 5 across all cols
                // columns.
                int headerBottom = firstRow + titleRows + headerRows - 1;
                dynamic rangeNode = sheet.Range[
                    sheet.Cells[headerBottom, firstCol],
                    sheet.Cells[headerBottom, firstCol + cols - 1]];
                rangeNode.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
            }
        }

        private static void ApplyOcrColumnAligns(Excel.Worksheet sheet,
            int firstRow, int firstCol, int rows, int cols, int headerRowCount,
            string columnAligns, string columnTypes, string numberAlign, string dateAlign, string textAlign)
        {
            // Header rows are skipped and only data rows are aligned. With rows 5 and
            // headerRowCount 1, rows firstRow+1 through firstRow+4 are aligned; if every row is a
            // header, nothing is done.
            int dataFirstRow = headerRowCount; // 0-based within block
            if (dataFirstRow >= rows) return;
            // Both lists are '|'-separated and positional, so entry c applies to column c. Missing
            // or empty entries simply fall back.
            var aligns = (columnAligns ?? "").Split('|');
            var types = (columnTypes ?? "").Split('|');
            for (int c = 0; c < cols; c++)
            {
                Excel.XlHAlign? align = c < aligns.Length ? MapOcrAlign(aligns[c]) : null;
                // An explicit alignment wins. Otherwise the column type chooses between dateAlign,
                // numberAlign and textAlign, and if that value is also unrecognised the column
                // keeps its current alignment.
                if (align == null)
                {
                    string type = c < types.Length ? (types[c] ?? "").Trim().ToLowerInvariant() : "";
                    align = MapOcrAlign(IsOcrDateType(type) ? dateAlign : IsOcrNumberType(type) ? numberAlign : textAlign);
                }
                if (align == null) continue;
                dynamic colRange = sheet.Range[
                    sheet.Cells[firstRow + dataFirstRow, firstCol + c],
                    sheet.Cells[firstRow + rows - 1, firstCol + c]];
                colRange.HorizontalAlignment = align.Value;
            }
        }

        /// <summary>
        /// Matching is trimmed and case-insensitive. Null, empty or unknown words map to null,
        /// which tells callers to fall back rather than apply a default.
        /// </summary>
        private static Excel.XlHAlign? MapOcrAlign(string value)
        {
            switch ((value ?? "").Trim().ToLowerInvariant())
            {
                case "center":
                case "middle": return Excel.XlHAlign.xlHAlignCenter;
                case "right":
                case "end": return Excel.XlHAlign.xlHAlignRight;
                case "left":
                case "start": return Excel.XlHAlign.xlHAlignLeft;
                default: return null;
            }
        }

        /// <summary>
        /// Accepts exactly six hex digits with an optional leading '#', so three-digit shorthand is
        /// rejected. Example: "#FF8000" gives r=255, g=128, b=0, so bgr = 255 + (128 &lt;&lt; 8) =
        /// 33023 (0x0080FF).
        /// </summary>
        private static bool TryParseOcrColor(string hex, out int bgr)
        {
            bgr = 0;
            if (string.IsNullOrWhiteSpace(hex)) return false;
            string h = hex.Trim();
            if (h.StartsWith("#", StringComparison.Ordinal)) h = h.Substring(1);
            if (h.Length != 6) return false;
            int rgb;
            if (!int.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                return false;
            int r = (rgb >> 16) & 0xFF, g = (rgb >> 8) & 0xFF, b = rgb & 0xFF;
            bgr = r + (g << 8) + (b << 16); // Excel 内部色为 BGR
            return true;
        }

        /// <summary>
        /// Expects an already trimmed, lower-cased, non-null type, as ApplyOcrColumnAligns
        /// supplies. Prefix matching lets "datetime" and "timestamp" count as dates.
        /// </summary>
        private static bool IsOcrDateType(string type)
        {
            return type.StartsWith("date", StringComparison.Ordinal) || type.StartsWith("time", StringComparison.Ordinal);
        }

        private static bool IsOcrNumberType(string type)
        {
            // Prefix matching means names like "number", "integer" and "qty_total" all select the
            // number alignment.
            return type.StartsWith("num", StringComparison.Ordinal)
                || type.StartsWith("amount", StringComparison.Ordinal)
                || type.StartsWith("money", StringComparison.Ordinal)
                || type.StartsWith("price", StringComparison.Ordinal)
                || type.StartsWith("decimal", StringComparison.Ordinal)
                || type.StartsWith("int", StringComparison.Ordinal)
                || type.StartsWith("float", StringComparison.Ordinal)
                || type.StartsWith("percent", StringComparison.Ordinal)
                || type.StartsWith("qty", StringComparison.Ordinal);
        }

        // 把像素宽度换算为 Excel 列宽单位（无效或非正数返回 0，结果限定在 0.5 ~ 255）。
        private static double PixelsToColumnWidth(double pixels)
        {
            if (double.IsNaN(pixels) || double.IsInfinity(pixels) || pixels <= 0) return 0;
            // Example: 75 pixels gives (75 - 5) / 7 = 10, and 8 pixels gives about 0.43, which is
            // raised to 0.5.
            double width = (pixels - 5.0) / 7.0;
            if (width < 0.5) width = 0.5;
            return Math.Min(255.0, width);
        }

        /// <summary>
        /// Undo is recorded only when the write succeeded and produced a snapshot, so failed or
        /// restored writes leave the undo stack unchanged.
        /// </summary>
        private static FeatureResult WriteRangeCore(Worksheet sheet, string a1Address, object[,] output)
        {
            Excel.Range written;
            RangeSnapshotOperation snap;
            FeatureResult r = WriteRangeCore(sheet, a1Address, output, out written, out snap);
            if (r.Status == FeatureStatus.Success && snap != null)
            {
                AppAssembly.Undo.Record(snap);
            }
            return r;
        }

        // 统一单元格写入（写值 → 校验 → 失败时还原）。
        // 返回成功时同时给出实际写入的 <see cref="Excel.Range"/> 与撤销操作，由调用方决定是否格式化与入栈。
        private static FeatureResult WriteRangeCore(Worksheet sheet, string a1Address, object[,] output, out Excel.Range writtenRange, out RangeSnapshotOperation snapshot)
        {
            writtenRange = null;
            snapshot = null;
            try
            {
                if (String.IsNullOrWhiteSpace(a1Address))
                    return FeatureResult.Fail("写入地址为空，无法写回结果。");
                // Dollar signs are stripped so absolute references such as "$B$2" work as the
                // anchor.
                Range topLeft = sheet.Range[a1Address.Replace("$", ""), Type.Missing];
                int rows = output.GetLength(0);
                int cols = output.GetLength(1);
                // The range is sized from the array. For anchor "B2" with a 3x2 array, the offset
                // is [2,1], so the range is B2:C4. Math.Max keeps the offset non-negative for
                // zero-length dimensions.
                Range intended = topLeft.Offset[
                    Math.Max(0, rows - 1), Math.Max(0, cols - 1)];
                Range range = sheet.Range[topLeft, intended];
                // The before state is captured before anything is written so a failed write can be
                // restored and the write can later be undone. The prior values are also passed to
                // Apply.
                RangeSnapshotData beforeSnapshot = RangeIo.Capture(range);
                RangeIo.Apply(range, output, (object[,])beforeSnapshot.Values);
                // Values are read back because a protected or read-only sheet can accept the call
                // without storing everything; on mismatch the range is restored and no snapshot is
                // returned.
                if (!RangeIo.VerifyMatches(range, output))
                {
                    RangeIo.Restore(range, beforeSnapshot);
                    return FeatureResult.Fail("处理失败：结果未能完整写入，已还原（表格可能被保护或处于只读状态）。");
                }
                // The after state is captured following verification so the snapshot holds both
                // sides for undo and redo.
                RangeSnapshotData afterSnapshot = RangeIo.Capture(range);
                writtenRange = range;
                snapshot = new RangeSnapshotOperation("商城模块", range, beforeSnapshot, afterSnapshot);
                return FeatureResult.Ok("", 0, 0);
            }
            catch (COMException ex)
            {
                return FeatureResult.Fail("写入表格失败（COM 0x" + ex.HResult.ToString("X8") + "）：写入位置无效或表格被保护。");
            }
        }

        public string PromptInput(string title, string prompt, string defaultValue)
        {
            string value = Microsoft.VisualBasic.Interaction.InputBox(prompt, "无忧办公 · " + title, defaultValue ?? "");
            // InputBox returns an empty string on cancel, so cancelling and entering nothing both
            // yield null here.
            return string.IsNullOrEmpty(value) ? null : value;
        }

        public string PromptPassword(string title, string prompt)
        {
            return PromptDialog(title, prompt, null, true);
        }

        /// <summary>
        /// Unlike PromptInput, this keeps an empty entry as "" and returns null only when the
        /// dialog is not confirmed with OK.
        /// </summary>
        public string PromptInputAllowEmpty(string title, string prompt, string defaultValue)
        {
            using (var form = new PromptForm(title, prompt, defaultValue))
            {
                return form.ShowDialog() == DialogResult.OK ? form.Input.Text : null;
            }
        }

        public string PromptInputValidated(string title, string prompt, string defaultValue, Func<string, string> validate)
        {
            using (var form = new PromptForm(title, prompt, defaultValue, validate))
            {
                return form.ShowDialog() == DialogResult.OK ? form.Input.Text : null;
            }
        }

        private static string PromptDialog(string title, string prompt, string defaultValue, bool mask)
        {
            using (var form = new PromptForm(title, prompt, defaultValue))
            {
                // Masking is set before ShowDialog so typed characters are hidden from the start.
                // The password prompt passes no default value.
                if (mask) form.Input.UseSystemPasswordChar = true;
                return form.ShowDialog() == DialogResult.OK ? form.Input.Text : null;
            }
        }
    }
}
