/*
 * Turns OCR output into minimal Word .docx packages built entirely in memory. There are three
 * inputs: a bare cell grid, a list of text lines, or a document plan holding a title, subtitle,
 * headings, lists, paragraphs and tables. Each builder appends WordprocessingML fragments to a
 * shared StringBuilder body in reading order. Package then wraps that body in section properties
 * (A4 size, orientation, margins) and zips it with the content-types and relationships parts.
 * Table XML always goes through AppendTable, which handles column sizing, borders, header rows,
 * alignment and merges. The save helpers pick a target path and write the finished bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using Dratetra.Core.Ocr;

namespace Dratetra.OCR
{
    public static class OcrDocxWriter
    {
        /// <summary>
        /// Namespace bound to the w prefix on the document element; every fragment in this class
        /// uses that prefix.
        /// </summary>
        private const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        /// <summary>
        /// Twips are 1/1440 inch and a 96-DPI pixel is 1/96 inch, so one pixel is 15 twips; for
        /// example, 100 px becomes 1500 twips.
        /// </summary>
        private const double PxToTwips = 15d;
        /// <summary>
        /// Landscape A4 width (16838 twips) minus the default 567-twip left and right margins that
        /// Package uses: 16838 - 1134 = 15704.
        /// </summary>
        private const int LandscapeUsableTwips = 15704;
        /// <summary>
        /// Fallback font family used whenever a style or caller gives a null or blank family.
        /// </summary>
        private const string DefaultFontFamily = "宋体";

        /// <summary>
        /// Produces a landscape document holding only the table described by the layout, with no
        /// title. An empty grid instead produces the portrait single-empty-paragraph document from
        /// BuildParagraphs.
        /// </summary>
        public static byte[] BuildTable(OcrTableLayout layout)
        {
            if (layout == null) throw new ArgumentNullException("layout");
            // A null Cells array is treated as a 0×0 grid, so it takes the empty-document path
            // below.
            string[,] cells = layout.Cells ?? new string[0, 0];
            int rows = cells.GetLength(0);
            int cols = cells.GetLength(1);
            if (rows == 0 || cols == 0)
                return BuildParagraphs(new List<string>());

            StringBuilder body = new StringBuilder();
            // 表格统一使用横向 A4。
            AppendTable(body, layout, null, LandscapeUsableTwips);
            // Closes the body with an empty paragraph so the table is not the last element before
            // the section properties, which Word expects.
            body.Append("<w:p/>");
            return Package(body.ToString(), true);
        }

        /// <summary>
        /// Writes each line as its own paragraph in the default font at 11 pt, on a portrait page.
        /// A null entry becomes an empty paragraph.
        /// </summary>
        public static byte[] BuildParagraphs(IList<string> lines)
        {
            StringBuilder body = new StringBuilder();
            if (lines != null)
            {
                foreach (string line in lines)
                {
                    body.Append("<w:p><w:r><w:rPr>")
                        .Append(FontRunProps(11d))
                        .Append("</w:rPr><w:t xml:space=\"preserve\">")
                        .Append(Escape(line ?? ""))
                        .Append("</w:t></w:r></w:p>");
                }
            }
            // A null or empty list still yields one empty paragraph, so the body is never blank.
            if (body.Length == 0) body.Append("<w:p/>");
            return Package(body.ToString(), false);
        }

        /// <summary>文档 JSON 计划转 Word：标题居中，其后顺序写入段落/表格；按版式设置页边距。</summary>
        public static byte[] BuildDocument(OcrDocPlan plan, OcrDocumentLayout layout)
            => BuildDocumentCore(plan, DocumentPreset.For(layout));

        /// <summary>兼容入口，不套用版式预设。</summary>
        public static byte[] BuildDocument(OcrDocPlan plan)
            => BuildDocumentCore(plan, null);

        /// <summary>
        /// Chooses one of four layouts. A plan whose DocType is "document" gets title, subtitle and
        /// block-by-block content. Otherwise the result is a titled table if cells exist, else
        /// titled text lines, else the title alone. Only a document-type plan with a preset gets a
        /// portrait page with preset margins; every other result is landscape with 567-twip
        /// margins.
        /// </summary>
        private static byte[] BuildDocumentCore(OcrDocPlan plan, DocumentPreset preset)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            // Missing table or style objects are replaced with defaults so later reads of style
            // and cells need no null checks.
            OcrTablePlan table = plan.Table ?? new OcrTablePlan();
            OcrTableStyle style = table.Style ?? new OcrTableStyle();
            string title = plan.Title ?? "";
            bool hasCells = table.Cells != null && table.Cells.GetLength(0) > 0
                                                   && table.Cells.GetLength(1) > 0;
            // The type is matched after trimming and lower-casing, so " Document " counts; any
            // other value, including null, selects the table/text branches.
            bool isDocument = (plan.DocType ?? "").Trim().ToLowerInvariant() == "document";
            // For portrait preset documents the table limit is A4 width minus the preset side
            // margins. For Office this is 11906 - 1800 - 1800 = 8306 twips; for Government it is
            // 11906 - 1587 - 1474 = 8845. All other cases use the landscape limit.
            int tableMaxWidthTwips = preset != null && isDocument
                ? 11906 - preset.MarginLeftTwips - preset.MarginRightTwips
                : LandscapeUsableTwips;

            StringBuilder body = new StringBuilder();
            if (isDocument)
            {
                // The title paragraph is skipped when a heading block already carries the same
                // trimmed text, so the title is not printed twice.
                if (title.Trim().Length > 0 && !HasTitleHeading(plan.Blocks, title))
                    AppendTitle(body, title, style, preset);
                // The subtitle is written only when a preset exists; the compatibility overload
                // never shows it.
                if (preset != null && !string.IsNullOrWhiteSpace(plan.Subtitle))
                    AppendSubtitle(body, plan.Subtitle, preset);

                // With no blocks, the plan's raw Text is the fallback body, split into one
                // paragraph per line.
                if (plan.Blocks == null || plan.Blocks.Count == 0)
                {
                    if (!string.IsNullOrWhiteSpace(plan.Text))
                    {
                        AppendTextLines(body, plan.Text, style.FontFamily, preset);
                    }
                }
                else
                {
                    foreach (OcrBlockPlan block in plan.Blocks)
                    {
                        if (block == null) continue;
                        // The block type is trimmed and lower-cased. Any other type, including
                        // null or empty, is written as a plain body paragraph at 11 pt.
                        switch ((block.Type ?? "").Trim().ToLowerInvariant())
                        {
                            case "heading":
                                AppendHeading(body, block.Text, block.Level,
                                              style.FontFamily, preset);
                                break;
                            case "list":
                                AppendList(body, block, style.FontFamily, preset);
                                break;
                            case "table":
                                // A table block with a null Table writes nothing, because
                                // AppendPlanTable returns early.
                                AppendPlanTable(body, block.Table, tableMaxWidthTwips);
                                break;
                            default:
                                AppendTextParagraph(body, block.Text, 11d,
                                                    style.FontFamily, preset);
                                break;
                        }
                    }
                }
            }
            else if (hasCells)
            {
                if (title.Trim().Length > 0)
                    AppendTitle(body, title, style, preset);
                AppendPlanTable(body, table, tableMaxWidthTwips);
            }
            else if (!string.IsNullOrWhiteSpace(plan.Text))
            {
                if (title.Trim().Length > 0)
                    AppendTitle(body, title, style, preset);
                AppendTextLines(body, plan.Text, style.FontFamily, preset);
            }
            else if (title.Trim().Length > 0)
            {
                AppendTitle(body, title, style, preset);
            }

            // Guarantees at least one paragraph when no branch wrote anything, for example an
            // untitled plan with no cells or text.
            if (body.Length == 0) body.Append("<w:p/>");
            // Preset margins are applied only to portrait documents. Package is given all four
            // explicitly, which overrides its -1 defaults.
            if (preset != null && isDocument)
            {
                return Package(body.ToString(), false,
                    preset.MarginTopTwips, preset.MarginRightTwips,
                    preset.MarginBottomTwips, preset.MarginLeftTwips);
            }
            return Package(body.ToString(), true);
        }

        /// <summary>写入文件；若目标已存在则追加 " (2)" 等，返回实际路径。</summary>
        public static string Save(byte[] docx, string imagePath)
        {
            // The target comes from SuggestedPath, so the file lands beside the image and never
            // replaces the first-choice name if a free numbered name is found.
            if (docx == null) throw new ArgumentNullException("docx");
            string path = UniquePath(imagePath);
            File.WriteAllBytes(path, docx);
            return path;
        }

        /// <summary>把文档计划保存为 Word；没有表格时也会写标题和正文。</summary>
        public static string SaveDocument(OcrDocPlan plan, string imagePath)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            // Uses the overload without a preset, so the output follows the landscape, non-preset
            // styling.
            return Save(BuildDocument(plan), imagePath);
        }

        /// <summary>按版式保存文档到指定路径；缺少扩展名时补 .docx。</summary>
        public static string SaveDocument(OcrDocPlan plan, string path, OcrDocumentLayout layout)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            // Unlike Save, this overload writes to the exact caller path and replaces any existing
            // file there.
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("保存路径为空。", "path");
            string safe = path.Trim();
            // The extension check ignores case, so "a.DOCX" is kept as is, while "report.txt"
            // becomes "report.txt.docx".
            if (!string.Equals(Path.GetExtension(safe), ".docx",
                               StringComparison.OrdinalIgnoreCase))
                safe += ".docx";
            File.WriteAllBytes(safe, BuildDocument(plan, layout));
            return safe;
        }

        /// <summary>默认落点：识别图同目录，同名 .docx，重名时追加序号。</summary>
        public static string SuggestedPath(string imagePath)
        {
            // Example: "C:\scans\page.png" gives "C:\scans\page.docx". If that exists, it tries
            // "page (2).docx", then "page (3).docx", and so on up to "page (999).docx", returning
            // the last one tried when the loop ends.
            if (string.IsNullOrWhiteSpace(imagePath))
                throw new ArgumentException("图片路径为空。", "imagePath");
            string full = Path.GetFullPath(imagePath);
            string dir = Path.GetDirectoryName(full);
            string name = Path.GetFileNameWithoutExtension(full);
            // GetDirectoryName returns null for a root path, so the current directory is used
            // instead.
            if (string.IsNullOrEmpty(dir)) dir = Directory.GetCurrentDirectory();
            string candidate = Path.Combine(dir, name + ".docx");
            int n = 2;
            while (File.Exists(candidate))
            {
                candidate = Path.Combine(dir,
                    name + " (" + n.ToString(CultureInfo.InvariantCulture) + ").docx");
                n++;
                if (n > 999) break;
            }
            return candidate;
        }

        private static string UniquePath(string imagePath) => SuggestedPath(imagePath);

        /// <summary>
        /// One point is 20 twips, and negative input is clamped to 0; for example, 12 pt gives 240
        /// twips.
        /// </summary>
        private static int TwipsFromPt(double pt)
            => (int)Math.Round(Math.Max(0d, pt) * 20d);

        /// <summary>
        /// Writes one single-run paragraph with explicit spacing, optional line spacing, optional
        /// first-line indent and optional alignment. The pPr children go out in schema order
        /// (spacing, ind, jc), so keep that order when adding elements.
        /// </summary>
        private static void AppendStyledParagraph(
            StringBuilder body, string text, string fontFamily, double fontPt,
            bool bold, string align, double beforePt, double afterPt,
            int lineTwips, bool fixedLine, int firstLineTwips)
        {
            body.Append("<w:p><w:pPr>");
            body.Append("<w:spacing w:before=\"").Append(TwipsFromPt(beforePt))
                .Append("\" w:after=\"").Append(TwipsFromPt(afterPt)).Append("\"");
            // A lineTwips of 0 leaves line spacing to Word. With "exact", the value is a fixed
            // line height in twips (560 means 28 pt). With "auto", it is in 240ths of a line (360
            // means 1.5 lines).
            if (lineTwips > 0)
            {
                body.Append(" w:line=\"").Append(lineTwips)
                    .Append("\" w:lineRule=\"")
                    .Append(fixedLine ? "exact" : "auto").Append("\"");
            }
            body.Append("/>");
            // The twips indent always comes with w:firstLineChars="200", which is two character
            // widths expressed in hundredths of a character.
            if (firstLineTwips > 0)
                body.Append("<w:ind w:firstLine=\"").Append(firstLineTwips)
                    .Append("\" w:firstLineChars=\"200\"/>");
            if (!string.IsNullOrEmpty(align))
                body.Append("<w:jc w:val=\"").Append(align).Append("\"/>");
            body.Append("</w:pPr><w:r><w:rPr>")
                .Append(FontRunProps(fontPt, fontFamily, bold))
                .Append("</w:rPr><w:t xml:space=\"preserve\">")
                .Append(Escape(text ?? ""))
                .Append("</w:t></w:r></w:p>");
        }

        /// <summary>
        /// Converts a table plan to a layout through OcrDocPlanAdapter and skips tables whose
        /// converted grid is empty. The column plans are passed on for per-column alignment, and an
        /// empty paragraph follows so the next table or the section end is separated from this one.
        /// </summary>
        private static void AppendPlanTable(StringBuilder body, OcrTablePlan table,
                                            int maxWidthTwips)
        {
            if (table == null) return;
            OcrTableLayout layout = OcrDocPlanAdapter.ToLayoutCore(table, null);
            if (layout.Cells.GetLength(0) == 0 || layout.Cells.GetLength(1) == 0)
                return;
            AppendTable(body, layout, table.Columns, maxWidthTwips);
            body.Append("<w:p/>");
        }

        /// <summary>
        /// Emits the table properties, the column grid, then every row and cell. A cell is either
        /// plain or part of a merge rectangle; merged areas use gridSpan across columns and vMerge
        /// down rows.
        /// </summary>
        private static void AppendTable(StringBuilder body, OcrTableLayout layout,
                                        IList<OcrColumnPlan> columns, int maxWidthTwips)
        {
            string[,] cells = layout.Cells ?? new string[0, 0];
            int rows = cells.GetLength(0);
            int cols = cells.GetLength(1);
            if (rows == 0 || cols == 0) return;

            OcrTableStyle style = layout.Styles ?? new OcrTableStyle();
            int titleRows = Math.Max(0, layout.TitleRows);
            int headerRows = Math.Max(0, layout.HeaderRows);
            // Pixel widths are used only when there are at least as many as there are columns;
            // otherwise every column defaults to 60 px, which is 900 twips.
            var widths = layout.ColumnWidthsPx != null
                && layout.ColumnWidthsPx.Length >= cols ? layout.ColumnWidthsPx : null;
            var merges = layout.Merges ?? new OcrTableMerge[0];
            var fonts = layout.FontSizesPt;
            bool threeLine = IsBorder(style.Border, "three_line");

            // Auto table width with a fixed layout makes Word follow the gridCol widths below
            // rather than resizing columns to their content.
            body.Append("<w:tbl><w:tblPr><w:tblW w:w=\"0\" w:type=\"auto\"/>");
            AppendTableBorders(body, style.Border);
            body.Append("<w:tblLayout w:type=\"fixed\"/>");
            body.Append("</w:tblPr><w:tblGrid>");
            var gridWidths = new int[cols];
            int gridTotal = 0;
            for (int c = 0; c < cols; c++)
            {
                gridWidths[c] = Twips(widths == null ? 60d : widths[c]);
                gridTotal += gridWidths[c];
            }
            // Example: 20 default columns total 18000 twips against a 15704 limit. The scale is
            // about 0.8724, so each column becomes 785 twips. Each scaled width is floored at 120
            // twips.
            if (gridTotal > maxWidthTwips)
            {
                // 超出可用宽度时按比例缩放列宽。
                double scale = (double)maxWidthTwips / gridTotal;
                for (int c = 0; c < cols; c++)
                {
                    gridWidths[c] = Math.Max(120, (int)Math.Round(gridWidths[c] * scale));
                    body.Append("<w:gridCol w:w=\"").Append(gridWidths[c]).Append("\"/>");
                }
            }
            else
            {
                for (int c = 0; c < cols; c++)
                    body.Append("<w:gridCol w:w=\"").Append(gridWidths[c]).Append("\"/>");
            }
            body.Append("</w:tblGrid>");

            for (int r = 0; r < rows; r++)
            {
                // Header rows are the band that starts right after the title rows. With titleRows
                // = 1 and headerRows = 2, rows 1 and 2 are headers, and under three_line only row
                // 2 gets the bottom rule.
                bool header = headerRows > 0 && r >= titleRows
                                             && r < titleRows + headerRows;
                bool headerBold = header && style.HeaderBold;
                string headerFill = header ? style.HeaderFill : "";
                bool headerBottomBorder = threeLine && header
                                          && r == titleRows + headerRows - 1;
                body.Append("<w:tr>");
                for (int c = 0; c < cols; c++)
                {
                    // Alignment is resolved per cell from the title-row rule, the column plan,
                    // then the style defaults; see CellAlign.
                    string align = CellAlign(style, columns, titleRows, r, c);
                    OcrTableMerge merge = FindMerge(merges, r, c);
                    if (merge != null)
                    {
                        // Cells to the right of a merge's first column are skipped, because the
                        // first cell's gridSpan already covers them.
                        if (c != merge.ColStart) continue;
                        int span = merge.ColEnd - merge.ColStart + 1;
                        // Only the merge's top row carries the text, with vMerge "restart" when
                        // the merge spans more than one row. Lower rows write an empty cell whose
                        // vMerge has no value, which means it continues the merge above. A merge
                        // spanning the full width is centred unless an explicit alignment wins.
                        if (r == merge.RowStart)
                        {
                            AppendCell(body, cells[r, c], span, merge.RowStart < merge.RowEnd,
                                merge.RowStart < merge.RowEnd ? "restart" : null,
                                FontPt(fonts, r, c), span == cols,
                                style.FontFamily, headerBold, headerFill, align, style.WrapText,
                                headerBottomBorder);
                        }
                        else
                        {
                            // Word 必须在合并起始格内承载全部文本。
                            AppendCell(body, string.Empty, span, true, null, 11d, false,
                                style.FontFamily, headerBold, headerFill, null, style.WrapText,
                                headerBottomBorder);
                        }
                    }
                    else
                    {
                        // Unmerged cells use their own font size from FontSizesPt, defaulting to
                        // 11 pt.
                        AppendCell(body, cells[r, c], 1, false, null, FontPt(fonts, r, c), false,
                            style.FontFamily, headerBold, headerFill, align, style.WrapText,
                            headerBottomBorder);
                    }
                }
                body.Append("</w:tr>");
            }
            body.Append("</w:tbl>");
        }

        /// <summary>
        /// All six table border sides, in the order they are written into tblBorders.
        /// </summary>
        private static readonly string[] BorderSides =
            { "top", "left", "bottom", "right", "insideH", "insideV" };

        /// <summary>
        /// "none" writes explicit none on every side. "outer" draws the four outside edges.
        /// "three_line" draws only top and bottom, with the header rule added per cell. Any other
        /// value, including null, draws all six sides.
        /// </summary>
        private static void AppendTableBorders(StringBuilder body, string border)
        {
            string value = (border ?? "").Trim().ToLowerInvariant();
            body.Append("<w:tblBorders>");
            if (value == "none")
            {
                foreach (string side in BorderSides)
                    body.Append("<w:").Append(side)
                        .Append(" w:val=\"none\" w:sz=\"0\" w:space=\"0\" w:color=\"auto\"/>");
            }
            else if (value == "outer")
            {
                AppendBorderSide(body, "top");
                AppendBorderSide(body, "left");
                AppendBorderSide(body, "bottom");
                AppendBorderSide(body, "right");
            }
            else if (value == "three_line")
            {
                AppendBorderSide(body, "top");
                AppendBorderSide(body, "bottom");
            }
            else
            {
                foreach (string side in BorderSides)
                    AppendBorderSide(body, side);
            }
            body.Append("</w:tblBorders>");
        }

        /// <summary>
        /// Writes a solid black line; w:sz counts eighths of a point, so 4 is a half-point line.
        /// </summary>
        private static void AppendBorderSide(StringBuilder body, string side)
        {
            body.Append("<w:").Append(side)
                .Append(" w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>");
        }

        private static bool IsBorder(string border, string expected)
            => string.Equals((border ?? "").Trim(), expected, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Precedence: title rows are centred. A column's explicit Align is used next; if it is
        /// unrecognised the result is null, and the type is not consulted. Then the column type
        /// chooses DateAlign, NumberAlign or TextAlign. A null style yields null, which means no jc
        /// element.
        /// </summary>
        private static string CellAlign(OcrTableStyle style, IList<OcrColumnPlan> columns,
                                       int titleRows, int row, int col)
        {
            if (style == null) return null;
            if (titleRows > 0 && row < titleRows) return "center";
            OcrColumnPlan column = OcrDocPlanAdapter.ColumnAt(columns, col);
            if (column != null && !string.IsNullOrWhiteSpace(column.Align))
                return NormalizeAlign(column.Align);
            string type = column == null || column.Type == null
                ? "" : column.Type.Trim().ToLowerInvariant();
            return NormalizeAlign(IsDateType(type)
                ? style.DateAlign : IsNumberType(type)
                    ? style.NumberAlign : style.TextAlign);
        }

        /// <summary>
        /// Prefix match on the lower-cased type, so "datetime" and "timestamp" both count as dates.
        /// </summary>
        private static bool IsDateType(string type)
            => type.StartsWith("date", StringComparison.Ordinal)
               || type.StartsWith("time", StringComparison.Ordinal);

        /// <summary>
        /// Prefix match as well; for example, "amount_total", "integer" and "number" all select the
        /// style's NumberAlign.
        /// </summary>
        private static bool IsNumberType(string type)
            => type.StartsWith("num", StringComparison.Ordinal)
               || type.StartsWith("amount", StringComparison.Ordinal)
               || type.StartsWith("money", StringComparison.Ordinal)
               || type.StartsWith("price", StringComparison.Ordinal)
               || type.StartsWith("decimal", StringComparison.Ordinal)
               || type.StartsWith("int", StringComparison.Ordinal)
               || type.StartsWith("float", StringComparison.Ordinal)
               || type.StartsWith("percent", StringComparison.Ordinal)
               || type.StartsWith("qty", StringComparison.Ordinal);

        /// <summary>
        /// Maps synonyms onto Word's jc values, where "both" is Word's justified value. Unknown or
        /// blank input returns null, so no alignment is written.
        /// </summary>
        private static string NormalizeAlign(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            switch (value.Trim().ToLowerInvariant())
            {
                case "left": case "start": return "left";
                case "center": case "middle": return "center";
                case "right": case "end": return "right";
                case "both": case "justify": return "both";
                default: return null;
            }
        }

        /// <summary>
        /// With a preset, the title uses the preset font, size, weight and spacing, centred.
        /// Without one, it is centred and bold at the style's title size, or 16 pt when that size
        /// is not positive.
        /// </summary>
        private static void AppendTitle(StringBuilder body, string title,
                                        OcrTableStyle style, DocumentPreset preset)
        {
            if (preset != null)
            {
                AppendStyledParagraph(body, title, preset.TitleFont, preset.TitlePt,
                                      preset.TitleBold, "center", preset.TitleBeforePt,
                                      preset.TitleAfterPt, 0, false, 0);
                return;
            }
            double titlePt = style != null && style.TitleFontSizePt > 0
                ? style.TitleFontSizePt : 16d;
            // A style with a blank FontFamily still ends up with the default family, because
            // FontRunProps replaces blanks.
            string titleFamily = style == null ? DefaultFontFamily : style.FontFamily;
            body.Append("<w:p><w:pPr><w:jc w:val=\"center\"/></w:pPr>")
                .Append("<w:r><w:rPr>")
                .Append(FontRunProps(titlePt, titleFamily, true))
                .Append("</w:rPr><w:t xml:space=\"preserve\">")
                .Append(Escape(title ?? ""))
                .Append("</w:t></w:r></w:p>");
        }

        /// <summary>
        /// Callers invoke this only when a preset exists; the subtitle is centred, with no space
        /// before it.
        /// </summary>
        private static void AppendSubtitle(StringBuilder body, string subtitle,
                                           DocumentPreset preset)
        {
            AppendStyledParagraph(body, subtitle, preset.SubtitleFont, preset.SubtitlePt,
                                  false, "center", 0d, preset.SubtitleAfterPt, 0, false, 0);
        }

        /// <summary>
        /// With a preset, the level is clamped to 1..3 and used as an index into the preset arrays,
        /// so level 0 uses the first entry and level 5 the third. Without a preset, level 1 or
        /// below is 16 pt, level 2 is 14 pt and anything deeper is 12 pt, all bold and unaligned.
        /// </summary>
        private static void AppendHeading(StringBuilder body, string text, int level,
                                          string fontFamily, DocumentPreset preset)
        {
            if (preset != null)
            {
                int index = Math.Min(Math.Max(level, 1), 3) - 1;
                AppendStyledParagraph(body, text, preset.HeadingFonts[index],
                    preset.HeadingPts[index], preset.HeadingBolds[index], null,
                    preset.HeadingBeforePts[index], preset.HeadingAfterPts[index],
                    preset.HeadingLineTwips, preset.HeadingFixedLine,
                    preset.HeadingFirstLineTwips);
                return;
            }
            double size = level <= 1 ? 16d : (level == 2 ? 14d : 12d);
            body.Append("<w:p><w:r><w:rPr>")
                .Append(FontRunProps(size, fontFamily, true))
                .Append("</w:rPr><w:t xml:space=\"preserve\">")
                .Append(Escape(text ?? ""))
                .Append("</w:t></w:r></w:p>");
        }

        /// <summary>
        /// With a preset, the fontPt and fontFamily arguments are ignored in favour of the preset
        /// body settings. Lists pass firstLineIndent false so their prefixes stay flush.
        /// </summary>
        private static void AppendTextParagraph(StringBuilder body, string text,
                                               double fontPt, string fontFamily,
                                               DocumentPreset preset,
                                               bool firstLineIndent = true)
        {
            if (preset != null)
            {
                AppendStyledParagraph(body, text, preset.BodyFont, preset.BodyPt, false, null,
                    0d, preset.BodyAfterPt, preset.BodyLineTwips, preset.BodyFixedLine,
                    firstLineIndent ? preset.BodyFirstLineTwips : 0);
                return;
            }
            body.Append("<w:p><w:r><w:rPr>")
                .Append(FontRunProps(fontPt, fontFamily, false))
                .Append("</w:rPr><w:t xml:space=\"preserve\">")
                .Append(Escape(text ?? ""))
                .Append("</w:t></w:r></w:p>");
        }

        private static void AppendTextLines(StringBuilder body, string text,
                                           string fontFamily, DocumentPreset preset)
        {
            // CRLF and lone CR are folded to LF before splitting, so every line ending gives
            // exactly one paragraph, and blank lines become empty paragraphs.
            string[] lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n')
                                          .Split('\n');
            foreach (string line in lines)
                AppendTextParagraph(body, line, 11d, fontFamily, preset);
        }

        /// <summary>
        /// Without Items, the block's trimmed Text becomes a single list paragraph, prefixed "1. "
        /// or a bullet. Otherwise each item gets "1. ", "2. " and so on, or a bullet; items are not
        /// trimmed, and a null item leaves just the prefix.
        /// </summary>
        private static void AppendList(StringBuilder body, OcrBlockPlan block,
                                       string fontFamily, DocumentPreset preset)
        {
            List<string> items = block.Items;
            if (items == null || items.Count == 0)
            {
                if (!string.IsNullOrWhiteSpace(block.Text))
                    AppendTextParagraph(body,
                        (block.Ordered ? "1. " : "• ") + block.Text.Trim(),
                        11d, fontFamily, preset, false);
                return;
            }
            for (int i = 0; i < items.Count; i++)
            {
                string prefix = block.Ordered
                    ? (i + 1).ToString(CultureInfo.InvariantCulture) + ". " : "• ";
                AppendTextParagraph(body, prefix + items[i], 11d, fontFamily, preset, false);
            }
        }

        /// <summary>
        /// The block type is matched without regard to case, but the heading text must equal the
        /// trimmed title exactly. Any heading level counts.
        /// </summary>
        private static bool HasTitleHeading(IList<OcrBlockPlan> blocks, string title)
        {
            if (blocks == null) return false;
            foreach (OcrBlockPlan block in blocks)
            {
                if (block == null) continue;
                if (string.Equals((block.Type ?? "").Trim(), "heading",
                        StringComparison.OrdinalIgnoreCase)
                    && string.Equals((block.Text ?? "").Trim(), (title ?? "").Trim(),
                        StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first non-null merge whose inclusive row and column bounds contain the cell;
        /// overlapping merges resolve to the earliest in the array.
        /// </summary>
        private static OcrTableMerge FindMerge(OcrTableMerge[] merges, int row, int col)
        {
            foreach (OcrTableMerge m in merges)
            {
                if (m == null) continue;
                if (row >= m.RowStart && row <= m.RowEnd && col >= m.ColStart && col <= m.ColEnd)
                    return m;
            }
            return null;
        }

        /// <summary>
        /// tcPr children are appended in schema order: gridSpan, vMerge, tcBorders, shd, noWrap. An
        /// explicit align takes precedence over center.
        /// </summary>
        private static void AppendCell(StringBuilder body, string text, int gridSpan, bool verticalMerge,
                                       string vMergeValue, double fontPt, bool center,
                                       string fontFamily = DefaultFontFamily, bool bold = false,
                                       string fill = "", string align = null,
                                       bool wrap = true, bool headerBottomBorder = false)
        {
            body.Append("<w:tc><w:tcPr>");
            if (gridSpan > 1)
                body.Append("<w:gridSpan w:val=\"").Append(gridSpan).Append("\"/>");
            if (verticalMerge)
            {
                body.Append("<w:vMerge");
                if (vMergeValue != null)
                    body.Append(" w:val=\"").Append(vMergeValue).Append("\"");
                body.Append("/>");
            }
            // The three_line header rule is drawn as a bottom border on each cell of the last
            // header row, since the table-level borders only cover top and bottom.
            if (headerBottomBorder)
            {
                body.Append("<w:tcBorders><w:bottom w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"000000\"/>")
                    .Append("</w:tcBorders>");
            }
            // Example: a fill of "#FFEEDD" is written as w:fill="FFEEDD"; a blank fill writes no
            // shading.
            string fillRaw = NormalizeFill(fill);
            if (fillRaw.Length > 0)
            {
                body.Append("<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"")
                    .Append(Escape(fillRaw)).Append("\"/>");
            }
            if (!wrap)
            {
                // 保持列宽，过长文本不换行。
                body.Append("<w:noWrap/>");
            }
            body.Append("</w:tcPr><w:p><w:pPr>");
            if (!string.IsNullOrEmpty(align))
                body.Append("<w:jc w:val=\"").Append(align).Append("\"/>");
            else if (center)
                body.Append("<w:jc w:val=\"center\"/>");
            body.Append("</w:pPr>");
            // Lines are split on LF only, and each line after the first is preceded by a break
            // run. So "a\nb" becomes run a, a line break, then run b in one paragraph.
            string[] lines = (text ?? "").Split(new[] { '\n' });
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) body.Append("<w:r><w:br/></w:r>");
                body.Append("<w:r><w:rPr>")
                    .Append(FontRunProps(fontPt, fontFamily, bold))
                    .Append("</w:rPr>");
                body.Append("<w:t xml:space=\"preserve\">").Append(Escape(lines[i])).Append("</w:t></w:r>");
            }
            body.Append("</w:p></w:tc>");
        }

        private static string NormalizeFill(string fill)
        {
            if (string.IsNullOrWhiteSpace(fill)) return "";
            string raw = fill.Trim();
            if (raw.StartsWith("#", StringComparison.Ordinal)) raw = raw.Substring(1);
            return raw;
        }

        /// <summary>
        /// Word sizes are in half-points, clamped here to 2..400, which is 1 to 200 pt. For
        /// example, 10.5 pt becomes 21, and 10.25 pt gives 20.5, which Math.Round rounds to even,
        /// giving 20. The same family is set for the ASCII, East Asian and high-ANSI ranges.
        /// </summary>
        private static string FontRunProps(double fontPt,
                                           string fontFamily = DefaultFontFamily,
                                           bool bold = false)
        {
            string family = string.IsNullOrWhiteSpace(fontFamily)
                ? DefaultFontFamily : fontFamily;
            int halfPt = (int)Math.Round(Math.Min(400, Math.Max(2, fontPt * 2)));
            string familyAttr = Escape(family);
            return "<w:rFonts w:ascii=\"" + familyAttr + "\" "
                 + "w:eastAsia=\"" + familyAttr + "\" "
                 + "w:hAnsi=\"" + familyAttr + "\"/>"
                 + (bold ? "<w:b/><w:bCs/>" : "")
                 + "<w:sz w:val=\"" + halfPt.ToString(CultureInfo.InvariantCulture) + "\"/>"
                 + "<w:szCs w:val=\"" + halfPt.ToString(CultureInfo.InvariantCulture) + "\"/>";
        }

        /// <summary>
        /// Falls back to 11 pt when the table is absent, the cell lies outside it, or the value is
        /// zero, negative, NaN or infinite.
        /// </summary>
        private static double FontPt(double[,] fonts, int row, int col)
        {
            if (fonts == null) return 11d;
            if (row >= fonts.GetLength(0) || col >= fonts.GetLength(1)) return 11d;
            double pt = fonts[row, col];
            if (!(pt > 0d) || double.IsNaN(pt) || double.IsInfinity(pt)) return 11d;
            return pt;
        }

        /// <summary>
        /// Converts pixels and clamps the result to 120..20000 twips; for example, 5 px gives 75
        /// twips, which is raised to 120.
        /// </summary>
        private static int Twips(double px)
        {
            int t = (int)Math.Round(px * PxToTwips);
            return Math.Max(120, Math.Min(20000, t));
        }

        /// <summary>
        /// Field bag of typography and margins. Each heading array holds three entries indexed by
        /// level - 1, matching AppendHeading's clamp.
        /// </summary>
        private sealed class DocumentPreset
        {
            public string TitleFont;
            public double TitlePt;
            public bool TitleBold;
            public double TitleBeforePt;
            public double TitleAfterPt;
            public string SubtitleFont;
            public double SubtitlePt;
            public double SubtitleAfterPt;
            public string[] HeadingFonts;
            public double[] HeadingPts;
            public bool[] HeadingBolds;
            public double[] HeadingBeforePts;
            public double[] HeadingAfterPts;
            public int HeadingLineTwips;
            public bool HeadingFixedLine;
            public int HeadingFirstLineTwips;
            public string BodyFont;
            public double BodyPt;
            public int BodyLineTwips;
            public bool BodyFixedLine;
            public int BodyFirstLineTwips;
            public double BodyAfterPt;
            public int MarginTopTwips;
            public int MarginRightTwips;
            public int MarginBottomTwips;
            public int MarginLeftTwips;

            /// <summary>
            /// Only the Government layout selects the Government preset; every other value gets
            /// Office.
            /// </summary>
            public static DocumentPreset For(OcrDocumentLayout layout)
            {
                return layout == OcrDocumentLayout.Government
                    ? Government() : Office();
            }

            /// <summary>
            /// Margins are 1440 twips (1 inch) top and bottom and 1800 twips (1.25 inch) on each
            /// side. Body lines use auto 360, which is 1.5 lines, and the 480-twip indent equals
            /// two 12-pt characters.
            /// </summary>
            private static DocumentPreset Office()
            {
                return new DocumentPreset
                {
                    TitleFont = "黑体",
                    TitlePt = 18d,
                    TitleBold = true,
                    TitleBeforePt = 12d,
                    TitleAfterPt = 12d,
                    SubtitleFont = "楷体",
                    SubtitlePt = 15d,
                    SubtitleAfterPt = 12d,
                    HeadingFonts = new[] { "黑体", "黑体", "黑体" },
                    HeadingPts = new[] { 16d, 14d, 12d },
                    HeadingBolds = new[] { true, true, true },
                    HeadingBeforePts = new[] { 12d, 6d, 3d },
                    HeadingAfterPts = new[] { 6d, 3d, 0d },
                    HeadingLineTwips = 0,
                    HeadingFixedLine = false,
                    HeadingFirstLineTwips = 0,
                    BodyFont = DefaultFontFamily,
                    BodyPt = 12d,
                    BodyLineTwips = 360,
                    BodyFixedLine = false,
                    BodyFirstLineTwips = 480,
                    BodyAfterPt = 3d,
                    MarginTopTwips = 1440,
                    MarginRightTwips = 1800,
                    MarginBottomTwips = 1440,
                    MarginLeftTwips = 1800
                };
            }

            /// <summary>
            /// Headings and body use an exact 560-twip (28 pt) line pitch. The 640-twip indent
            /// equals two 16-pt characters (2 × 320). Heading spacing is all zero via new
            /// double[3].
            /// </summary>
            private static DocumentPreset Government()
            {
                return new DocumentPreset
                {
                    TitleFont = "方正小标宋简体",
                    TitlePt = 22d,
                    TitleBold = false,
                    TitleBeforePt = 12d,
                    TitleAfterPt = 12d,
                    SubtitleFont = "楷体",
                    SubtitlePt = 16d,
                    SubtitleAfterPt = 12d,
                    HeadingFonts = new[] { "黑体", "楷体", "仿宋" },
                    HeadingPts = new[] { 16d, 16d, 16d },
                    HeadingBolds = new[] { false, false, true },
                    HeadingBeforePts = new double[3],
                    HeadingAfterPts = new double[3],
                    HeadingLineTwips = 560,
                    HeadingFixedLine = true,
                    HeadingFirstLineTwips = 640,
                    BodyFont = "仿宋",
                    BodyPt = 16d,
                    BodyLineTwips = 560,
                    BodyFixedLine = true,
                    BodyFirstLineTwips = 640,
                    BodyAfterPt = 0d,
                    MarginTopTwips = 2098,
                    MarginRightTwips = 1474,
                    MarginBottomTwips = 1984,
                    MarginLeftTwips = 1587
                };
            }
        }

        /// <summary>
        /// Ampersands are replaced first so the entities added afterwards are not escaped again.
        /// Quotes are escaped too, because the result is also used inside attribute values.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                       .Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// A margin of -1 means "use the default": 567 twips (about 1 cm) on landscape pages and
        /// 1134 (about 2 cm) on portrait. Page size 16838 × 11906 twips is A4; landscape swaps the
        /// dimensions and sets w:orient.
        /// </summary>
        private static byte[] Package(string bodyXml, bool landscape,
                                      int marginTop = -1, int marginRight = -1,
                                      int marginBottom = -1, int marginLeft = -1)
        {
            int top = marginTop >= 0 ? marginTop : (landscape ? 567 : 1134);
            int right = marginRight >= 0 ? marginRight : (landscape ? 567 : 1134);
            int bottom = marginBottom >= 0 ? marginBottom : (landscape ? 567 : 1134);
            int left = marginLeft >= 0 ? marginLeft : (landscape ? 567 : 1134);
            string sectPr = landscape
                ? "<w:pgSz w:w=\"16838\" w:h=\"11906\" w:orient=\"landscape\"/>"
                  + "<w:pgMar w:top=\"" + top + "\" w:right=\"" + right + "\" w:bottom=\"" + bottom
                  + "\" w:left=\"" + left + "\" w:header=\"0\" w:footer=\"0\" w:gutter=\"0\"/>"
                : "<w:pgSz w:w=\"11906\" w:h=\"16838\"/>"
                  + "<w:pgMar w:top=\"" + top + "\" w:right=\"" + right + "\" w:bottom=\"" + bottom
                  + "\" w:left=\"" + left + "\" w:header=\"0\" w:footer=\"0\" w:gutter=\"0\"/>";
            string document =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
              + "<w:document xmlns:w=\"" + W + "\"><w:body>" + bodyXml
              + "<w:sectPr>" + sectPr + "</w:sectPr></w:body></w:document>";
            // Only three parts are written: content types, the package relationship pointing at
            // word/document.xml, and the document itself. There are no styles, numbering or font
            // parts, which is why all formatting is given directly on each run and paragraph.
            string contentTypes =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
              + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
              + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
              + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
              + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
              + "</Types>";
            string rels =
                "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
              + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
              + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
              + "</Relationships>";

            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true, and the archive is disposed before ToArray. Disposing writes
                // the zip's central directory; reading the stream any earlier would give an
                // incomplete file.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    WriteEntry(zip, "[Content_Types].xml", contentTypes);
                    WriteEntry(zip, "_rels/.rels", rels);
                    WriteEntry(zip, "word/document.xml", document);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Encodes as UTF-8 without a byte-order mark, matching the encoding declared in each
        /// part's XML header.
        /// </summary>
        private static void WriteEntry(ZipArchive archive, string name, string content)
        {
            using (Stream stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open())
            {
                byte[] data = new UTF8Encoding(false).GetBytes(content);
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
