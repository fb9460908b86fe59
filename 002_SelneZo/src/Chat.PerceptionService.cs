/*
 * Turns the active Excel selection, or a requested A1 sub-range on its worksheet, into plain text
 * for the model. ReadRangeSnapshot is the entry point. With no sub-range it joins the selection
 * address, a BuildPreview sample, fill/font/bold notes for a few cells and per-column
 * number-format categories. With a sub-range it rejects multi-area selections, checks bounds
 * against UsedRange and previews only that range. Errors are logged and returned as text or an
 * empty string, not thrown.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using Dratetra.Core.Recipe;

namespace SelneZo
{
    /// <summary>
    /// 感知用户正在浏览的表格，把选区 / 指定 A1 范围读成文本给模型参考：
    /// 预览 + 格式概览（填充/字色/加粗）+ 列维度格式类型。
    /// </summary>
    internal static partial class PerceptionService
    {
        /// <summary>读选区/指定范围快照。subRange 为空时取 Selection；非空时校验格式再读该范围。</summary>
        internal static string ReadRangeSnapshot(string subRange)
        {
            // Any interop exception falls to the outer catch, so callers always get a string,
            // either data or a "执行失败：" message.
            try
            {
                Microsoft.Office.Interop.Excel.Range sel = Globals.ThisAddIn.App.Selection
                    as Microsoft.Office.Interop.Excel.Range;
                // Selection is not a Range when a shape or chart is selected; the as-cast then
                // yields null and an empty snapshot is returned.
                if (sel == null) return "";
                string addr = sel.get_Address(
                    System.Type.Missing, System.Type.Missing,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                    System.Type.Missing, System.Type.Missing);
                bool hasSubRange = !string.IsNullOrEmpty(subRange);
                if (!hasSubRange)
                {
                    string preview = BuildPreview(sel);
                    string body = string.IsNullOrEmpty(preview) ? addr : addr + "\n" + preview;
                    string overview = FormatOverview(sel);
                    if (!string.IsNullOrEmpty(overview)) body += "\n" + overview;
                    string typeOvr = FormatTypeOverview(sel);
                    if (!string.IsNullOrEmpty(typeOvr)) body += "\n" + typeOvr;
                    return body;
                }
                // 格式拦截：拒绝多重区域；选区地址是常规 A1 形式时再做越界校验。
                bool isMulti = addr.Contains(",");
                // The pattern tests the selection's address, not subRange; a whole-column
                // selection like "$A:$C" has no letter-digit pair, so the bounds check is skipped.
                bool looksNotA1 = !Regex.IsMatch(addr, @"[A-Z]+\d+");
                if (isMulti)
                    return "执行失败：多区域选区不支持分块读取，请框选一块连续区域再读";
                // Double negative: the bounds check runs only when the selection address does look
                // like A1.
                if (!looksNotA1)
                {
                    // 区域子范围越界校验：请求范围必须落在表格已用区域（UsedRange）内。
                    try
                    {
                        // Any exception in this block, whether from parsing or from reading
                        // UsedRange, is reported as an invalid-format message.
                        A1Range req = A1Range.Parse(subRange);
                        Microsoft.Office.Interop.Excel.Range used = sel.Worksheet.UsedRange;
                        if (used == null)
                            return "执行失败：当前工作表没有数据，无法读取 " + subRange;
                        A1Range usedRng = A1Range.Parse(
                            used.get_Address(System.Type.Missing, System.Type.Missing,
                                Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                                System.Type.Missing, System.Type.Missing));
                        // Bounds are inclusive on all four sides; with used area A1:D10, a request
                        // for C5:E6 is rejected because column E lies right of D.
                        if (req.FirstRow < usedRng.FirstRow || req.LastRow > usedRng.LastRow ||
                            req.FirstCol < usedRng.FirstCol || req.LastCol > usedRng.LastCol)
                            return "执行失败：读取范围 " + subRange + " 超出表格已用区域（"
                                + used.get_Address(System.Type.Missing, System.Type.Missing,
                                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                                    System.Type.Missing, System.Type.Missing) + "），请缩小范围";
                    }
                    catch
                    {
                        return "执行失败：读取范围 " + subRange + " 格式非法";
                    }
                }
                // The sub-range is resolved on the selection's own worksheet and gets only the
                // preview, without format or type overviews.
                string subRangeText = BuildPreview(((Microsoft.Office.Interop.Excel._Worksheet)sel.Worksheet).get_Range(subRange, System.Type.Missing));
                return string.IsNullOrEmpty(subRangeText) ? subRange : subRange + "\n" + subRangeText;
            }
            catch (Exception ex)
            {
                ThisAddIn.SafeLog("PERCEPTION read FAIL " + ex.GetType().Name + ": " + ex.Message);
                return "执行失败：" + ex.Message;
            }
        }

        /// <summary>选区首行前 4 格 + 第二行首格的填充 / 字色 / 加粗概览。</summary>
        private static string FormatOverview(Microsoft.Office.Interop.Excel.Range sel)
        {
            try
            {
                var parts = new System.Collections.Generic.List<Microsoft.Office.Interop.Excel.Range>();
                if (sel.Rows.Count > 0)
                {
                    // Takes up to four cells of the first row; for a B2:F5 selection the sampled
                    // cells are B2, C2, D2, E2, then B3 below.
                    var topRow = sel.Rows[1];
                    for (int c = 1; c <= Math.Min(4, topRow.Columns.Count); c++) parts.Add(topRow.Cells[1, c]);
                }
                // The cell below the top-left is added only when the selection has at least two
                // rows.
                if (sel.Rows.Count > 1 && sel.Columns.Count >= 1)
                    parts.Add(sel.Cells[2, 1]);

                var sb = new StringBuilder();
                foreach (var src in parts)
                {
                    if (sb.Length > 0) sb.Append("；");
                    dynamic interior = src.Interior;
                    dynamic font = src.Font;
                    // Each cell renders as "address fill|font color|bold", entries joined by a
                    // full-width semicolon.
                    sb.Append(src.get_Address(System.Type.Missing, System.Type.Missing,
                                  Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                                  System.Type.Missing, System.Type.Missing))
                      .Append(" ")
                      .Append(ColorName((long)interior.Color, "无填充"))
                      .Append("|")
                      .Append(font.Color is DBNull ? "默认字色" : ColorName((long)font.Color, "默认字色"))
                      .Append("|")
                      .Append(font.Bold is bool && font.Bold ? "加粗" : "不加粗");
                }
                return "格式概览：" + sb;
            }
            catch (Exception ex)
            {
                // An empty result makes ReadRangeSnapshot drop the overview line entirely.
                ThisAddIn.SafeLog("PERCEPTION format overview FAIL " + ex.GetType().Name + ": " + ex.Message);
                return "";
            }
        }

        /// <summary>列维度纯文本/万元数等格式分类（委派 Core 语义层）。</summary>
        private static string FormatTypeOverview(Microsoft.Office.Interop.Excel.Range sel)
        {
            try
            {
                if (sel == null) return "";
                int maxCols = sel.Columns.Count;
                // At most 20 columns are described, whatever the selection width.
                if (maxCols > 20) maxCols = 20;
                var sb = new StringBuilder();
                for (int j = 1; j <= maxCols; j++)
                {
                    Microsoft.Office.Interop.Excel.Range data = null;
                    try
                    {
                        // One sample cell per column: row 2 when the selection has more rows,
                        // otherwise row 1.
                        int rowOff = sel.Rows.Count > 1 ? 2 : 1;
                        data = (Microsoft.Office.Interop.Excel.Range)sel.Cells[rowOff, j];
                        // NumberFormat that is not a string yields null, which is passed on as an
                        // empty format.
                        string fmt = data.NumberFormat as string;
                        bool hasF = false;
                        // HasFormula errors or non-bool values leave hasF false instead of
                        // skipping the column.
                        try { hasF = (data.HasFormula as bool?) == true; } catch { }
                        if (sb.Length > 0) sb.Append("，");
                        // The letter uses the sheet column, not the selection offset: a selection
                        // starting at C gives column D for j = 2.
                        sb.Append(ColumnLetter(sel.Column + j - 1))
                          .Append("列=")
                          .Append(FormatCategory.Describe(fmt ?? "", hasF));
                    }
                    catch { continue; }
                    finally { if (data != null && System.Runtime.InteropServices.Marshal.IsComObject(data)) System.Runtime.InteropServices.Marshal.ReleaseComObject(data); }
                }
                return sb.Length > 0 ? "格式类型：" + sb : "";
            }
            catch { return ""; }
        }

        /// <summary>读指定地址范围的预览文本（交给 BuildPreview 按 6 / 4 取样），失败返回空串。</summary>
        internal static string ReadRangePreview(string rangeAddr)
        {
            try
            {
                var rng = ((Microsoft.Office.Interop.Excel._Application)Globals.ThisAddIn.App).get_Range(rangeAddr, System.Type.Missing);
                if (rng == null) return "";
                // The cell count is handed to BuildPreview together with the fixed values 6 and 4.
                long cells = (long)rng.Cells.Count;
                return BuildPreview(rng, cells, 6, 4);
            }
            catch { return ""; }
        }

        /// <summary>1 起的列号转列字母（1→A，27→AA）。</summary>
        private static string ColumnLetter(int col)
        {
            string letters = "";
            // Bijective base 26: for 28, 27 gives 'B' and leaves 1, then 0 gives 'A', so the
            // result is "AB".
            for (; col > 0; col /= 26)
            {
                col--;
                letters = (char)('A' + col % 26) + letters;
            }
            return letters;
        }

        /// <summary>
        /// 把 Excel 的 BGR 颜色值与调色板逐一精确比对，命中返回色名，未命中回退到 #RRGGBB；
        /// 无色（≤0）或白色返回 fallback。
        /// </summary>
        private static string ColorName(long bgr, string fallback)
        {
            // Negative or zero values and 0xFFFFFF (white) and above return fallback.
            if (bgr <= 0 || bgr >= 16777215) return fallback;
            // Excel stores colors as BGR, so red sits in the lowest byte.
            int r = (int)(bgr & 0xFF);
            int g = (int)((bgr >> 8) & 0xFF);
            int b = (int)((bgr >> 16) & 0xFF);
            // Palette entries are compared in order; the first exact RGB match supplies the name.
            foreach (var (name, pr, pg, pb) in Palette)
                if (pr == r && pg == g && pb == b) return name;
            // Unmatched colors are re-packed as RGB hex: 0x0080FF becomes "#FF8000".
            return "#" + ((r << 16) | (g << 8) | b).ToString("X6");
        }
    }
}
