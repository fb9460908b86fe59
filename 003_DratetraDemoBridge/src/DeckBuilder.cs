/*
 * Builds a 16:9 business presentation by driving the presentation application's COM objects, then
 * saves it as a PPTX file and, when it can, a PDF. Build first plans the list of slide kinds from
 * the Spec sections that have content, and renders chart images into a _charts folder under the
 * work directory. It then appends one blank slide per kind and draws each slide from absolutely
 * positioned rectangles, lines, text boxes and pictures. All drawing goes through Txt, Shape,
 * HLine and Pic, which set fonts, fills, outlines and colors directly on the COM objects. Progress
 * is reported through the callback at fixed percentages, and on any failure the half-built
 * presentation is closed without saving before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Dratetra.DemoBridge
{
    // 用 KWPP（WPS 演示）生成 16:9 中国风商务演示。
    //
    // 文本框全部走 AddTextbox 绝不用 placeholder。
    internal static class DeckBuilder
    {
        /// <summary>
        /// Slide size in points. 960 × 540 reduces to 16:9, and every layout coordinate below
        /// assumes this canvas.
        /// </summary>
        private const int W = 960, H = 540;
        /// <summary>
        /// Every text box, including the rich header text, is set to this font face.
        /// </summary>
        private const string Font = "微软雅黑";

        // Shapes.AddShape 的 Type 常量（整数与类型库一致；不依赖枚举名防止漂移）。
        private const int RectShape     = 1;  // msoShapeRectangle
        private const int RoundRectShape = 5; // msoShapeRoundedRectangle
        private const int OvalShape     = 9;  // msoShapeOval

        // Txt 的对齐参数（0 左 / 1 中 / 2 右）与 VerticalAnchor 取值（msoAnchorTop / msoAnchorMiddle）。
        private const int AlignLeft = 0, AlignCenter = 1, AlignRight = 2;
        private const int AnchorTop = 1, AnchorMiddle = 3;

        public static BuildResult Build(Spec spec, ProgressFn progress)
        {
            // Chart images are written here before the slide loop and read back by name
            // (trend.png, mix.png, accent_bar.png) through Header and Pic.
            string chartsDir = System.IO.Path.Combine(OutputPaths.WorkDir(), "_charts");
            // The date is computed once so the cover and closing footers carry the same string.
            string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // Declared outside the try so the catch block can close a presentation that was only
            // partly built.
            object app = null, pres = null;
            try
            {
                progress("打开 WPS 演示", 8, "连接 KWPP.Application");
                app = OfficeCom.ConnectKwpp();
                pres = OfficeCom.Call(OfficeCom.Get(app, "Presentations"), "Add", true);
                WindowHelper.MaximizePresentation(app);

                var setup = OfficeCom.Get(pres, "PageSetup");
                // Page size has to be set before any slide is added, because every shape position
                // is computed against W × H.
                OfficeCom.Set(setup, "SlideWidth", W);
                OfficeCom.Set(setup, "SlideHeight", H);

                var slides = PlanSlides(spec);
                int total = slides.Count;
                progress("计算图表", 15, total + " 页 · " + spec.Sources.Count + " 类数据");
                // Charts must exist before the slide loop, because Pic only logs a missing image
                // and leaves the slide without it.
                ChartRenderer.BuildCharts(spec, chartsDir);
                ChartRenderer.EnsureAccentBar(System.IO.Path.Combine(chartsDir, "accent_bar.png"));

                for (int i = 0; i < total; i++)
                {
                    string kind = slides[i];
                    // The switch below only draws on the slide. The slide itself is appended
                    // before the kind is checked, so an unknown kind throws after an empty slide
                    // already exists.
                    object slide = AddSlide(app, pres);
                    switch (kind)
                    {
                        case "cover": SlideCover(slide, spec, today); break;
                        case "trend": SlideTrend(slide, spec, chartsDir); break;
                        case "mix": SlideMix(slide, spec, chartsDir); break;
                        case "table": SlideTable(slide, spec, chartsDir); break;
                        case "insights": SlideInsights(slide, spec, chartsDir); break;
                        case "closing": SlideClosing(slide, spec, today); break;
                        default: throw new InvalidOperationException("未知页型：" + kind);
                    }
                    // Slides fill the 20–80 range with integer arithmetic. With 6 slides the first
                    // reports 20 + 60·1/6 = 30 and the last reports 80.
                    progress("写入第 " + (i + 1) + "/" + total + " 页", 20 + 60 * (i + 1) / total,
                        SlideNote(spec, kind));
                }

                // The save delegate receives the path chosen by SaveWithFallback, and the path
                // that is returned is used from here on.
                string path = OutputPaths.SaveWithFallback(
                    SpecValidator.BuildOutputName(spec, null),
                    raw => OfficeCom.CallVoid(pres, "SaveAs", raw), null);
                progress("保存 PPTX", 88, System.IO.Path.GetFileName(path));
                Log.Write("[deck] 保存 " + path);

                // The PDF keeps the PPTX base name and location. TryExportPdf may move it to the
                // work directory instead.
                string pdfPath = System.IO.Path.ChangeExtension(path, ".pdf");
                string pdf = TryExportPdf(pres, pdfPath);
                progress("导出 PDF", 96, pdf != null ? System.IO.Path.GetFileName(pdf) : "跳过");
                int slideCount;
                // The count is read back from the document. If that COM read fails, the planned
                // slide total is reported instead.
                try { slideCount = OfficeCom.AsInt(OfficeCom.Get(OfficeCom.Get(pres, "Slides"), "Count")); }
                catch { slideCount = total; }
                progress("完成", 100, slideCount + " 页");
                if (pdf != null) Log.Write("[deck] PDF " + pdf);
                else Log.Write("[deck] PDF 导出未生成文件：" + pdfPath);
                return new BuildResult { File = path, Pdf = pdf, Slides = slideCount };
            }
            catch
            {
                if (pres != null)
                {
                    // Marking the presentation as saved keeps Close from asking about unsaved
                    // changes. Each cleanup call is wrapped in Try so a cleanup error cannot hide
                    // the original exception that `throw` rethrows.
                    OfficeCom.Try(() => OfficeCom.Set(pres, "Saved", true));
                    OfficeCom.Try(() => OfficeCom.CallVoid(pres, "Close"));
                }
                OfficeCom.ForgetKwpp();
                throw;
            }
        }

        /// <summary>
        /// Returns the path of the PDF that was actually written, or null. The first attempt goes
        /// next to the PPTX. The second goes to a unique path in the work directory, and only if
        /// the first location was not already that directory.
        /// </summary>
        private static string TryExportPdf(object presentation, string pdfPath)
        {
            if (TrySavePdf(presentation, pdfPath)) return pdfPath;
            string workDir = OutputPaths.WorkDir();
            // Trailing separators are stripped and case is ignored, so C:\work\ and c:\work count
            // as the same folder and the same failing location is not tried twice.
            if (string.Equals((System.IO.Path.GetDirectoryName(pdfPath) ?? "").TrimEnd('\\', '/'),
                              workDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return null;
            var fallbackPath = OutputPaths.UniquePath(System.IO.Path.Combine(workDir, System.IO.Path.GetFileName(pdfPath)));
            if (TrySavePdf(presentation, fallbackPath))
            {
                Log.Write("[deck] PDF 改存本地工作目录：" + fallbackPath);
                return fallbackPath;
            }
            return null;
        }

        /// <summary>
        /// Tries SaveAs with the PDF format first and then ExportAsFixedFormat. An attempt counts
        /// as success only if FileOk confirms the file, because a call that returns without an
        /// error may still have written nothing.
        /// </summary>
        private static bool TrySavePdf(object presentation, string pdfPath)
        {
            try
            {
                OfficeCom.CallVoid(presentation, "SaveAs", pdfPath, 32); // ppSaveAsPDF
                if (OutputPaths.FileOk(pdfPath)) return true;
            }
            catch (Exception e) { Log.Write("[deck] SaveAs PDF 失败：" + e.Message); }

            try
            {
                OfficeCom.CallVoid(presentation, "ExportAsFixedFormat", pdfPath, 2); // ppFixedFormatTypePDF
                if (OutputPaths.FileOk(pdfPath)) return true;
            }
            catch (Exception e) { Log.Write("[deck] ExportAsFixedFormat 兜底失败：" + e.Message); }

            // Both methods failed, so any partial file left at the path is removed before
            // reporting failure.
            OutputPaths.TryDelete(pdfPath);
            return false;
        }

        /// <summary>
        /// Cover and closing are always present. The middle pages appear in this fixed order only
        /// when their Spec section has content, so an empty Spec yields just two slides.
        /// </summary>
        private static List<string> PlanSlides(Spec spec)
        {
            var slides = new List<string> { "cover" };
            if (spec.Trend != null) slides.Add("trend");
            if (spec.Mix.Count > 0) slides.Add("mix");
            if (spec.Table != null) slides.Add("table");
            if (spec.Insights.Count > 0) slides.Add("insights");
            slides.Add("closing");
            return slides;
        }

        /// <summary>
        /// Produces the detail text for the per-slide progress message. The trend page shows its
        /// caption when one is set.
        /// </summary>
        private static string SlideNote(Spec spec, string kind)
        {
            switch (kind)
            {
                case "cover": return "封面";
                case "closing": return "结尾";
                case "trend": return spec.Trend != null && spec.Trend.Caption.Length > 0 ? spec.Trend.Caption : "趋势";
                case "mix": return "结构分析";
                case "table": return "明细数据";
                case "insights": return "结论与建议";
                default: return kind;
            }
        }

        // 追加一页（空白版式 ppLayoutBlank），并跳转到该页。
        private static object AddSlide(object app, object pres)
        {
            object slides = OfficeCom.Get(pres, "Slides");
            // Count + 1 makes the new slide the last one. The 12 passed with it is the blank
            // layout, so no placeholders exist and every element comes from the drawing helpers.
            int idx = OfficeCom.AsInt(OfficeCom.Get(slides, "Count")) + 1;
            object slide = OfficeCom.Call(slides, "Add", idx, 12);
            try
            {
                // Moving the view to the new slide only affects what is on screen. A failure here
                // is logged and the slide is still returned.
                OfficeCom.CallVoid(OfficeCom.Get(OfficeCom.Get(app, "ActiveWindow"), "View"),
                    "GotoSlide", idx);
            }
            catch (Exception e) { Log.Write("[deck] GotoSlide 失败：" + e.Message); }
            return slide;
        }

        // 封面：背景铺满 + 左侧绿金竖条 + 标题 + KPI 卡片。
        private static void SlideCover(object slide, Spec spec, string today)
        {
            // Shapes stack in creation order, so the full-slide background has to be drawn first
            // and everything later sits on top of it.
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            Rect(slide, 0, 0, 10, H, fill: DeckStyle.Green);
            Rect(slide, 10, 0, 4, H, fill: DeckStyle.Gold);
            Txt(slide, 770, 34, 150, 26, "云帆办公", 13, DeckStyle.Green, bold: true, align: AlignRight);
            HLine(slide, 770, 64, 150, DeckStyle.Gold, 1.2);

            string title = spec.Title;
            // Font size steps down with title length. 10 characters gives 40 pt, 15 gives 34 pt,
            // and 25 gives 28 pt, so long titles fit the 832-wide box.
            int tSize = title.Length <= 12 ? 40 : title.Length <= 18 ? 34 : 28;
            Txt(slide, 64, 118, 832, 72, title, tSize, DeckStyle.Ink, bold: true, align: AlignLeft);
            if (spec.Subtitle.Length > 0)
                Txt(slide, 64, 196, 832, 30, spec.Subtitle, 16, DeckStyle.Muted, align: AlignLeft);
            HLine(slide, 64, 238, 120, DeckStyle.Gold, 2.5);
            if (spec.Meta.Length > 0)
                Txt(slide, 64, 252, 832, 24, spec.Meta, 11, DeckStyle.Muted);

            var kpis = spec.Kpis;
            if (kpis.Count > 0)
            {
                // Cards split the 832-point content width with 16-point gaps. For 3 KPIs, cardW =
                // (832 − 32) / 3 = 266, giving left edges at 64, 346 and 628.
                int n = kpis.Count, cardW = (832 - 16 * (n - 1)) / n;
                for (int i = 0; i < n; i++)
                {
                    int cx = 64 + i * (cardW + 16);
                    RRect(slide, cx, 300, cardW, 116, DeckStyle.Card, DeckStyle.Border, 0.8);
                    // A 4-point stripe across each card's top edge, alternating green and gold by
                    // index.
                    Rect(slide, cx, 300, cardW, 4, i % 2 == 0 ? DeckStyle.Green : DeckStyle.Gold);
                    Txt(slide, cx + 16, 318, cardW - 32, 20, kpis[i].Label, 11.5, DeckStyle.Muted);
                    Txt(slide, cx + 16, 342, cardW - 32, 40, kpis[i].Value, 24, DeckStyle.Green, bold: true);
                    if (kpis[i].Delta.Length > 0)
                        Txt(slide, cx + 16, 386, cardW - 32, 18, kpis[i].Delta, 10.5, DeckStyle.Terra);
                }
            }

            if (spec.Sources.Count > 0)
            {
                // Each source is rendered as name, grouped quantity and unit, joined with middle
                // dots. For example, a quantity of 12345 becomes "12,345".
                string line = string.Join(" · ", spec.Sources.Select(s => s.Name + " " + FmtNum(s.Qty) + s.Unit));
                Txt(slide, 64, 452, 832, 22, "数据源：" + line, 9.5, DeckStyle.Muted);
            }
            Txt(slide, 64, 492, 832, 20, "云帆办公 · 小企业智能办公系统 · " + today, 9, DeckStyle.Muted);
        }

        private static void SlideTrend(object slide, Spec spec, string chartsDir)
        {
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            var t = spec.Trend;
            // Falls back to a generic heading when the trend has no caption, the same rule
            // SlideNote uses.
            Header(slide, "01", t.Caption.Length > 0 ? t.Caption : "趋势", chartsDir);
            // The 840 × 380 box is only an upper bound. Pic scales the chart to fit inside it and
            // centers it.
            Pic(slide, System.IO.Path.Combine(chartsDir, "trend.png"), 60, 88, 840, 380);
            string unit = t.Unit.Length > 0 ? t.Unit : "元";
            Txt(slide, 64, 486, 832, 20, "单位：" + unit + " · 共 " + t.Values.Count + " 个数据点", 9.5, DeckStyle.Muted);
        }

        private static void SlideMix(object slide, Spec spec, string chartsDir)
        {
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            Header(slide, "02", "结构分析", chartsDir);
            Pic(slide, System.IO.Path.Combine(chartsDir, "mix.png"), 52, 92, 430, 360);
            int n = spec.Mix.Count;
            // Rows are at most 46 high and shrink to fit the 340-point legend area. Math.Max
            // guards the division when Mix is empty.
            int rowH = Math.Min(46, 340 / Math.Max(n, 1));
            // Centers the legend block vertically. With 4 items, rowH = 46, the block is 184 high,
            // and top = 112 + (340 − 184) / 2 = 190. With 10 items, rowH = 34, the block fills all
            // 340 points, and top = 112.
            int top = 112 + Math.Max(0, (340 - rowH * n) / 2);
            for (int i = 0; i < n; i++)
            {
                int ry = top + i * rowH;
                // Legend colors cycle through MixColors by index, presumably matching the order of
                // the pie chart's slices.
                var c = DeckStyle.MixColors[i % DeckStyle.MixColors.Length];
                Rect(slide, 540, ry + 6, 14, 14, fill: c);
                Txt(slide, 566, ry, 200, 26, spec.Mix[i].Label, 14, DeckStyle.Ink);
                // Values pass through FmtNum, so percentages show as whole numbers, for example
                // 33.6 → "34%".
                Txt(slide, 766, ry, 90, 26, FmtNum(spec.Mix[i].Value) + "%", 15, c, bold: true, align: AlignRight);
                HLine(slide, 540, ry + rowH - 6, 350, DeckStyle.Border, 0.6);
            }
        }

        private static void SlideTable(object slide, Spec spec, string chartsDir)
        {
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            Header(slide, "03", "明细数据", chartsDir);
            var td = spec.Table;
            var cols = td.Columns;
            int nc = cols.Count;
            const int maxRows = 13;
            // At most 13 data rows are drawn. The full count is reported in the note below.
            var rows = td.Rows.Take(maxRows).ToList();
            int[] colWidths = new int[nc];
            // The first column takes 26% of the 848-point table width when there are four or more
            // columns, otherwise 32%. The other columns share the remainder equally.
            colWidths[0] = (int)(848.0 * (nc >= 4 ? 0.26 : 0.32));
            int rest = (848 - colWidths[0]) / (nc - 1);
            for (int c = 1; c < nc; c++) colWidths[c] = rest;
            // The last column absorbs integer rounding so the widths add up to exactly 848. With 4
            // columns: 220, 209, 209 and 848 − 638 = 210.
            colWidths[nc - 1] = 848 - colWidths.Take(nc - 1).Sum();
            // The header row and the data rows share 372 points, at most 30 each. 13 rows give 372
            // / 14 = 26, and 11 or fewer rows keep 30.
            int rowH = Math.Min(30, 372 / (rows.Count + 1));
            double fs = rows.Count <= 9 ? 11.5 : 10;
            int x = 56;
            for (int c = 0; c < nc; c++)
            {
                Rect(slide, x, 100, colWidths[c], rowH, fill: DeckStyle.Green, line: DeckStyle.Green, lw: 0.6);
                Txt(slide, x + 6, 100, colWidths[c] - 12, rowH, cols[c], fs, DeckStyle.White, bold: true);
                x += colWidths[c];
            }
            for (int r = 0; r < rows.Count; r++)
            {
                int ry = 100 + (r + 1) * rowH;
                var fill = r % 2 == 0 ? DeckStyle.Card : DeckStyle.Stripe;
                x = 56;
                for (int c = 0; c < nc; c++)
                {
                    Rect(slide, x, ry, colWidths[c], rowH, fill: fill, line: DeckStyle.Border, lw: 0.5);
                    // Short rows are padded with blank cells. Cells past the column count are
                    // never drawn, because the loop runs over the columns.
                    string cell = c < rows[r].Count ? rows[r][c] : "";
                    Txt(slide, x + 6, ry, colWidths[c] - 12, rowH, cell, fs, DeckStyle.Ink);
                    x += colWidths[c];
                }
            }
            if (td.Rows.Count > maxRows)
            {
                // The note is placed just below the last drawn row. With 13 rows of height 26, it
                // sits at 100 + 14 × 26 + 6 = 470.
                int noteY = 100 + (maxRows + 1) * rowH + 6;
                Txt(slide, 56, noteY, 848, 20, "共 " + td.Rows.Count + " 行，此处展示前 " + maxRows + " 行", 9.5, DeckStyle.Muted);
            }
        }

        private static void SlideInsights(object slide, Spec spec, string chartsDir)
        {
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            Header(slide, "04", "结论与建议", chartsDir);
            // Only the first five insights are shown. Any further items are dropped without a
            // note.
            var items = spec.Insights.Take(5).ToList();
            int n = items.Count;
            const int avail = 400;
            const int gap = 12;
            // Cards share a 400-point band with 12-point gaps, capped at 72 high. Five items give
            // (400 − 48) / 5 = 70, so the cards start at 104, 186, 268, 350 and 432.
            int rowH = Math.Min(72, (avail - gap * (n - 1)) / Math.Max(n, 1));
            for (int i = 0; i < n; i++)
            {
                int cy = 104 + i * (rowH + gap);
                RRect(slide, 56, cy, 848, rowH, i % 2 == 0 ? DeckStyle.Card : DeckStyle.GreenSoft, DeckStyle.Border, 0.7);
                // Centers the 28-point number circle vertically on the card. With rowH 70, it sits
                // 21 points below the card's top edge.
                NumCircle(slide, 72, cy + (rowH - 28) / 2, 28, (i + 1).ToString(CultureInfo.InvariantCulture));
                Txt(slide, 116, cy, 772, rowH, items[i], 13.5, DeckStyle.Ink);
            }
        }

        private static void SlideClosing(object slide, Spec spec, string today)
        {
            Rect(slide, 0, 0, W, H, fill: DeckStyle.Bg);
            Rect(slide, 0, 532, W, 8, fill: DeckStyle.Green);
            Txt(slide, 0, 168, W, 48, spec.Title, 28, DeckStyle.Ink, bold: true, align: AlignCenter);
            // A 120-wide rule starting at 420 ends at 540, so it is centered on the 960-wide
            // slide.
            HLine(slide, 420, 236, 120, DeckStyle.Gold, 2);
            Txt(slide, 0, 258, W, 28, "— 完 —", 16, DeckStyle.Muted, align: AlignCenter);
            if (spec.Closing.Length > 0)
                Txt(slide, 120, 300, 720, 48, spec.Closing, 12, DeckStyle.Muted, align: AlignCenter);
            Txt(slide, 0, 470, W, 24, "云帆办公 · 小企业智能办公系统 · " + today, 10, DeckStyle.Muted, align: AlignCenter);
        }

        // 显式文本框：内边距清零、不自动调整大小；多行文本改为顶端锚定并手动垂直居中。
        private static object Txt(object slide, double x, double y, double w, double h, string text,
            double fs = 13, System.Drawing.Color? color = null, bool bold = false,
            int align = AlignLeft, int anchor = AnchorMiddle)
        {
            // The first argument is the horizontal text orientation. Each text box is a
            // free-standing shape on the slide.
            object shape = OfficeCom.Call(OfficeCom.Get(slide, "Shapes"), "AddTextbox", 1, x, y, w, h);
            object tf = OfficeCom.Get(shape, "TextFrame");
            OfficeCom.Set(tf, "WordWrap", true);
            try
            {
                OfficeCom.Set(tf, "MarginLeft", 0); OfficeCom.Set(tf, "MarginRight", 0);
                OfficeCom.Set(tf, "MarginTop", 0); OfficeCom.Set(tf, "MarginBottom", 0);
                // With zero margins and auto-size off, the box keeps exactly the given rectangle,
                // so caller coordinates line up with neighboring shapes.
                OfficeCom.Set(tf, "AutoSize", 0);
                int newlines = text.Split('\n').Length;
                if (newlines > 1 && anchor == AnchorMiddle)
                {
                    anchor = AnchorTop;
                    // Approximates the text height as lines × size × 1.42 and shifts the box down
                    // by half the slack. Two lines at 13.5 pt in a 72-high box: (72 − 38.34) / 2 ≈
                    // 16.8 points.
                    OfficeCom.Set(shape, "Top", y + Math.Max(0, (h - newlines * fs * 1.42) / 2.0));
                }
                // All the frame settings share one try block. If any of them fails, the remaining
                // ones are skipped, but text, font and color are still applied below.
                OfficeCom.Set(tf, "VerticalAnchor", anchor);
            }
            catch (Exception e) { Log.Write("[txt] 文本框参数失败：" + e.Message); }
            object range = OfficeCom.Get(tf, "TextRange");
            OfficeCom.Set(range, "Text", text);
            object font = OfficeCom.Get(range, "Font");
            OfficeCom.Set(font, "Name", Font);
            OfficeCom.Set(font, "Size", fs);
            // When no color is given, the text uses Ink. The color is converted by ToBgr before
            // assignment.
            OfficeCom.Set(OfficeCom.Get(font, "Color"), "RGB", ToBgr(color ?? DeckStyle.Ink));
            if (bold) OfficeCom.Set(font, "Bold", true);
            try
            {
                // Maps the local 0/1/2 alignment codes to the paragraph alignment values left = 1,
                // center = 2, right = 3. Unknown codes fall back to left.
                int a = align == AlignLeft ? 1
                    : align == AlignCenter ? 2
                    : align == AlignRight ? 3 : 1;
                OfficeCom.Set(OfficeCom.Get(range, "ParagraphFormat"), "Alignment", a);
            }
            catch (Exception e) { Log.Write("[txt] 对齐失败：" + e.Message); }
            return shape;
        }

        /// <summary>
        /// Writes the concatenated text once through Txt, then recolors each part in place. This
        /// lets differently styled segments share one text box.
        /// </summary>
        private static void Rich(object slide, double x, double y, double w, double h,
            (string text, System.Drawing.Color color, bool bold)[] parts,
            double fs = 13, int align = AlignLeft, int anchor = AnchorMiddle)
        {
            // 先用默认色建框，再逐段着色。
            string full = string.Concat(parts.Select(p => p.text));
            object tf = OfficeCom.Get(Txt(slide, x, y, w, h, full, fs, DeckStyle.Ink, false, align, anchor), "TextFrame");
            // Character ranges are 1-based, so the first part starts at 1. Empty parts are skipped
            // without advancing. With parts "01  " and a title, the title starts at 5.
            int start = 1;
            foreach (var (text, color, bold) in parts)
            {
                int len = text.Length;
                if (len > 0)
                {
                    try
                    {
                        object font = OfficeCom.Get(OfficeCom.GetAt(tf, "Characters", start, len), "Font");
                        OfficeCom.Set(OfficeCom.Get(font, "Color"), "RGB", ToBgr(color));
                        if (bold) OfficeCom.Set(font, "Bold", true);
                    }
                    catch (Exception e) { Log.Write("[rich] 着色失败：" + e.Message); }
                    // The start position advances even when coloring fails, so later parts still
                    // land on the right characters.
                    start += len;
                }
            }
        }

        // 等比缩放后居中，防止把原始比例图硬塞进方框变形。
        private static void Pic(object slide, string path, double x, double y, double w, double h)
        {
            // A missing image leaves a gap on the slide instead of aborting the whole build.
            if (!System.IO.File.Exists(path)) { Log.Write("[pic] 缺失：" + path); return; }
            try
            {
                int pw, ph;
                // The image is opened only to read its pixel size and is disposed right away, so
                // the file is not held open while the slide inserts it.
                using (System.Drawing.Image img = System.Drawing.Image.FromFile(path))
                {
                    pw = img.Width; ph = img.Height;
                }
                if (pw > 0 && ph > 0)
                {
                    double boxRatio = w / h, imageRatio = (double)pw / ph;
                    int fw, fh;
                    // Fits by the limiting side. For a 1600 × 800 image (ratio 2) in an 840 × 380
                    // box (ratio ≈ 2.21), the height is limiting: fh = 380, fw = 760, and x moves
                    // right by 40.
                    if (imageRatio > boxRatio) { fw = (int)w; fh = (int)(w / imageRatio); }
                    else { fh = (int)h; fw = (int)(h * imageRatio); }
                    x += (w - fw) / 2.0; y += (h - fh) / 2.0; w = fw; h = fh;
                }
                // The picture is embedded in the document rather than linked to the file, and it
                // is placed at the fitted size.
                OfficeCom.Call(OfficeCom.Get(slide, "Shapes"), "AddPicture",
                    path, false, true, x, y, w, h);
            }
            catch (Exception e) { Log.Write("[pic] 插入失败：" + e.Message); }
        }

        /// <summary>
        /// Creates an auto shape. A null fill or null line makes that part invisible, so each color
        /// has to be passed explicitly to appear.
        /// </summary>
        private static object Shape(object slide, int type, double x, double y, double w, double h,
            System.Drawing.Color? fill = null, System.Drawing.Color? line = null, double lw = 1)
        {
            object sh = OfficeCom.Call(OfficeCom.Get(slide, "Shapes"), "AddShape", type, x, y, w, h);
            object f = OfficeCom.Get(sh, "Fill");
            if (fill is System.Drawing.Color fc) OfficeCom.Set(OfficeCom.Get(f, "ForeColor"), "RGB", ToBgr(fc));
            else OfficeCom.Set(f, "Visible", 0);
            object ln = OfficeCom.Get(sh, "Line");
            if (line is System.Drawing.Color lc)
            {
                OfficeCom.Set(OfficeCom.Get(ln, "ForeColor"), "RGB", ToBgr(lc));
                // The line weight is applied only when a line color is given. Otherwise the
                // outline is hidden and lw has no effect.
                OfficeCom.Set(ln, "Weight", lw);
            }
            else OfficeCom.Set(ln, "Visible", 0);
            return sh;
        }

        private static void Rect(object slide, double x, double y, double w, double h,
            System.Drawing.Color? fill = null, System.Drawing.Color? line = null, double lw = 1)
            => Shape(slide, RectShape, x, y, w, h, fill, line, lw);

        private static void RRect(object slide, double x, double y, double w, double h,
            System.Drawing.Color? fill = null, System.Drawing.Color? line = null, double lw = 1)
            => Shape(slide, RoundRectShape, x, y, w, h, fill, line, lw);

        private static void HLine(object slide, double x, double y, double w, System.Drawing.Color color, double weight = 1)
        {
            // The start and end points share y, so the line is horizontal and w points long.
            object sh = OfficeCom.Call(OfficeCom.Get(slide, "Shapes"), "AddLine", x, y, x + w, y);
            object ln = OfficeCom.Get(sh, "Line");
            OfficeCom.Set(OfficeCom.Get(ln, "ForeColor"), "RGB", ToBgr(color));
            OfficeCom.Set(ln, "Weight", weight);
        }

        private static void NumCircle(object slide, double x, double y, double d, string label,
            System.Drawing.Color? fill = null, double fs = 12)
        {
            // Only a fill is passed, so the circle has no outline. The label below is a text box
            // of the same size, centered both ways.
            Shape(slide, OvalShape, x, y, d, d, fill ?? DeckStyle.Green);
            Txt(slide, x, y, d, d, label, fs, DeckStyle.White, bold: true, align: AlignCenter);
        }

        /// <summary>
        /// Draws the shared top band for content slides: the accent bar image, the section number
        /// and title in one 25-point text box, a small badge, and a gold rule with a shorter,
        /// thicker blue rule just below its left end.
        /// </summary>
        private static void Header(object slide, string sectionNo, string title, string chartsDir)
        {
            Pic(slide, System.IO.Path.Combine(chartsDir, "accent_bar.png"), 18, 12, 7, 30);
            Rich(slide, 32, 10, 630, 34, new[] {
                (sectionNo + "  ", DeckStyle.Green, true),
                (title, DeckStyle.Green, true),
            }, 25);
            Shape(slide, RoundRectShape, 872, 14, 22, 22, DeckStyle.BlueM);
            Txt(slide, 872, 14, 22, 22, "P", 13, DeckStyle.White, bold: true, align: AlignCenter);
            Txt(slide, 898, 14, 62, 22, "云帆办公", 14, DeckStyle.BlueM, bold: true);
            HLine(slide, 18, 48, 924, DeckStyle.Gold, 2);
            HLine(slide, 18, 51, 160, DeckStyle.BlueM, 2.5);
        }

        /// <summary>
        /// Office color properties take one integer with red in the lowest byte. The packing of the
        /// three channels is done by OutputPaths.Bgr.
        /// </summary>
        private static int ToBgr(System.Drawing.Color c) => OutputPaths.Bgr(c.R, c.G, c.B);

        /// <summary>
        /// Rounds to a whole number with comma grouping under the invariant culture. For example,
        /// 12345.6 becomes "12,346".
        /// </summary>
        private static string FmtNum(double value) =>
            value.ToString("#,0", CultureInfo.InvariantCulture);
    }
}
