// Stand-in for Excel's file and printer hand-offs: xlsx through DocumentFormat.OpenXml, xls through NPOI (Xls.cs), CSV as text, PDF through PDFsharp, printing into a spool folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.CustomProperties;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.VariantTypes;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace Microsoft.Office.Interop.Excel
{
    internal static class FileIo
    {
        /// <summary>Folder that receives print jobs (one PDF per job); setting EXCEL_STANDIN_PRINT_DIR, default &lt;temp&gt;/excel-standin-print.</summary>
        public static string PrintDir => Environment.GetEnvironmentVariable("EXCEL_STANDIN_PRINT_DIR") is string d && d.Length > 0 ? d : Path.Combine(Path.GetTempPath(), "excel-standin-print");
        private const string PasswordProperty = "ExcelStandInOpenPasswordSha256";

        /// <summary>
        /// Only the extension decides the format: anything but .csv or .xls, such as .xlsm, .xlsb
        /// or no extension, is read and written as xlsx here, whereas Excel handles those formats
        /// separately.
        /// </summary>
        public static XlFileFormat FormatOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".csv": return XlFileFormat.xlCSV;
                case ".xls": return XlFileFormat.xlExcel8;
                default: return XlFileFormat.xlOpenXMLWorkbook;
            }
        }

        public static void Load(Workbook wb, string path, string password)
        {
            var fmt = FormatOf(path);
            try
            {
                if (fmt == XlFileFormat.xlCSV) LoadCsv(wb, path);
                else if (fmt == XlFileFormat.xlExcel8) Xls.Load(wb, path);
                else LoadXlsx(wb, path, password);
            }
            catch (Exception ex) when (!(ex is System.Runtime.InteropServices.COMException))
            {
                throw Com.Fail("无法打开文件「" + Path.GetFileName(path) + "」：" + ex.Message);
            }
            wb.FileFormat = fmt;
            if (wb.SheetList.Count == 0) wb.AddSheet(null);
            if (wb.ActiveSheetInternal == null) wb.ActiveSheetInternal = wb.SheetList[0];
        }

        public static void Save(Workbook wb, string path, XlFileFormat fmt)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Excel also accepts an open password when saving .xls files; in this stub only
                // xlsx takes one, and every other format fails while a password is set.
                if (wb.OpenPassword.Length > 0 && fmt != XlFileFormat.xlOpenXMLWorkbook) throw Com.Fail("此 Excel 替身只能给 .xlsx 文件设置打开密码");
                if (fmt == XlFileFormat.xlCSV) SaveCsv(wb.ActiveSheetInternal ?? wb.SheetList[0], path);
                else if (fmt == XlFileFormat.xlOpenXMLWorkbook) SaveXlsx(wb, path);
                else if (fmt == XlFileFormat.xlExcel8) Xls.Save(wb, path);
                else throw Com.Fail("此 Excel 替身不支持该文件格式：" + (int)fmt);
            }
            catch (Exception ex) when (!(ex is System.Runtime.InteropServices.COMException))
            {
                throw Com.Fail("无法保存文件「" + Path.GetFileName(path) + "」：" + ex.Message);
            }
        }

        // ---------------- CSV ----------------

        private static void LoadCsv(Workbook wb, string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            string text;
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { text = Encoding.GetEncoding(936).GetString(bytes); }
            text = text.TrimStart('\uFEFF');
            var ws = wb.AddSheet(Path.GetFileNameWithoutExtension(path).Length > 31 ? Path.GetFileNameWithoutExtension(path).Substring(0, 31) : Path.GetFileNameWithoutExtension(path));
            int row = 1, col = 1; var sb = new StringBuilder(); bool quoted = false, any = false;
            void Put() { if (sb.Length > 0) Values.Enter(ws.Make(row, col), sb.ToString()); sb.Clear(); }
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i]; any = true;
                if (quoted)
                {
                    if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { sb.Append('"'); i++; }
                    else if (ch == '"') quoted = false;
                    else sb.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { Put(); col++; }
                else if (ch == '\r') { }
                else if (ch == '\n') { Put(); row++; col = 1; any = false; }
                else sb.Append(ch);
            }
            if (any) Put();
        }

        private static void SaveCsv(Worksheet ws, string path)
        {
            var u = ws.UsedRange.A;
            var sb = new StringBuilder();
            for (int r = u.R1; r <= u.R2; r++)
            {
                for (int c = u.C1; c <= u.C2; c++)
                {
                    if (c > u.C1) sb.Append(',');
                    string t = Values.Display(ws.Get(r, c));
                    sb.Append(t.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + t.Replace("\"", "\"\"") + "\"" : t);
                }
                sb.Append("\r\n");
            }
            // Excel writes xlCSV in the system ANSI code page without a byte-order mark and keeps
            // UTF-8 for its separate UTF-8 CSV format; this stub always writes UTF-8 with a
            // byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
        }

        // ---------------- XLSX ----------------

        private static readonly Dictionary<uint, string> BuiltInFormats = new Dictionary<uint, string>
        {
            [0] = "General", [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%", [11] = "0.00E+00",
            [14] = "yyyy/m/d", [20] = "h:mm", [21] = "h:mm:ss", [22] = "yyyy/m/d h:mm", [49] = "@",
        };

        /// <summary>
        /// Unlike Excel, which encrypts a workbook that has an open password, this stub writes the
        /// sheets unencrypted and only stores this SHA-256 hash of the prefixed password in a
        /// custom document property, which LoadXlsx compares on open.
        /// </summary>
        private static string Hash(string password)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("excel-standin:" + password)));
        }

        private static void LoadXlsx(Workbook wb, string path, string password)
        {
            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var wbPart = doc.WorkbookPart;
                string stored = doc.CustomFilePropertiesPart?.Properties?.Elements<CustomDocumentProperty>().FirstOrDefault(p => p.Name == PasswordProperty)?.InnerText;
                if (!string.IsNullOrEmpty(stored))
                {
                    if (string.IsNullOrEmpty(password) || Hash(password) != stored) throw Com.Fail("密码不正确，无法打开「" + Path.GetFileName(path) + "」");
                    wb.OpenPassword = password;
                }
                var strings = wbPart.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(i => i.InnerText).ToList() ?? new List<string>();
                var styles = wbPart.WorkbookStylesPart?.Stylesheet;
                var customFormats = styles?.NumberingFormats?.Elements<NumberingFormat>().ToDictionary(n => n.NumberFormatId.Value, n => n.FormatCode.Value) ?? new Dictionary<uint, string>();
                var xfs = styles?.CellFormats?.Elements<CellFormat>().ToList() ?? new List<CellFormat>();
                var fonts = styles?.Fonts?.Elements<X.Font>().ToList() ?? new List<X.Font>();
                var fills = styles?.Fills?.Elements<Fill>().ToList() ?? new List<Fill>();
                var borders = styles?.Borders?.Elements<X.Border>().ToList() ?? new List<X.Border>();
                foreach (var sheet in wbPart.Workbook.Sheets.Elements<Sheet>())
                {
                    var ws = wb.AddSheet(sheet.Name);
                    // Both hidden and very-hidden sheets become 0, which is xlSheetHidden, and
                    // SaveXlsx writes every non-visible sheet as hidden, so Excel's very-hidden
                    // state does not survive a load and save.
                    if (sheet.State != null && sheet.State.Value != SheetStateValues.Visible) ws.Visible = (XlSheetVisibility)0;
                    if (!(wbPart.GetPartById(sheet.Id) is WorksheetPart part)) continue;
                    var x = part.Worksheet;
                    foreach (var col in x.Elements<Columns>().SelectMany(c => c.Elements<Column>()))
                        for (uint c = col.Min; c <= col.Max && c <= A1.MaxCols; c++)
                        {
                            if (col.Width != null && col.CustomWidth?.Value == true) ws.ColWidths[(int)c] = Math.Round(col.Width.Value - 0.71, 2);
                            if (col.Hidden?.Value == true) ws.HiddenCols.Add((int)c);
                        }
                    foreach (var row in x.Descendants<Row>())
                    {
                        int r = (int)row.RowIndex.Value;
                        if (row.CustomHeight?.Value == true && row.Height != null) ws.RowHeights[r] = row.Height.Value;
                        if (row.Hidden?.Value == true) ws.HiddenRows.Add(r);
                        foreach (var cell in row.Elements<X.Cell>())
                        {
                            var rect = A1.Parse(cell.CellReference.Value, out _)[0];
                            var d = ws.Make(rect.R1, rect.C1);
                            if (cell.StyleIndex != null && cell.StyleIndex.Value < xfs.Count) ApplyStyle(d, xfs[(int)cell.StyleIndex.Value], customFormats, fonts, fills, borders);
                            string raw = cell.CellValue?.Text;
                            var type = cell.DataType?.Value;
                            if (type == CellValues.SharedString) d.Value = strings[int.Parse(raw, CultureInfo.InvariantCulture)];
                            else if (type == CellValues.InlineString) d.Value = cell.InlineString?.InnerText;
                            else if (type == CellValues.Boolean) d.Value = raw == "1";
                            else if (type == CellValues.String || type == CellValues.Error) d.Value = raw;
                            else if (raw != null) d.Value = double.Parse(raw, CultureInfo.InvariantCulture);
                            if (cell.CellFormula != null) { d.Formula = "=" + cell.CellFormula.Text; d.ArrayFormula = cell.CellFormula.FormulaType?.Value == CellFormulaValues.Array; d.Value = null; }
                        }
                    }
                    foreach (var m in x.Descendants<MergeCell>()) ws.Merges.Add(A1.Parse(m.Reference.Value, out _)[0]);
                    if (x.GetFirstChild<SheetProtection>()?.Sheet?.Value == true) ws.Protect(Contents: true);
                    foreach (var dv in x.Descendants<DataValidation>())
                    {
                        // The alert style, operator and error message of a validation are neither
                        // read here nor written by BuildSheet, so a rule with an operator other
                        // than the file's default comes back changed, unlike in Excel.
                        var v = new Validation_ { Type = dv.Type == null ? 0 : (int)DvType(dv.Type.Value), Formula1 = dv.Formula1?.Text, Formula2 = dv.Formula2?.Text, InputTitle = dv.PromptTitle?.Value ?? "", InputMessage = dv.Prompt?.Value ?? "" };
                        foreach (var rr in dv.SequenceOfReferences.Items.SelectMany(s => A1.Parse(s.Value, out _)))
                            for (int r = rr.R1; r <= rr.R2; r++) for (int c = rr.C1; c <= rr.C2; c++) ws.Make(r, c).Validation = v.Clone();
                    }
                }
                var activeTab = wbPart.Workbook.BookViews?.GetFirstChild<WorkbookView>()?.ActiveTab?.Value ?? 0;
                if (activeTab < wb.SheetList.Count) wb.ActiveSheetInternal = wb.SheetList[(int)activeTab];
            }
        }

        private static readonly (DataValidationValues x, XlDVType t)[] DvTypes =
        {
            (DataValidationValues.Whole, XlDVType.xlValidateWholeNumber), (DataValidationValues.Decimal, XlDVType.xlValidateDecimal), (DataValidationValues.List, XlDVType.xlValidateList),
            (DataValidationValues.Date, XlDVType.xlValidateDate), (DataValidationValues.TextLength, XlDVType.xlValidateTextLength), (DataValidationValues.Custom, XlDVType.xlValidateCustom),
        };
        private static XlDVType DvType(DataValidationValues v) => DvTypes.FirstOrDefault(p => p.x == v).t;

        /// <summary>
        /// Only explicit RGB colors are read: theme, indexed and automatic colors, which Excel
        /// resolves, give null here, so fonts and borders fall back to 0 (black) and fills to none.
        /// </summary>
        private static double? Bgr(ColorType c)
        {
            string argb = c?.Rgb?.Value;
            if (argb == null || argb.Length < 6) return null;
            int rgb = int.Parse(argb.Substring(argb.Length - 6), NumberStyles.HexNumber);
            return ((rgb & 0xFF) << 16) | (rgb & 0xFF00) | ((rgb >> 16) & 0xFF);
        }

        private static string Argb(double bgr)
        {
            int v = (int)bgr;
            return "FF" + (v & 0xFF).ToString("X2") + ((v >> 8) & 0xFF).ToString("X2") + ((v >> 16) & 0xFF).ToString("X2");
        }

        private static void ApplyStyle(CellData d, CellFormat xf, Dictionary<uint, string> custom, List<X.Font> fonts, List<Fill> fills, List<X.Border> borders)
        {
            uint nf = xf.NumberFormatId?.Value ?? 0;
            d.NumberFormat = custom.TryGetValue(nf, out var code) ? code : BuiltInFormats.TryGetValue(nf, out code) ? code : "General";
            if (xf.FontId != null && xf.FontId.Value < fonts.Count)
            {
                var f = fonts[(int)xf.FontId.Value];
                d.Bold = f.Bold != null; d.Italic = f.Italic != null; d.Strikethrough = f.Strike != null;
                // Any underline style, double included, is read as single underline (2).
                d.Underline = f.Underline != null ? 2 : -4142;
                d.Superscript = f.VerticalTextAlignment?.Val?.Value == VerticalAlignmentRunValues.Superscript;
                d.Subscript = f.VerticalTextAlignment?.Val?.Value == VerticalAlignmentRunValues.Subscript;
                if (f.FontSize?.Val != null) d.FontSize = f.FontSize.Val.Value;
                if (f.FontName?.Val != null) d.FontName = f.FontName.Val.Value;
                d.FontColor = Bgr(f.Color) ?? 0;
            }
            if (xf.FillId != null && xf.FillId.Value < fills.Count) d.Fill = Bgr(fills[(int)xf.FillId.Value].PatternFill?.ForegroundColor);
            if (xf.BorderId != null && xf.BorderId.Value < borders.Count)
            {
                var b = borders[(int)xf.BorderId.Value];
                BorderPropertiesType[] edges = { b.LeftBorder, b.TopBorder, b.BottomBorder, b.RightBorder };
                for (int i = 0; i < 4; i++)
                {
                    var st = edges[i]?.Style?.Value;
                    if (st == null || st == BorderStyleValues.None) continue;
                    d.BorderStyle[i] = st == BorderStyleValues.Dashed ? -4115 : st == BorderStyleValues.Dotted ? -4118 : st == BorderStyleValues.Double ? -4119 : 1;
                    d.BorderWeight[i] = st == BorderStyleValues.Medium ? -4138 : st == BorderStyleValues.Thick ? 4 : st == BorderStyleValues.Hair ? 1 : 2;
                    d.BorderColor[i] = Bgr(edges[i].Color) ?? 0;
                }
            }
            var al = xf.Alignment;
            if (al != null)
            {
                if (al.Horizontal != null) d.HAlign = HAligns.FirstOrDefault(p => p.x == al.Horizontal.Value).v;
                if (al.Vertical != null) d.VAlign = VAligns.FirstOrDefault(p => p.x == al.Vertical.Value).v;
                d.Wrap = al.WrapText?.Value == true;
            }
            var pr = xf.Protection;
            if (pr != null) { d.Locked = pr.Locked?.Value ?? true; d.FormulaHidden = pr.Hidden?.Value ?? false; }
            if (d.HAlign == 0) d.HAlign = 1;
            if (d.VAlign == 0) d.VAlign = -4107;
        }

        private static readonly (HorizontalAlignmentValues x, int v)[] HAligns =
        {
            (HorizontalAlignmentValues.General, 1), (HorizontalAlignmentValues.Left, -4131), (HorizontalAlignmentValues.Center, -4108), (HorizontalAlignmentValues.Right, -4152),
            (HorizontalAlignmentValues.Fill, 5), (HorizontalAlignmentValues.Justify, -4130), (HorizontalAlignmentValues.CenterContinuous, 7), (HorizontalAlignmentValues.Distributed, -4117),
        };
        private static readonly (VerticalAlignmentValues x, int v)[] VAligns =
        {
            (VerticalAlignmentValues.Top, -4160), (VerticalAlignmentValues.Center, -4108), (VerticalAlignmentValues.Bottom, -4107),
            (VerticalAlignmentValues.Justify, -4130), (VerticalAlignmentValues.Distributed, -4117),
        };

        /// <summary>Writes the workbook; a workbook read from an xlsx keeps that package's other parts (pictures, cell images, themes).</summary>
        private static void SaveXlsx(Workbook wb, string path)
        {
            var ms = new MemoryStream();
            bool fromXlsx = wb.FullPath != null && File.Exists(wb.FullPath) && FormatOf(wb.FullPath) == XlFileFormat.xlOpenXMLWorkbook && wb.FileFormat == XlFileFormat.xlOpenXMLWorkbook;
            if (fromXlsx) { var src = File.ReadAllBytes(wb.FullPath); ms.Write(src, 0, src.Length); ms.Position = 0; }
            using (var doc = fromXlsx ? SpreadsheetDocument.Open(ms, true) : SpreadsheetDocument.Create(ms, SpreadsheetDocumentType.Workbook))
            {
                var wbPart = doc.WorkbookPart ?? doc.AddWorkbookPart();
                if (wbPart.Workbook == null) wbPart.Workbook = new X.Workbook();
                foreach (var p in wbPart.WorksheetParts.ToList()) wbPart.DeletePart(p);
                if (wbPart.CalculationChainPart != null) wbPart.DeletePart(wbPart.CalculationChainPart);
                if (wbPart.SharedStringTablePart != null) wbPart.DeletePart(wbPart.SharedStringTablePart);
                // Named ranges and other defined names are dropped on every save, and the
                // calculation chain is rebuilt by nothing, whereas Excel keeps the workbook's
                // names.
                wbPart.Workbook.DefinedNames?.Remove();
                wbPart.Workbook.Sheets?.Remove();
                var stylesPart = wbPart.WorkbookStylesPart ?? wbPart.AddNewPart<WorkbookStylesPart>();
                var styles = new StyleBuilder();
                var sheets = new List<Sheet>();
                uint id = 1;
                foreach (var ws in wb.SheetList)
                {
                    var part = wbPart.AddNewPart<WorksheetPart>();
                    part.Worksheet = BuildSheet(ws, styles);
                    sheets.Add(new Sheet { Name = ws.Name, SheetId = id++, Id = wbPart.GetIdOfPart(part), State = ws.Visible == XlSheetVisibility.xlSheetVisible ? null : (EnumValue<SheetStateValues>)SheetStateValues.Hidden });
                }
                var sheetsEl = new X.Sheets(sheets);
                var bookViews = wbPart.Workbook.BookViews ?? new BookViews(new WorkbookView());
                var view = bookViews.GetFirstChild<WorkbookView>() ?? bookViews.AppendChild(new WorkbookView());
                view.ActiveTab = (uint)Math.Max(0, wb.SheetList.IndexOf(wb.ActiveSheetInternal));
                if (wbPart.Workbook.BookViews == null) wbPart.Workbook.InsertAt(bookViews, 0);
                wbPart.Workbook.InsertAfter(sheetsEl, bookViews);
                stylesPart.Stylesheet = styles.Build();

                if (doc.CustomFilePropertiesPart != null) doc.DeletePart(doc.CustomFilePropertiesPart);
                if (wb.OpenPassword.Length > 0)
                {
                    var cp = doc.AddCustomFilePropertiesPart();
                    cp.Properties = new Properties(new CustomDocumentProperty(new VTLPWSTR(Hash(wb.OpenPassword))) { FormatId = "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}", PropertyId = 2, Name = PasswordProperty });
                }
            }
            File.WriteAllBytes(path, ms.ToArray());
        }

        private static X.Worksheet BuildSheet(Worksheet ws, StyleBuilder styles)
        {
            var x = new X.Worksheet();
            var cols = ws.ColWidths.Keys.Union(ws.HiddenCols).OrderBy(c => c).ToList();
            if (cols.Count > 0)
                x.Append(new Columns(cols.Select(c => new Column
                {
                    Min = (uint)c, Max = (uint)c, Width = (ws.ColWidths.TryGetValue(c, out var w) ? w : Worksheet.DefaultColWidth) + 0.71, CustomWidth = true,
                    Hidden = ws.HiddenCols.Contains(c) ? (BooleanValue)true : null,
                })));
            var data = new SheetData();
            var byRow = ws.Store.GroupBy(kv => A1.KeyRow(kv.Key)).ToDictionary(g => g.Key, g => g.OrderBy(kv => A1.KeyCol(kv.Key)).ToList());
            foreach (int r in byRow.Keys.Union(ws.RowHeights.Keys).Union(ws.HiddenRows).OrderBy(r => r))
            {
                var row = new Row { RowIndex = (uint)r };
                if (ws.RowHeights.TryGetValue(r, out var h)) { row.Height = h; row.CustomHeight = true; }
                if (ws.HiddenRows.Contains(r)) row.Hidden = true;
                if (byRow.TryGetValue(r, out var cells))
                    foreach (var kv in cells)
                    {
                        var d = kv.Value;
                        var cell = new X.Cell { CellReference = A1.ColName(A1.KeyCol(kv.Key)) + r };
                        uint s = styles.Index(d);
                        if (s != 0) cell.StyleIndex = s;
                        if (d.Formula != null)
                            cell.CellFormula = new CellFormula(d.Formula.Substring(1)) { FormulaType = d.ArrayFormula ? (EnumValue<CellFormulaValues>)CellFormulaValues.Array : null, Reference = d.ArrayFormula ? cell.CellReference.Value : null };
                        else if (d.Value is string str) { cell.DataType = CellValues.InlineString; cell.InlineString = new InlineString(new Text(str) { Space = SpaceProcessingModeValues.Preserve }); }
                        else if (d.Value is bool b) { cell.DataType = CellValues.Boolean; cell.CellValue = new CellValue(b ? "1" : "0"); }
                        else if (d.Value is double n) cell.CellValue = new CellValue(n.ToString("R", CultureInfo.InvariantCulture));
                        row.Append(cell);
                    }
                data.Append(row);
            }
            x.Append(data);
            if (ws.ProtectContents) x.Append(new SheetProtection { Sheet = true, Objects = true, Scenarios = true });
            if (ws.AutoFilterRect is Rect af) x.Append(new AutoFilter { Reference = A1.Format(af, false, false) });
            if (ws.Merges.Count > 0) x.Append(new MergeCells(ws.Merges.Select(m => new MergeCell { Reference = A1.Format(m, false, false) })) { Count = (uint)ws.Merges.Count });
            var dvs = ws.Store.Where(kv => kv.Value.Validation != null).GroupBy(kv => kv.Value.Validation, new ValidationKey()).ToList();
            if (dvs.Count > 0)
                x.Append(new DataValidations(dvs.Select(g =>
                {
                    var v = g.Key;
                    var dv = new DataValidation
                    {
                        Type = DvTypes.FirstOrDefault(p => (int)p.t == v.Type).x, AllowBlank = v.IgnoreBlank, ShowInputMessage = v.ShowInput,
                        PromptTitle = v.InputTitle, Prompt = v.InputMessage,
                        SequenceOfReferences = new ListValue<StringValue>(g.Select(kv => new StringValue(A1.ColName(A1.KeyCol(kv.Key)) + A1.KeyRow(kv.Key)))),
                    };
                    if (v.Formula1 != null) dv.Formula1 = new Formula1(v.Type == 3 && !v.Formula1.StartsWith("=") ? "\"" + v.Formula1 + "\"" : v.Formula1.TrimStart('='));
                    if (v.Formula2 != null) dv.Formula2 = new Formula2(v.Formula2.TrimStart('='));
                    return dv;
                })) { Count = (uint)dvs.Count });
            return x;
        }

        private sealed class ValidationKey : IEqualityComparer<Validation_>
        {
            private static string K(Validation_ v) => v.Type + "|" + v.AlertStyle + "|" + v.Operator + "|" + v.Formula1 + "|" + v.Formula2 + "|" + v.InputTitle + "|" + v.InputMessage + "|" + v.IgnoreBlank + v.ShowInput;
            public bool Equals(Validation_ a, Validation_ b) => K(a) == K(b);
            public int GetHashCode(Validation_ v) => K(v).GetHashCode();
        }

        /// <summary>Deduplicates fonts, fills, borders, number formats and cell formats into a stylesheet.</summary>
        private sealed class StyleBuilder
        {
            private readonly List<string> _fonts = new List<string>(), _fills = new List<string>(), _borders = new List<string>(), _xfs = new List<string>();
            private readonly Dictionary<string, uint> _numFmts = new Dictionary<string, uint>();
            private readonly List<CellData> _fontSrc = new List<CellData>(), _fillSrc = new List<CellData>(), _borderSrc = new List<CellData>();
            private readonly List<(uint nf, uint font, uint fill, uint border, CellData d)> _xfSrc = new List<(uint, uint, uint, uint, CellData)>();

            public StyleBuilder() { Index(new CellData()); }

            private static uint Add(List<string> keys, List<CellData> src, string key, CellData d)
            {
                int i = keys.IndexOf(key);
                if (i >= 0) return (uint)i;
                keys.Add(key); src?.Add(d);
                return (uint)(keys.Count - 1);
            }

            public uint Index(CellData d)
            {
                var builtIn = BuiltInFormats.FirstOrDefault(p => p.Value == d.NumberFormat);
                uint nf = builtIn.Value != null ? builtIn.Key
                    : _numFmts.TryGetValue(d.NumberFormat, out var id) ? id : _numFmts[d.NumberFormat] = (uint)(164 + _numFmts.Count);
                uint font = Add(_fonts, _fontSrc, $"{d.Bold}{d.Italic}{d.Strikethrough}{d.Underline}{d.Superscript}{d.Subscript}{d.FontName}{d.FontSize}{d.FontColor}", d);
                if (_fills.Count == 0) { _fills.Add("none"); _fillSrc.Add(null); _fills.Add("gray125"); _fillSrc.Add(null); }
                uint fill = d.Fill == null ? 0 : Add(_fills, _fillSrc, "f" + d.Fill, d);
                uint border = Add(_borders, _borderSrc, string.Join(",", d.BorderStyle) + string.Join(",", d.BorderWeight) + string.Join(",", d.BorderColor), d);
                string key = $"{nf}|{font}|{fill}|{border}|{d.HAlign}|{d.VAlign}|{d.Wrap}|{d.Locked}|{d.FormulaHidden}";
                int i = _xfs.IndexOf(key);
                if (i >= 0) return (uint)i;
                _xfs.Add(key); _xfSrc.Add((nf, font, fill, border, d));
                return (uint)(_xfs.Count - 1);
            }

            private static BorderStyleValues Style(int line, int weight)
                => line == 0 ? BorderStyleValues.None : line == -4115 ? BorderStyleValues.Dashed : line == -4118 ? BorderStyleValues.Dotted : line == -4119 ? BorderStyleValues.Double
                 : weight == -4138 ? BorderStyleValues.Medium : weight == 4 ? BorderStyleValues.Thick : weight == 1 ? BorderStyleValues.Hair : BorderStyleValues.Thin;

            public Stylesheet Build()
            {
                var ss = new Stylesheet();
                if (_numFmts.Count > 0) ss.Append(new NumberingFormats(_numFmts.Select(p => new NumberingFormat { NumberFormatId = p.Value, FormatCode = p.Key })) { Count = (uint)_numFmts.Count });
                ss.Append(new Fonts(_fontSrc.Select(d =>
                {
                    var f = new X.Font();
                    if (d.Bold) f.Append(new Bold());
                    if (d.Italic) f.Append(new Italic());
                    if (d.Strikethrough) f.Append(new Strike());
                    if (d.Underline != -4142) f.Append(new Underline());
                    if (d.Superscript || d.Subscript) f.Append(new VerticalTextAlignment { Val = d.Superscript ? VerticalAlignmentRunValues.Superscript : VerticalAlignmentRunValues.Subscript });
                    f.Append(new FontSize { Val = d.FontSize });
                    f.Append(new X.Color { Rgb = Argb(d.FontColor) });
                    f.Append(new FontName { Val = d.FontName });
                    return f;
                })) { Count = (uint)_fontSrc.Count });
                ss.Append(new Fills(_fillSrc.Select((d, i) => i == 0 ? new Fill(new PatternFill { PatternType = PatternValues.None })
                    : i == 1 ? new Fill(new PatternFill { PatternType = PatternValues.Gray125 })
                    : new Fill(new PatternFill(new ForegroundColor { Rgb = Argb(d.Fill.Value) }) { PatternType = PatternValues.Solid }))) { Count = (uint)_fillSrc.Count });
                ss.Append(new X.Borders(_borderSrc.Select(d =>
                {
                    BorderPropertiesType Edge(BorderPropertiesType e, int i)
                    {
                        if (d.BorderStyle[i] != 0) { e.Style = Style(d.BorderStyle[i], d.BorderWeight[i]); e.Append(new X.Color { Rgb = Argb(d.BorderColor[i]) }); }
                        return e;
                    }
                    return new X.Border(Edge(new LeftBorder(), 0), Edge(new RightBorder(), 3), Edge(new TopBorder(), 1), Edge(new BottomBorder(), 2), new DiagonalBorder());
                })) { Count = (uint)_borderSrc.Count });
                ss.Append(new CellStyleFormats(new CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }) { Count = 1 });
                ss.Append(new CellFormats(_xfSrc.Select(x =>
                {
                    var xf = new CellFormat { NumberFormatId = x.nf, FontId = x.font, FillId = x.fill, BorderId = x.border, FormatId = 0, ApplyNumberFormat = x.nf != 0 };
                    var d = x.d;
                    if (d.HAlign != 1 || d.VAlign != -4107 || d.Wrap)
                        xf.Append(new Alignment
                        {
                            Horizontal = d.HAlign == 1 ? null : (EnumValue<HorizontalAlignmentValues>)HAligns.FirstOrDefault(p => p.v == d.HAlign).x,
                            Vertical = d.VAlign == -4107 ? null : (EnumValue<VerticalAlignmentValues>)VAligns.FirstOrDefault(p => p.v == d.VAlign).x,
                            WrapText = d.Wrap ? (BooleanValue)true : null,
                        });
                    if (!d.Locked || d.FormulaHidden) xf.Append(new Protection { Locked = d.Locked, Hidden = d.FormulaHidden });
                    return xf;
                })) { Count = (uint)_xfSrc.Count });
                return ss;
            }
        }

        // ---------------- PDF and printing ----------------

        private sealed class FileFontResolver : IFontResolver
        {
            private static readonly Lazy<byte[]> Face = new Lazy<byte[]>(() =>
            {
                var dirs = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d));
                var files = dirs.SelectMany(d => Directory.EnumerateFiles(d, "*.ttf", SearchOption.AllDirectories)).ToList();
                string pick = files.FirstOrDefault(f => Path.GetFileName(f).IndexOf("Fallback", StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(f).IndexOf("CJK", StringComparison.OrdinalIgnoreCase) >= 0 || Path.GetFileName(f).StartsWith("simhei", StringComparison.OrdinalIgnoreCase))
                    ?? files.FirstOrDefault(f => Path.GetFileName(f).Equals("DejaVuSans.ttf", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).Equals("arial.ttf", StringComparison.OrdinalIgnoreCase))
                    ?? files.FirstOrDefault() ?? throw Com.Fail("找不到可用于 PDF 的 TrueType 字体");
                return File.ReadAllBytes(pick);
            });
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) => new FontResolverInfo("face", isBold, isItalic);
            public byte[] GetFont(string faceName) => Face.Value;
        }

        /// <summary>Renders each sheet's used range as a grid of cell texts on A4 pages (landscape per the sheet's page setup).</summary>
        public static void WritePdf(IList<Worksheet> sheets, string path)
        {
            try
            {
                if (GlobalFontSettings.FontResolver == null) GlobalFontSettings.FontResolver = new FileFontResolver();
                // Excel's PDF export keeps cell formatting and page setup; this stub draws only
                // cell text in one system TrueType face, bold or regular, at 0.8 of the font size,
                // with fill colors and light-gray gridlines, ignoring borders, italics, font
                // colors and fonts chosen per cell.
                var pdf = new PdfDocument();
                foreach (var ws in sheets)
                {
                    var u = ws.UsedRange.A;
                    double scale = Convert.ToDouble(ws.PageSetup.Zoom ?? 100) / 100.0;
                    int r = u.R1;
                    do
                    {
                        var page = pdf.AddPage();
                        page.Size = PdfSharp.PageSize.A4;
                        if (ws.PageSetup.Orientation == XlPageOrientation.xlLandscape) page.Orientation = PdfSharp.PageOrientation.Landscape;
                        using (var g = XGraphics.FromPdfPage(page))
                        {
                            double top = 36, bottom = page.Height.Point - 36;
                            g.ScaleTransform(scale);
                            double y = top / scale;
                            for (bool first = true; r <= u.R2 && (first || (y + ws.RowHeight(r)) * scale <= bottom); r++, first = false)
                            {
                                double rh = ws.RowHeight(r);
                                if (rh <= 0) continue;
                                double x = 36 / scale;
                                // Columns are never split across pages as Excel does: a used range
                                // wider than the page is drawn past its right edge and cut off.
                                for (int c = u.C1; c <= u.C2; c++)
                                {
                                    double cw = Worksheet.WidthPoints(ws.ColWidth(c));
                                    if (cw <= 0) continue;
                                    var d = ws.Get(r, c);
                                    if (d?.Fill is double fill) g.DrawRectangle(new XSolidBrush(XColor.FromArgb(255, (int)fill & 255, ((int)fill >> 8) & 255, ((int)fill >> 16) & 255)), x, y, cw, rh);
                                    g.DrawRectangle(XPens.LightGray, x, y, cw, rh);
                                    string t = d == null ? "" : Values.Display(d);
                                    if (t.Length > 0)
                                    {
                                        var font = new XFont("cell", Math.Max(4, d.FontSize * 0.8), d.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                                        var fmt = d.HAlign == -4108 ? XStringFormats.Center : d.HAlign == -4152 || d.HAlign == 1 && d.Value is double ? XStringFormats.CenterRight : XStringFormats.CenterLeft;
                                        g.DrawString(t, font, XBrushes.Black, new XRect(x + 2, y, cw - 4, rh), fmt);
                                    }
                                    x += cw;
                                }
                                y += rh;
                            }
                        }
                    } while (r <= u.R2);
                }
                if (pdf.PageCount == 0) pdf.AddPage();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                pdf.Save(path);
            }
            catch (Exception ex) when (!(ex is System.Runtime.InteropServices.COMException))
            {
                throw Com.Fail("导出 PDF 失败：" + ex.Message);
            }
        }

        /// <summary>There is no printer here: each job becomes a PDF in the spool folder (or PrToFileName), one copy after another.</summary>
        public static void Print(IList<Worksheet> sheets, int copies, string file)
        {
            if (copies < 1) throw Com.Fail("份数无效");
            var all = Enumerable.Range(0, copies).SelectMany(_ => sheets).ToList();
            string target = file ?? Path.Combine(PrintDir, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + (sheets.FirstOrDefault()?.Book.Name ?? "job") + ".pdf");
            WritePdf(all, target);
        }
    }
}
