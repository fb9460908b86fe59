/*
 * Lays out OCR-recognized tables on an Excel sheet and forwards cloud OCR requests from JSON
 * strings. FormatOcrTableStyled runs FormatOcrTableMerged, which runs FormatOcrTable first. The
 * sheet is then auto-fitted, regions are merged and recorded as one composite undo step, and an
 * optional style JSON adds borders, a header band, font, wrapping and column alignment. Each stage
 * returns a failed result from the stage before it unchanged. The two cloud methods always answer
 * with a JSON string and report problems as ok:false with an error_code instead of throwing.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using Dratetra.Core;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>Bridges Core feature handlers to real Excel via the Excel provider.</summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Sheet lookup goes by name in the workbook that owns _sheet. When there are no merge
        /// regions, this returns the FormatOcrTable result itself. When there are, it returns a
        /// fresh Ok() once every merge succeeds.
        /// </summary>
        public FeatureResult FormatOcrTableMerged(string sheetName, string a1Range, double[] columnWidthsPx, double[] rowHeightsPx, double[,] fontSizesPt, string[] mergeA1List)
        {
            FeatureResult formatted = FormatOcrTable(sheetName, a1Range,
                columnWidthsPx, rowHeightsPx, fontSizesPt);
            if (formatted.Status != FeatureStatus.OK) return formatted;

            Microsoft.Office.Interop.Excel.Worksheet ws = FindSheet(_sheet == null ? null : _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook, sheetName);
            if (ws == null) return FeatureResult.Fail("找不到工作表「" + sheetName + "」。");
            // A null list counts as empty, so auto-fit still runs and the earlier result is
            // returned.
            string[] merges = mergeA1List ?? new string[0];
            // The cap is checked before auto-fit: 200 regions pass and 201 fail, leaving only
            // FormatOcrTable's changes on the sheet.
            if (merges.Length > 200) return FeatureResult.Fail("合并区域过多（上限 200），请缩小图片表格范围。");

            // Auto-fit / aesthetics first, before merging, to keep sizing predictable.
            AutoFitOcrTable(ws, ws.Range[a1Range],
                merges);

            if (merges.Length == 0) return formatted;

            // Collects one undoable operation per merged region so that a single undo reverses all
            // of them together.
            List<IUndoableOperation> ops = new List<IUndoableOperation>();
            try
            {
                foreach (string mergeA1 in merges)
                {
                    // Dollar signs are stripped, so "$A$1:$B$2" becomes "A1:B2". This cleaned
                    // address is also the one stored in the undo operation.
                    string clean = mergeA1.Replace("$", "");
                    Microsoft.Office.Interop.Excel.Range region = ws.Range[clean];
                    // Contents, prior merge state and both alignments are captured before Merge so
                    // the undo operation can restore the region as it was.
                    RangeSnapshotData before = RangeIo.Capture(region);
                    bool wasMerged = MergeRegionOperation.IsMerged(region);
                    object hAlign = MergeRegionOperation.ReadAlignment(region, true);
                    object vAlign = MergeRegionOperation.ReadAlignment(region, false);

                    // Each region is merged and then centered on both axes, overriding whatever
                    // alignment auto-fit or formatting left behind.
                    region.Merge();
                    region.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                    region.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;

                    ops.Add(MergeRegionOperation.ForMerge("OCR 表格合并", ws, clean, before, wasMerged, hAlign, vAlign));
                }
                // Recorded only after every region in the list has merged without a COM error.
                AppAssembly.Undo.Record(new CompositeUndoOperation("OCR 表格合并", ops));
                return FeatureResult.Ok();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Merges already done stay on the sheet, so they are still recorded under a
                // "partial" label to keep them undoable. The region that threw never reached
                // ops.Add.
                if (ops.Count > 0)
                    AppAssembly.Undo.Record(new CompositeUndoOperation("OCR 表格合并（部分完成）", ops));
                // The message tells the user the values and layout are in place and only the
                // merging step failed.
                return FeatureResult.Fail("表格已写入并排版，但合并单元格失败：" + ComMessage("合并失败", ex));
            }
        }

        // 自动列宽 + 行高。根治"句子撑成一片"：列宽用 Excel 自动测量。
        // Under COM interop Range.Columns[c] / Rows[r] return object rather
        // than a concrete Range, so ColumnWidth / RowHeight are read and
        // written late-bound through dynamic.
        private static void AutoFitOcrTable(Microsoft.Office.Interop.Excel.Worksheet sheet, Microsoft.Office.Interop.Excel.Range range, string[] mergeA1List)
        {
            // Every Excel call below sits in its own try with an empty catch, so a failure on one
            // merge address, column or row skips just that item.
            if (sheet == null || range == null) return;
            int rowsCount;
            int colsCount;
            int rowStart;
            try
            {
                // If the range's size or start row cannot be read, the method returns without
                // touching the sheet.
                rowsCount = range.Rows.Count;
                colsCount = range.Columns.Count;
                rowStart = range.Row;
            }
            catch
            {
                return;
            }

            if (rowsCount < 1 || colsCount < 1) return;

            // Merged rows get a minimum height instead of a plain AutoFit.
            HashSet<int> mergedRows = new HashSet<int>();
            if (mergeA1List != null)
            {
                foreach (string mergeA1 in mergeA1List)
                {
                    try
                    {
                        Microsoft.Office.Interop.Excel.Range mergedRegion = sheet.Range[(mergeA1 ?? "").Replace("$", "")];
                        int mergeRowStart = mergedRegion.Row;
                        int rowCount = mergedRegion.Rows.Count;
                        for (int r = 0; r < rowCount; r++) mergedRows.Add(mergeRowStart + r);
                    }
                    catch { }
                }
            }

            try
            {
                // Wrapping is switched on before the width clamp, so text that no longer fits a
                // clamped column wraps into taller rows for the row pass to measure.
                range.WrapText = true;
            }
            catch {}
            try
            {
                range.Columns.AutoFit();
            }
            catch { }

            // Post-clamp: AutoFit can be absurdly wide for long text.
            for (int c = 1; c <= colsCount; c++)
            {
                try
                {
                    dynamic colObj = range.Columns[c];
                    object widthValue = colObj.ColumnWidth;
                    double w = widthValue is double ? (double)widthValue : 0.0;
                    if (w <= 0) continue;
                    // Widths are in Excel character units, clamped to 5..60: 85 becomes 60, 3
                    // becomes 5, and 20 is unchanged. The value is written only if it moves by
                    // more than 0.01. A width that is not a double reads as 0 and leaves the
                    // column alone.
                    double clamped = System.Math.Min(60.0, System.Math.Max(5.0, w));
                    if (System.Math.Abs(clamped - w) > 0.01) colObj.ColumnWidth = clamped;
                }
                catch {}
            }

            // AutoFit lets tall rows expand; rows are never set below their previous height.
            for (int row = 1; row <= rowsCount; row++)
            {
                // Converts the 1-based row index inside the range to a sheet row: a range starting
                // at row 10 with row 3 gives 12, which matches the numbers stored in mergedRows.
                int absRow = rowStart + row - 1;
                try
                {
                    dynamic rowObj = range.Rows[row];
                    if (mergedRows.Contains(absRow))
                    {
                        // Merged row: floor height so merged text can wrap readably.
                        object mergedHeight = rowObj.RowHeight;
                        double h = mergedHeight is double ? (double)mergedHeight : 0.0;
                        // Merged rows skip AutoFit and are only raised to 24 points. A 15-point
                        // row becomes 24, and a 30-point row keeps 30.
                        if (h < 24.0) rowObj.RowHeight = 24;
                        continue;
                    }
                    object beforeValue = rowObj.RowHeight;
                    // The height is read before AutoFit so the padded target can be compared with
                    // the row's original height.
                    double before = beforeValue is double ? (double)beforeValue : 0.0;
                    rowObj.AutoFit();
                    object heightValue = rowObj.RowHeight;
                    double height = heightValue is double ? (double)heightValue : 0.0;
                    if (height <= 0) continue;
                    // Adds 4 points of padding with an 18-point floor: fitted 15 gives 19, fitted
                    // 10 gives 18. The write happens only when the target exceeds the pre-AutoFit
                    // height. Otherwise the row keeps the height AutoFit produced, e.g. before 30
                    // and fitted 15 leaves 15.
                    double target = System.Math.Max(18, height + 4);
                    if (target > before) rowObj.RowHeight = target;
                }
                catch {}
            }
        }

        /// <summary>
        /// image_path, mode and output must all be present and non-blank. request_id and
        /// resume_request_id are optional and handed to the progress form as read. A stored login
        /// token is required before any network work starts.
        /// </summary>
        public string CloudOcrAnalyze(string requestJson)
        {
            try
            {
                string imagePath, mode, output;
                if (!JsonLite.TryGetString(requestJson, "image_path", out imagePath) || string.IsNullOrWhiteSpace(imagePath)
                    || !JsonLite.TryGetString(requestJson, "mode", out mode) || string.IsNullOrWhiteSpace(mode)
                    || !JsonLite.TryGetString(requestJson, "output", out output) || string.IsNullOrWhiteSpace(output))
                {
                    return "{\"ok\":false,\"error\":\"请求参数不完整\",\"error_code\":\"bad_request\"}";
                }
                string requestId;
                JsonLite.TryGetString(requestJson, "request_id", out requestId);
                string resumeRequestId;
                JsonLite.TryGetString(requestJson, "resume_request_id", out resumeRequestId);
                AccountSession session = AccountSessionStore.Load();
                if (session == null || string.IsNullOrWhiteSpace(session.Token))
                {
                    return "{\"ok\":false,\"error\":\"请先登录无忧办公账号\",\"error_code\":\"login_required\"}";
                }

                // ShowDialog blocks until the form closes. The form does the recognition and
                // leaves its outcome in Result, which may be null and is then handled by
                // CloudOcrErrorJson.
                using (CloudOcrProgressForm form = new CloudOcrProgressForm(imagePath, mode, output, session.Token, resumeRequestId, requestId))
                {
                    form.ShowDialog();
                    CloudOcrResult result = form.Result;
                    // A result that claims success but carries no RawJson is reported as a
                    // failure. Raw server JSON passes through unmodified.
                    if (result != null && result.Ok && !string.IsNullOrEmpty(result.RawJson))
                    {
                        return result.RawJson;
                    }
                    return CloudOcrErrorJson(result);
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception type name is logged, not its message, and the caller always
                // gets the generic network_error reply.
                ThisAddIn.SafeLog("CLOUD OCR analyze failed: " + ex.GetType().Name);
                return "{\"ok\":false,\"error\":\"云端识别失败，请稍后再试\",\"error_code\":\"network_error\"}";
            }
        }

        /// <summary>
        /// request_id and rating are required. The comment is optional, and issues defaults to an
        /// empty array when the key is missing or not a list of strings.
        /// </summary>
        public string CloudOcrFeedback(string requestJson)
        {
            try
            {
                string requestId;
                string rating;
                if (!JsonLite.TryGetString(requestJson, "request_id", out requestId) || string.IsNullOrWhiteSpace(requestId)
                    || !JsonLite.TryGetString(requestJson, "rating", out rating) || string.IsNullOrWhiteSpace(rating))
                {
                    return "{\"ok\":false,\"error\":\"请求参数不完整\",\"error_code\":\"bad_request\"}";
                }
                string comment;
                JsonLite.TryGetString(requestJson, "comment", out comment);
                string[] issues = ParseJsonStringArray(requestJson, "issues");
                AccountSession session = AccountSessionStore.Load();
                if (session == null || string.IsNullOrWhiteSpace(session.Token))
                {
                    return "{\"ok\":false,\"error\":\"请先登录无忧办公账号\",\"error_code\":\"login_required\"}";
                }
                bool sent;
                // The send is limited to a 10-second cancellation timeout. Task.Run moves the
                // async call to the thread pool, and GetResult blocks this thread until it ends,
                // rethrowing any exception into the catch below.
                using (CloudOcrClient client = new CloudOcrClient())
                using (CancellationTokenSource cts = new CancellationTokenSource(System.TimeSpan.FromSeconds(10)))
                {
                    sent = System.Threading.Tasks.Task.Run(() =>
                        client.SendFeedbackAsync(session.Token, requestId, rating, issues, comment, cts.Token)).GetAwaiter().GetResult();
                }
                // A false send and a thrown exception both produce the same network_error reply.
                return sent ? "{\"ok\":true}" : "{\"ok\":false,\"error\":\"反馈提交失败\",\"error_code\":\"network_error\"}";
            }
            catch (System.Exception ex)
            {
                ThisAddIn.SafeLog("CLOUD OCR feedback failed: " + ex.GetType().Name);
                return "{\"ok\":false,\"error\":\"反馈提交失败\",\"error_code\":\"network_error\"}";
            }
        }

        /// <summary>
        /// A blank styleJson returns the geometry result as is. Otherwise the sheet and range are
        /// resolved again and the style is applied on top of the merged layout, returning a fresh
        /// Ok() on success.
        /// </summary>
        public FeatureResult FormatOcrTableStyled(string sheetName, string a1Range, double[] columnWidthsPx, double[] rowHeightsPx, double[,] fontSizesPt, string[] mergeA1List, string styleJson)
        {
            FeatureResult geometry = FormatOcrTableMerged(sheetName, a1Range,
                columnWidthsPx, rowHeightsPx, fontSizesPt, mergeA1List);
            if (geometry.Status != FeatureStatus.OK) return geometry;
            if (string.IsNullOrWhiteSpace(styleJson)) return geometry;

            Microsoft.Office.Interop.Excel.Worksheet ws = FindSheet(_sheet == null ? null : _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook, sheetName);
            if (ws == null) return FeatureResult.Fail("找不到工作表「" + sheetName + "」。");
            Microsoft.Office.Interop.Excel.Range range;
            // A malformed address surfaces as a COMException and is reported through ComMessage
            // instead of escaping.
            try { range = ws.Range[a1Range]; }
            catch (System.Runtime.InteropServices.COMException ex) { return FeatureResult.Fail(ComMessage("读取表格区域失败", ex)); }

            try
            {
                ApplyOcrStyle(ws, range, styleJson);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Geometry and merges are already on the sheet at this point, so the message says
                // only the cloud style failed.
                return FeatureResult.Fail("表格已写入并排版，但套用云端样式失败：" + ComMessage("设置表格样式失败", ex));
            }
            return FeatureResult.Ok();
        }

        /// <summary>
        /// Fills in defaults for a missing message or code and escapes every value with
        /// JsonLite.Esc. A null result yields
        /// {"ok":false,"error":"云端识别失败，请稍后再试","error_code":"unknown_error"}, and request_id is
        /// appended only when the result has one.
        /// </summary>
        private static string CloudOcrErrorJson(CloudOcrResult result)
        {
            string error = (result == null || string.IsNullOrEmpty(result.Error)) ? "云端识别失败，请稍后再试" : result.Error;
            string errorCode = (result == null || string.IsNullOrEmpty(result.ErrorCode)) ? "unknown_error" : result.ErrorCode;
            StringBuilder sb = new StringBuilder();
            sb.Append("{\"ok\":false,\"error\":\"").Append(JsonLite.Esc(error)).Append("\",\"error_code\":\"")
              .Append(JsonLite.Esc(errorCode)).Append('"');
            if (result != null && !string.IsNullOrEmpty(result.RequestId))
            {
                sb.Append(",\"request_id\":\"").Append(JsonLite.Esc(result.RequestId)).Append('"');
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// A small scanner rather than a full parser. It finds the first ordinal occurrence of the
        /// quoted key, jumps to the next '[', then reads double-quoted strings separated by commas.
        /// It stops at ']', at the end of input, or at the first element that is not a string,
        /// keeping what it read so far. A missing key or bracket, or empty input, gives an empty
        /// array.
        /// </summary>
        private static string[] ParseJsonStringArray(string json, string key)
        {
            System.Collections.Generic.List<string> values = new System.Collections.Generic.List<string>();
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return values.ToArray();
            string token = "\"" + key + "\"";
            int idx = json.IndexOf(token, System.StringComparison.Ordinal);
            if (idx < 0) return values.ToArray();
            idx = json.IndexOf('[', idx + token.Length);
            if (idx < 0) return values.ToArray();
            idx++;
            while (idx < json.Length)
            {
                while (idx < json.Length && char.IsWhiteSpace(json[idx])) idx++;
                if (idx >= json.Length || json[idx] == ']') break;
                if (json[idx] == ',') { idx++; continue; }
                if (json[idx] != '"') break;
                StringBuilder raw = new StringBuilder();
                idx++;
                while (idx < json.Length)
                {
                    char c = json[idx];
                    // A backslash and the character after it are copied as a pair, so an escaped
                    // quote does not end the string. The raw text is decoded afterwards by
                    // JsonUnescape, turning "b\"c" into b"c.
                    if (c == '\\' && idx + 1 < json.Length)
                    {
                        raw.Append(c).Append(json[idx + 1]);
                        idx += 2;
                        continue;
                    }
                    // An unterminated string runs to the end of the input and is still added as
                    // the last value.
                    if (c == '"') { idx++; break; }
                    raw.Append(c);
                    idx++;
                }
                values.Add(Dratetra.Core.Recipe.AiWriteValue.JsonUnescape(raw.ToString()));
            }
            return values.ToArray();
        }

        private static void ApplyOcrStyle(Microsoft.Office.Interop.Excel.Worksheet sheet, Microsoft.Office.Interop.Excel.Range range, string styleJson)
        {
            // These reads are unguarded, so a COM error here reaches the COMException handler in
            // FormatOcrTableStyled.
            int rowsCount = range.Rows.Count;
            int colsCount = range.Columns.Count;
            int rawRow0 = range.Row;
            int rawCol0 = range.Column;

            if (rowsCount < 1 || colsCount < 1) return;

            // JSON may bring title_rows/header_rows counts to highlight;
            // read with JsonLite helper functions instead of DataContract
            long titleRows;
            JsonLite.TryGetLong(styleJson, "title_rows", out titleRows);
            long headerRows;
            JsonLite.TryGetLong(styleJson, "header_rows", out headerRows);
            // Both counts are clamped so the title and header together never exceed the table's
            // rows. With 10 rows, title_rows 2 and header_rows 20, titleN is 2 and headerN is 8.
            // Negative values become 0.
            int titleN = (int)System.Math.Min((long)rowsCount, System.Math.Max(0L, titleRows));
            int headerN = (int)System.Math.Min((long)(rowsCount - titleN), System.Math.Max(0L, headerRows));

            // ---- Title-row + header-band highlight ----
            // Cells[] returns object, so the header range is bound late
            // and cast back to Range.
            Microsoft.Office.Interop.Excel.Range headerRow = null;
            if (headerN > 0)
            {
                // Header band for font/fill styling only.
                headerRow = (Microsoft.Office.Interop.Excel.Range)sheet.Range[
                    sheet.Cells[rawRow0 + titleN, rawCol0],
                    sheet.Cells[rawRow0 + titleN + headerN - 1, rawCol0 + colsCount - 1]];
            }

            // ---- Border first, then fills (fills must not be erased by border pass) ----
            string border;
            // Borders are drawn only when the key is present. The title and header counts are
            // passed so ApplyOcrBorders can tell those rows apart from data rows.
            if (JsonLite.TryGetString(styleJson, "border", out border))
            {
                ApplyOcrBorders(sheet, range, rawRow0, rawCol0, rowsCount, colsCount,
                    titleN, headerN, border);
            }
            if (headerRow != null)
            {

                string headerBold;
                if (JsonLite.TryGetString(styleJson, "header_bold", out headerBold))
                {
                    // Only the value "1" turns bold on. Any other value that is present turns it
                    // off.
                    headerRow.Font.Bold = (headerBold == "1");
                }
                string fill;
                int colorBgr;
                // The fill is applied only when the value parses as a color. The parsed value goes
                // straight into Interior.Color, which Excel reads in BGR order.
                if (JsonLite.TryGetString(styleJson, "header_fill", out fill) && TryParseOcrColor(fill, out colorBgr))
                {
                    headerRow.Interior.Color = colorBgr;
                }
                // Headers center horizontally.
                headerRow.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign
                    .xlHAlignCenter;
            }

            string fontFamily;
            if (JsonLite.TryGetString(styleJson, "font_family", out fontFamily) && !string.IsNullOrWhiteSpace(fontFamily))
            {
                // The font name applies to the whole range, including title and header rows.
                range.Font.Name = fontFamily;
            }

            // ---- wrap_text ----
            string wrap;
            if (JsonLite.TryGetString(styleJson, "wrap_text", out wrap))
            {
                // This overrides the WrapText = true set during auto-fit: only "1" keeps wrapping,
                // and any other present value turns it off.
                range.WrapText = (wrap == "1");
            }

            // Template columns: per-column alignment, by column type, below the title and header rows.
            string colAligns;
            // All five alignment keys are optional and forwarded as read. titleN + headerN tells
            // ApplyOcrColumnAligns how many leading rows to skip, so 1 + 2 starts alignment at the
            // range's fourth row.
            JsonLite.TryGetString(styleJson, "column_aligns", out colAligns);
            string colTypes;
            JsonLite.TryGetString(styleJson, "column_types", out colTypes);
            string numAlign;
            JsonLite.TryGetString(styleJson, "number_align", out numAlign);
            string dateAlign;
            JsonLite.TryGetString(styleJson, "date_align", out dateAlign);
            string textAlign;
            JsonLite.TryGetString(styleJson, "text_align", out textAlign);
            ApplyOcrColumnAligns(sheet, rawRow0, rawCol0, rowsCount, colsCount,
                titleN + headerN, colAligns, colTypes, numAlign, dateAlign, textAlign);
        }
    }
}
