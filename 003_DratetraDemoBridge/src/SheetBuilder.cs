/*
 * Builds an XLSX workbook from a Spec by driving WPS Spreadsheets (Ket.Application) over COM.
 * Build writes the sheet top to bottom with a running row counter: a merged title row, an optional
 * merged subtitle/meta row, an optional KPI row, the table header and data rows, then optional
 * insights, sources and closing blocks, with blank rows between them. Small helpers wrap COM
 * access to ranges, cells and rows. StyleRange applies only the formatting arguments it receives.
 * Most styling and layout failures are swallowed, but merges, value writes and the save are not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratetra.DemoBridge
{
    /// <summary>
    /// 生成 WPS 表格（XLSX）：标题 + 指标 + 明细表 + 分析结论 + 数据来源。
    /// 用 COM 操作 WPS（Ket.Application），填写后另存为 XLSX。
    /// </summary>
    internal static class SheetBuilder
    {
        /// <summary>
        /// Set on every cell before any content is written; StyleRange never sets Name, so all
        /// later text keeps this font.
        /// </summary>
        private const string Font = "微软雅黑";

        // Excel 常量
        private const int XlCenter = -4108;
        private const int XlRight = -4152;
        private const int XlLeft = -4131;
        /// <summary>
        /// This is the Borders LineStyle value for a solid line, used by StyleRange.
        /// </summary>
        private const int XlContinuous = 1;

        /// <summary>
        /// The palette is packed once by OutputPaths.Bgr and passed as the int Color of Font,
        /// Interior and Borders.
        /// </summary>
        private static readonly int TitleBg = OutputPaths.Bgr(30, 91, 63);
        private static readonly int TitleFg = OutputPaths.Bgr(255, 255, 255);
        private static readonly int HeadBg = OutputPaths.Bgr(232, 243, 228);
        private static readonly int HeadFg = OutputPaths.Bgr(24, 49, 36);
        private static readonly int StripeBg = OutputPaths.Bgr(247, 250, 246);
        private static readonly int NoteBg = OutputPaths.Bgr(245, 247, 244);
        private static readonly int Muted = OutputPaths.Bgr(100, 112, 104);
        private static readonly int BorderColor = OutputPaths.Bgr(205, 214, 208);

        /// <summary>
        /// The progress callback gets a stage label and a rising number, from 6 to 100. The
        /// result's Rows is the number of data rows written.
        /// </summary>
        public static BuildResult Build(Spec spec, ProgressFn progress)
        {
            progress("打开 WPS 表格", 6);
            object app = OfficeCom.Connect("Ket.Application");
            object workbooks = OfficeCom.Get(app, "Workbooks");
            object wb = OfficeCom.Call(workbooks, "Add");
            object ws = OfficeCom.GetAt(wb, "Worksheets", 1);

            TableData data = spec.Table ??
                             new TableData { Columns = new List<string> { "项目", "数值" }, Rows = new List<List<string>>() };
            // The column count is clamped to 2..6 and drives every merged block, the data rows and
            // the column widths. Eight columns give 6 and column letter "F"; one column still
            // gives 2, "B".
            int colCount = Math.Max(2, Math.Min(6, data.Columns.Count));
            string last = ColLetter(colCount);

            // ---- 重命名工作表 ----
            try
            {
                string sheetName = spec.Title.Length > 0 ? spec.Title : "明细数据";
                // Names longer than 20 characters are cut to their first 20. A failed rename is
                // logged and the build carries on.
                OfficeCom.Set(ws, "Name", sheetName.Length <= 20 ? sheetName : sheetName.Substring(0, 20));
            }
            catch (Exception exn) { Log.Write("[sheet] 工作表改名失败: " + exn.Message); }
            // ---- 设置默认字体 ----
            try
            {
                object allCells = OfficeCom.Get(ws, "Cells");
                OfficeCom.Set(OfficeCom.Get(allCells, "Font"), "Name", Font);
            }
            catch { }

            // ---- 1) 标题 ----
            progress("写入标题", 12);
            object tr = Range(ws, "A1:" + last + "1");
            // The merged title's value goes into its top-left cell, A1, which holds the text for
            // the whole merged block.
            OfficeCom.CallVoid(tr, "Merge");
            OfficeCom.Set(Cell(ws, 1, 1), "Value", spec.Title);
            StyleRange(tr, size: 18, bold: true, color: TitleFg, fill: TitleBg, halign: XlCenter);
            RowHeight(ws, 1, 36);

            string meta = string.Join("  ·  ",
                new[] { spec.Subtitle, spec.Meta }.Where(x => x.Length > 0));
            if (meta.Length > 0)
            {
                object sr = Range(ws, "A2:" + last + "2");
                OfficeCom.CallVoid(sr, "Merge");
                OfficeCom.Set(Cell(ws, 2, 1), "Value", meta);
                StyleRange(sr, size: 10, color: Muted, halign: XlCenter);
                RowHeight(ws, 2, 22);
            }

            int row = 3;

            // ---- 2) 核心指标 ----
            if (spec.Kpis.Count > 0)
            {
                progress("写入指标", 20);
                object kr = Range(ws, "A3:" + last + "3");
                OfficeCom.CallVoid(kr, "Merge");
                var parts = new List<string>();
                foreach (var k in spec.Kpis)
                {
                    string p = k.Label + " " + k.Value;
                    // Each KPI reads "Label Value", with the delta in full-width brackets only
                    // when it is non-empty.
                    if (k.Delta.Length > 0) p += "（" + k.Delta + "）";
                    parts.Add(p);
                }
                OfficeCom.Set(Cell(ws, 3, 1), "Value", string.Join("   ｜   ", parts));
                StyleRange(kr, size: 11, bold: true, color: HeadFg, fill: HeadBg, halign: XlCenter);
                RowHeight(ws, 3, 26);
                row = 4;
            }

            // ---- 3) 明细表 ----
            progress("写入明细表", 32);
            // The increment leaves one blank row before the header: the header is on row 5 with
            // KPIs and on row 4 without them, since row 3 then stays empty.
            row += 1;
            int headerRow = row;
            // Every header cell is written here, even past colCount, while data rows below stop at
            // colCount; with 8 columns, G and H get headers but no data.
            for (int c = 1; c <= data.Columns.Count; c++)
            {
                object cel = Cell(ws, headerRow, c);
                OfficeCom.Set(cel, "Value", data.Columns[c - 1]);
                StyleRange(cel, size: 10.5, bold: true, color: TitleFg, fill: TitleBg, halign: XlCenter, border: BorderColor);
            }
            RowHeight(ws, headerRow, 24);

            var rows = data.Rows;
            for (int r = 0; r < rows.Count; r++)
            {
                int rr = headerRow + 1 + r;
                for (int c = 1; c <= colCount; c++)
                {
                    // Short rows are padded with empty strings up to colCount; extra cells beyond
                    // colCount are dropped.
                    object v = c - 1 < rows[r].Count ? OutputPaths.CellValue(rows[r][c - 1]) : "";
                    object cel = Cell(ws, rr, c);
                    // Only values that CellValue turns into long or double are right-aligned and
                    // given a thousands format; everything else is stored as text via "@", which is
                    // set before the value so the sheet does not convert it to a number or date.
                    bool numeric = v is long || v is double;
                    try { OfficeCom.Set(cel, "NumberFormat", numeric ? @"#,##0.##" : "@"); } catch { }
                    OfficeCom.Set(cel, "Value", v);
                    StyleRange(cel, size: 10, halign: numeric ? XlRight : XlLeft,
                        fill: (r % 2 == 1 ? StripeBg : (int?)null), border: BorderColor);
                }
            }
            // This skips one blank row after the data. For example, headerRow 5 with 3 rows fills
            // rows 6–8, and the next block starts on row 10.
            row = headerRow + rows.Count + 2;

            // ---- 4) 分析结论 ----
            if (spec.Insights.Count > 0)
            {
                progress("写入分析结论", 62);
                object hr = Range(ws, "A" + row + ":" + last + row);
                OfficeCom.CallVoid(hr, "Merge");
                OfficeCom.Set(Cell(ws, row, 1), "Value", "分析结论");
                StyleRange(hr, size: 12, bold: true, color: TitleFg, fill: TitleBg, halign: XlLeft);
                row++;
                // Insights are numbered from 1, each on its own merged, wrapped row below the
                // merged heading row.
                for (int i = 0; i < spec.Insights.Count; i++)
                {
                    object ir = Range(ws, "A" + row + ":" + last + row);
                    OfficeCom.CallVoid(ir, "Merge");
                    OfficeCom.Set(Cell(ws, row, 1), "Value", (i + 1) + ". " + spec.Insights[i]);
                    StyleRange(ir, size: 10.5, color: HeadFg, fill: NoteBg, halign: XlLeft, wrap: true, border: BorderColor);
                    RowHeight(ws, row, 26);
                    row++;
                }
            }

            // ---- 5) 数据来源 ----
            if (spec.Sources.Count > 0)
            {
                progress("写入数据来源", 72);
                // The increment leaves one blank row between the insights or table and the sources
                // line.
                row++;
                var parts = new List<string>();
                foreach (var x in spec.Sources)
                {
                    string s = x.Name;
                    // The quantity and unit are shown only for a positive Qty, giving for example
                    // "Name ×3unit", with the unit joined directly to the number.
                    if (x.Qty > 0) s += " ×" + x.Qty + x.Unit;
                    if (x.Note.Length > 0) s += "（" + x.Note + "）";
                    parts.Add(s);
                }
                object sourcesRange = Range(ws, "A" + row + ":" + last + row);
                OfficeCom.CallVoid(sourcesRange, "Merge");
                OfficeCom.Set(Cell(ws, row, 1), "Value", "数据来源：" + string.Join("；", parts));
                StyleRange(sourcesRange, size: 9, color: Muted, halign: XlLeft, wrap: true);
                RowHeight(ws, row, 24);
                row++;
            }
            if (spec.Closing.Length > 0)
            {
                // The closing text is set one blank row below the previous block.
                row++;
                object cr = Range(ws, "A" + row + ":" + last + row);
                OfficeCom.CallVoid(cr, "Merge");
                OfficeCom.Set(Cell(ws, row, 1), "Value", spec.Closing);
                StyleRange(cr, size: 9, color: Muted, halign: XlLeft, wrap: true);
            }

            // ---- 6) 列宽、冻结标题行 ----
            try
            {
                for (int c = 1; c <= colCount; c++)
                    OfficeCom.Set(OfficeCom.GetAt(ws, "Columns", c), "ColumnWidth", colCount <= 3 ? 22 : 16);
            }
            catch { }
            try
            {
                OfficeCom.CallVoid(ws, "Activate");
                // FreezePanes splits at the active cell, so the sheet is activated and the first
                // data row is selected first. This freezes every row down to and including the
                // header.
                OfficeCom.CallVoid(Range(ws, "A" + (headerRow + 1)), "Select");
                object win = OfficeCom.Get(app, "ActiveWindow");
                OfficeCom.Set(win, "FreezePanes", true);
            }
            catch { }

            // ---- 7) 保存 ----
            progress("保存 XLSX", 86);
            string outFile = OutputPaths.SaveWithFallback(
                SpecValidator.BuildOutputName(spec),
                fullPath => OfficeCom.CallVoid(wb, "SaveAs", fullPath, 51)); // 51：xlsx

            progress("完成", 100);
            return new BuildResult { File = outFile, Kind = "xlsx", Rows = rows.Count };
        }

        // ----------------------------------------------------------------
        //  COM 小助手
        // ----------------------------------------------------------------

        private static string ColLetter(int n)
        {
            string s = "";
            while (n > 0)
            {
                n = Math.DivRem(n - 1, 26, out int rem);
                s = ((char)('A' + rem)) + s;
            }
            return s;
        }

        private static object Range(object ws, string address)
        {
            return OfficeCom.GetAt(ws, "Range", address);
        }

        private static object Cell(object ws, int row, int col)
        {
            return OfficeCom.GetAt(ws, "Cells", row, col);
        }

        private static void RowHeight(object ws, int row, double height)
        {
            object r = OfficeCom.GetAt(ws, "Rows", row);
            OfficeCom.Set(r, "RowHeight", height);
        }

        /// <summary>
        /// Only non-null arguments are applied. A single try covers them all, so the first failing
        /// property skips every setting after it.
        /// </summary>
        private static void StyleRange(object rng, double? size = null, bool? bold = null, int? color = null,
            int? fill = null, int? halign = null, bool? wrap = null, int? border = null)
        {
            try
            {
                if (size.HasValue) OfficeCom.Set(OfficeCom.Get(rng, "Font"), "Size", size.Value);
                if (bold.HasValue) OfficeCom.Set(OfficeCom.Get(rng, "Font"), "Bold", bold.Value);
                if (color.HasValue) OfficeCom.Set(OfficeCom.Get(rng, "Font"), "Color", color.Value);
                if (fill.HasValue) OfficeCom.Set(OfficeCom.Get(rng, "Interior"), "Color", fill.Value);
                if (halign.HasValue) OfficeCom.Set(rng, "HorizontalAlignment", halign.Value);
                if (wrap.HasValue) OfficeCom.Set(rng, "WrapText", wrap.Value);
                if (border.HasValue)
                {
                    // The border settings go to the range's whole Borders collection, which
                    // outlines each cell.
                    object bs = OfficeCom.Get(rng, "Borders");
                    OfficeCom.Set(bs, "LineStyle", XlContinuous);
                    OfficeCom.Set(bs, "Weight", 1);
                    OfficeCom.Set(bs, "Color", border.Value);
                }
            }
            catch { /* 样式失败不致命 */ }
        }
    }
}
