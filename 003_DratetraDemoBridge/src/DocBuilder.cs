/*
 * Writes a WPS Writer document over COM by typing at the application's Selection: the title, the
 * joined subtitle and meta, a KPI line, a table inserted at the cursor, numbered insights, sources
 * and a closing note, each only when present. Every step writes at the cursor, so the order of
 * steps is the order in the document. It then saves a DOCX and counts its pages. For the pdf kind
 * it also exports a PDF from the same open document.
 */
using System;
using System.Linq;

namespace Dratetra.DemoBridge
{
    /// <summary>
    /// 生成 WPS 文字文档（DOCX；pdf 类再由 DOCX 导出 PDF）：标题 + 指标 + 明细表 + 分析结论 + 数据来源。
    /// 用 COM 操作 WPS 文字（KWPS.Application），章节与 SheetBuilder 相同。
    /// </summary>
    internal static class DocBuilder
    {
        private const string Font = "微软雅黑";

        // Word 常量
        private const int AlignLeft = 0, AlignCenter = 1;   // wdAlignParagraphLeft / Center
        private const int WdFormatDocumentDefault = 16;
        private const int WdFormatPdf = 17;                 // SaveAs 与 ExportAsFixedFormat 的 PDF 取值相同
        private const int WdStatisticPages = 2;
        private const int WdStory = 6;

        /// <summary>
        /// These are the same RGB triples as DeckStyle.Green, Ink, GreenSoft and Muted, packed by
        /// OutputPaths.Bgr into the integer form that the COM colour properties take.
        /// </summary>
        private static readonly int TitleFg = OutputPaths.Bgr(30, 91, 63);
        private static readonly int HeadFg = OutputPaths.Bgr(24, 49, 36);
        private static readonly int HeadBg = OutputPaths.Bgr(232, 243, 228);
        private static readonly int Muted = OutputPaths.Bgr(100, 112, 104);

        public static BuildResult Build(Spec spec, ProgressFn progress)
        {
            progress("打开 WPS 文字", 6, "连接 KWPS.Application");
            object app = OfficeCom.Connect("KWPS.Application");
            object doc = OfficeCom.Call(OfficeCom.Get(app, "Documents"), "Add");
            object sel = OfficeCom.Get(app, "Selection");

            progress("写入标题", 12);
            Para(sel, spec.Title, 20, TitleFg, true, AlignCenter);
            // Empty parts are dropped before joining: Subtitle "" and Meta "Q3" give "Q3", and
            // when both are empty no paragraph is written. Both must be non-null for Length.
            string meta = string.Join("  ·  ", new[] { spec.Subtitle, spec.Meta }.Where(x => x.Length > 0));
            if (meta.Length > 0) Para(sel, meta, 10.5, Muted, false, AlignCenter);
            if (spec.Kpis.Count > 0)
            {
                progress("写入指标", 20);
                // Each KPI reads label, space and value, followed by the delta in full-width
                // brackets only when Delta is non-empty, e.g. "Revenue 120（+8%）".
                Para(sel, string.Join("   ｜   ", spec.Kpis.Select(k => k.Label + " " + k.Value + (k.Delta.Length > 0 ? "（" + k.Delta + "）" : ""))),
                    11, HeadFg, true, AlignCenter);
            }

            if (spec.Table != null)
            {
                progress("写入明细表", 32);
                var data = spec.Table;
                // One extra row holds the headers. The table is inserted at the Selection's range,
                // directly below the paragraphs typed so far.
                object table = OfficeCom.Call(OfficeCom.Get(doc, "Tables"), "Add",
                    OfficeCom.Get(sel, "Range"), data.Rows.Count + 1, data.Columns.Count);
                OfficeCom.Set(OfficeCom.Get(table, "Borders"), "Enable", 1);
                for (int c = 0; c < data.Columns.Count; c++)
                {
                    // COM cell indices start at 1, so column c is c + 1, the header row is 1 and
                    // data row r is r + 2.
                    object head = CellText(table, 1, c + 1, data.Columns[c]);
                    OfficeCom.Set(OfficeCom.Get(head, "Font"), "Bold", true);
                    OfficeCom.Set(OfficeCom.Get(head, "Shading"), "BackgroundPatternColor", HeadBg);
                }
                for (int r = 0; r < data.Rows.Count; r++)
                    for (int c = 0; c < data.Columns.Count; c++)
                        CellText(table, r + 2, c + 1, c < data.Rows[r].Count ? data.Rows[r][c] : "");
                // 光标移到表格之后，后面的段落接在表格下方。
                OfficeCom.CallVoid(sel, "EndKey", WdStory);
            }

            if (spec.Insights.Count > 0)
            {
                progress("写入分析结论", 62);
                Para(sel, "分析结论", 13, TitleFg, true, AlignLeft);
                for (int i = 0; i < spec.Insights.Count; i++)
                    Para(sel, (i + 1) + ". " + spec.Insights[i], 10.5, HeadFg, false, AlignLeft);
            }
            if (spec.Sources.Count > 0)
            {
                progress("写入数据来源", 72);
                Para(sel, "数据来源：" + string.Join("；", spec.Sources.Select(x =>
                    x.Name + (x.Qty > 0 ? " ×" + x.Qty + x.Unit : "") + (x.Note.Length > 0 ? "（" + x.Note + "）" : ""))),
                    9, Muted, false, AlignLeft);
            }
            if (spec.Closing.Length > 0) Para(sel, spec.Closing, 9, Muted, false, AlignLeft);

            // pdf 类先存同名 DOCX，再由它导出 PDF；PDF 失败时只删 PDF，不动刚存好的 DOCX。
            string kind = SpecValidator.PickFormat.TryGetValue(spec.Pick, out var f) ? f : "docx";
            string name = SpecValidator.BuildOutputName(spec);
            progress("保存 DOCX", 86);
            string docx = OutputPaths.SaveWithFallback(System.IO.Path.ChangeExtension(name, ".docx"),
                p => OfficeCom.CallVoid(doc, "SaveAs", p, WdFormatDocumentDefault));
            // Pages are counted from the saved document, before any PDF export.
            int pages = OfficeCom.AsInt(OfficeCom.Call(doc, "ComputeStatistics", WdStatisticPages));
            string pdf = null;
            if (kind == "pdf")
            {
                progress("导出 PDF", 94);
                pdf = OutputPaths.SaveWithFallback(name, p => ExportPdf(doc, p));
            }
            progress("完成", 100, pages + " 页");
            // File is the PDF when one was exported, otherwise the DOCX.
            return new BuildResult { File = pdf ?? docx, Pdf = pdf, Docx = docx, Kind = kind, Pages = pages };
        }

        /// <summary>
        /// If ExportAsFixedFormat throws, or leaves no file that OutputPaths.FileOk accepts, the
        /// document is saved as PDF through SaveAs instead. An exception there reaches the caller.
        /// </summary>
        private static void ExportPdf(object doc, string path)
        {
            try
            {
                OfficeCom.CallVoid(doc, "ExportAsFixedFormat", path, WdFormatPdf);
                if (OutputPaths.FileOk(path)) return;
            }
            catch (Exception e) { Log.Write("[doc] ExportAsFixedFormat 失败，改用 SaveAs：" + e.Message); }
            OfficeCom.CallVoid(doc, "SaveAs", path, WdFormatPdf);
        }

        // 先设好光标处的字体和对齐，再输入一段文字并换段。
        private static void Para(object sel, string text, double size, int color, bool bold, int align)
        {
            object font = OfficeCom.Get(sel, "Font");
            OfficeCom.Set(font, "Name", Font);
            OfficeCom.Set(font, "Size", size);
            OfficeCom.Set(font, "Bold", bold);
            OfficeCom.Set(font, "Color", color);
            OfficeCom.Set(OfficeCom.Get(sel, "ParagraphFormat"), "Alignment", align);
            // TypeText uses the font and alignment just set, and TypeParagraph ends the paragraph
            // so the next Para call starts a new one.
            OfficeCom.CallVoid(sel, "TypeText", text);
            OfficeCom.CallVoid(sel, "TypeParagraph");
        }

        private static object CellText(object table, int row, int col, string text)
        {
            // Returns the cell's range so the header loop can bold and shade the same text.
            object range = OfficeCom.Get(OfficeCom.GetAt(table, "Cell", row, col), "Range");
            OfficeCom.Set(range, "Text", text);
            return range;
        }
    }
}
