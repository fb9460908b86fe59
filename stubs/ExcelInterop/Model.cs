// Stand-in for Excel's cell store: rectangles, per-cell data, A1 addresses, value coercion, display text and COM-style failures.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal struct Rect
    {
        public int R1, C1, R2, C2;
        public Rect(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        public int Rows => R2 - R1 + 1;
        public int Cols => C2 - C1 + 1;
        public long Count => (long)Rows * Cols;
        public bool Contains(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        public bool Contains(Rect o) => o.R1 >= R1 && o.R2 <= R2 && o.C1 >= C1 && o.C2 <= C2;
        public bool Intersects(Rect o) => o.R1 <= R2 && o.R2 >= R1 && o.C1 <= C2 && o.C2 >= C1;
        public bool EntireRows => C1 == 1 && C2 == A1.MaxCols;
        public bool EntireCols => R1 == 1 && R2 == A1.MaxRows;
        public override bool Equals(object o) => o is Rect r && r.R1 == R1 && r.C1 == C1 && r.R2 == R2 && r.C2 == C2;
        public override int GetHashCode() => R1 * 31 + C1 * 17 + R2 * 7 + C2;
    }

    internal sealed class Validation_
    {
        public int Type, AlertStyle = 1, Operator = 1;
        public string Formula1, Formula2, InputTitle = "", InputMessage = "";
        public bool IgnoreBlank = true, InCellDropdown = true, ShowInput = true;
        public Validation_ Clone() => (Validation_)MemberwiseClone();
    }

    internal sealed class CellData
    {
        public object Value;          // double, string, bool or null
        public string Formula;        // "=…" when the cell holds a formula
        public bool ArrayFormula;
        public string NumberFormat = "General";
        public bool Bold, Italic, Strikethrough, Superscript, Subscript;
        public int Underline = -4142;
        public string FontName = "等线";
        public double FontSize = 11, FontColor = 0;
        public double? Fill;          // BGR; null = no fill
        public int[] BorderStyle = new int[4], BorderWeight = { 2, 2, 2, 2 };   // left, top, bottom, right
        public double[] BorderColor = new double[4];
        public int HAlign = 1, VAlign = -4107;
        public bool Wrap, Locked = true, FormulaHidden;
        public string Comment, CommentPicture;
        public Validation_ Validation;

        public CellData Clone()
        {
            var c = (CellData)MemberwiseClone();
            c.BorderStyle = (int[])BorderStyle.Clone(); c.BorderWeight = (int[])BorderWeight.Clone(); c.BorderColor = (double[])BorderColor.Clone();
            c.Validation = Validation?.Clone();
            return c;
        }

        public CellData FormatOnly()
        {
            var c = Clone();
            c.Value = null; c.Formula = null; c.ArrayFormula = false; c.Comment = null; c.CommentPicture = null;
            return c;
        }

        public bool HasContent => Value != null || Formula != null;

        public bool IsDefault => !HasContent && Comment == null && Validation == null && NumberFormat == "General" && !Bold && !Italic && !Strikethrough
            && !Superscript && !Subscript && Underline == -4142 && FontName == "等线" && FontSize == 11 && FontColor == 0 && Fill == null
            && Array.TrueForAll(BorderStyle, s => s == 0) && HAlign == 1 && VAlign == -4107 && !Wrap && Locked && !FormulaHidden;
    }

    internal static class A1
    {
        public const int MaxRows = 1048576, MaxCols = 16384;
        private static readonly Regex Part = new Regex(@"^\$?([A-Za-z]{1,3})?\$?(\d{1,7})?$", RegexOptions.Compiled);
        /// <summary>An A1 reference inside a formula: $col, letters, $row, digits.</summary>
        public static readonly Regex Ref = new Regex(@"(?<![A-Za-z_\d!.""])(\$?)([A-Z]{1,3})(\$?)(\d{1,7})(?![\d(A-Za-z_])", RegexOptions.Compiled);

        public static long Key(int r, int c) => ((long)r << 15) | (uint)c;
        public static int KeyRow(long k) => (int)(k >> 15);
        public static int KeyCol(long k) => (int)(k & 0x7FFF);

        public static string ColName(int c)
        {
            var sb = new StringBuilder();
            while (c > 0) { int m = (c - 1) % 26; sb.Insert(0, (char)('A' + m)); c = (c - 1) / 26; }
            return sb.ToString();
        }

        public static int ColNumber(string letters)
        {
            int n = 0;
            foreach (char ch in letters.ToUpperInvariant()) n = n * 26 + (ch - 'A' + 1);
            return n;
        }

        /// <summary>Splits "Sheet1!A1:B2,C3" into its sheet name (or null) and rectangles.</summary>
        public static Rect[] Parse(string address, out string sheet)
        {
            sheet = null;
            if (string.IsNullOrWhiteSpace(address)) throw Com.Fail("无效的引用：空地址");
            var rects = new List<Rect>();
            foreach (string raw in SplitTop(address.Trim()))
            {
                string part = raw.Trim();
                int bang = part.LastIndexOf('!');
                if (bang >= 0)
                {
                    string s = part.Substring(0, bang);
                    if (s.StartsWith("'") && s.EndsWith("'") && s.Length >= 2) s = s.Substring(1, s.Length - 2).Replace("''", "'");
                    int br = s.IndexOf(']');
                    // A workbook part in brackets is cut off without being matched to any open
                    // workbook.
                    if (br >= 0) s = s.Substring(br + 1);
                    sheet = s;
                    part = part.Substring(bang + 1);
                }
                rects.Add(ParseRect(part, address));
            }
            return rects.ToArray();
        }

        private static IEnumerable<string> SplitTop(string s)
        {
            int start = 0; bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\'') quoted = !quoted;
                else if (s[i] == ',' && !quoted) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            yield return s.Substring(start);
        }

        private static Rect ParseRect(string part, string whole)
        {
            string[] ends = part.Split(':');
            if (ends.Length > 2) throw Com.Fail("无效的引用：" + whole);
            var a = ParseEnd(ends[0], whole);
            var b = ends.Length == 2 ? ParseEnd(ends[1], whole) : a;
            if ((a.r == 0) != (b.r == 0) || (a.c == 0) != (b.c == 0) || (ends.Length == 1 && (a.r == 0 || a.c == 0)))
                throw Com.Fail("无效的引用：" + whole);
            int r1 = a.r == 0 ? 1 : a.r, r2 = b.r == 0 ? MaxRows : b.r;
            int c1 = a.c == 0 ? 1 : a.c, c2 = b.c == 0 ? MaxCols : b.c;
            return new Rect(r1, c1, r2, c2);
        }

        private static (int r, int c) ParseEnd(string s, string whole)
        {
            var m = Part.Match(s.Trim());
            // Only A1 pieces pass, so a defined name, which Excel's Range resolves, throws here.
            if (!m.Success || (!m.Groups[1].Success && !m.Groups[2].Success)) throw Com.Fail("无效的引用：" + whole);
            int c = m.Groups[1].Success ? ColNumber(m.Groups[1].Value) : 0;
            int r = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            if (c > MaxCols || r > MaxRows || (m.Groups[2].Success && r < 1)) throw Com.Fail("无效的引用：" + whole);
            return (r, c);
        }

        public static string Format(Rect r, bool rowAbs, bool colAbs)
        {
            string cd = colAbs ? "$" : "", rd = rowAbs ? "$" : "";
            if (r.EntireRows) return rd + r.R1 + ":" + rd + r.R2;
            if (r.EntireCols) return cd + ColName(r.C1) + ":" + cd + ColName(r.C2);
            string first = cd + ColName(r.C1) + rd + r.R1;
            return r.Count == 1 ? first : first + ":" + cd + ColName(r.C2) + rd + r.R2;
        }
    }

    internal static class Com
    {
        public static COMException Fail(string message) => new COMException(message, unchecked((int)0x800A03EC));
        public static bool Given(object o) => o != null && !(o is System.Reflection.Missing);
        public static bool Flag(object o, bool dflt)
        {
            if (!Given(o)) return dflt;
            if (o is bool b) return b;
            if (o is Microsoft.Office.Core.MsoTriState t) return t == Microsoft.Office.Core.MsoTriState.msoTrue;
            return Convert.ToDouble(o, CultureInfo.InvariantCulture) != 0;
        }
    }

    internal static class Values
    {
        private static readonly Regex DateLike = new Regex(@"^(\d{4})[-/](\d{1,2})[-/](\d{1,2})$", RegexOptions.Compiled);

        /// <summary>What Excel stores when a value is entered into a cell of the given format.</summary>
        public static void Enter(CellData cell, object v)
        {
            cell.Formula = null; cell.ArrayFormula = false;
            switch (v)
            {
                case null: cell.Value = null; return;
                case string s:
                    if (s.Length == 0) { cell.Value = null; return; }
                    if (cell.NumberFormat == "@") { cell.Value = s; return; }
                    if (s[0] == '=' && s.Length > 1) { cell.Formula = s; cell.Value = null; return; }
                    if (s[0] == '\'') { cell.Value = s.Substring(1); return; }
                    if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double d)) { cell.Value = d; return; }
                    if (s.EndsWith("%") && double.TryParse(s.TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    { cell.Value = d / 100; if (cell.NumberFormat == "General") cell.NumberFormat = "0%"; return; }
                    if (string.Equals(s, "TRUE", StringComparison.OrdinalIgnoreCase)) { cell.Value = true; return; }
                    if (string.Equals(s, "FALSE", StringComparison.OrdinalIgnoreCase)) { cell.Value = false; return; }
                    // Only year-first dates joined by - or / become date serials; time text and
                    // dates written month-first or day-first stay strings, where Excel would turn
                    // them into numbers.
                    var m = DateLike.Match(s);
                    if (m.Success && DateTime.TryParseExact(m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value, "yyyy-M-d", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                    { cell.Value = dt.ToOADate(); if (cell.NumberFormat == "General") cell.NumberFormat = "yyyy/m/d"; return; }
                    cell.Value = s; return;
                case bool b: cell.Value = cell.NumberFormat == "@" ? (object)(b ? "TRUE" : "FALSE") : b; return;
                case DateTime t: cell.Value = t.ToOADate(); if (cell.NumberFormat == "General") cell.NumberFormat = "yyyy/m/d"; return;
                case char ch: Enter(cell, ch.ToString()); return;
                case DBNull _: cell.Value = null; return;
                default:
                    if (v is IConvertible)
                    {
                        double n = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        cell.Value = cell.NumberFormat == "@" ? (object)n.ToString("R", CultureInfo.InvariantCulture) : n;
                        return;
                    }
                    throw Com.Fail("不支持的单元格值类型：" + v.GetType().Name);
            }
        }

        /// <summary>The text a cell shows under its number format.</summary>
        public static string Display(CellData cell)
        {
            if (cell == null || cell.Value == null) return "";
            switch (cell.Value)
            {
                case string s: return s;
                case bool b: return b ? "TRUE" : "FALSE";
                case double d: return FormatNumber(d, cell.NumberFormat);
            }
            return Convert.ToString(cell.Value, CultureInfo.InvariantCulture);
        }

        private static string DateFormat(string f)
        {
            var sb = new StringBuilder();
            bool hourSeen = false;
            for (int i = 0; i < f.Length;)
            {
                char ch = f[i]; int j = i;
                while (j < f.Length && char.ToLowerInvariant(f[j]) == char.ToLowerInvariant(ch)) j++;
                int n = j - i; char lo = char.ToLowerInvariant(ch);
                if (f.Substring(i).StartsWith("AM/PM", StringComparison.OrdinalIgnoreCase)) { sb.Append("tt"); i += 5; continue; }
                if (lo == 'y') sb.Append(n <= 2 ? "yy" : "yyyy");
                else if (lo == 'd') sb.Append(n == 1 ? "%d" : n == 2 ? "dd" : n == 3 ? "ddd" : "dddd");
                else if (lo == 'h') { sb.Append(n == 1 ? "%H" : "HH"); hourSeen = true; }
                else if (lo == 's') sb.Append(n == 1 ? "%s" : "ss");
                else if (lo == 'm')
                {
                    bool minute = n <= 2 && (hourSeen || f.IndexOf('s', j) >= 0 && f.IndexOf('d', j) < 0 && f.IndexOf('y', j) < 0);
                    sb.Append(minute ? (n == 1 ? "%m" : "mm") : (n == 1 ? "%M" : n == 2 ? "MM" : n == 3 ? "MMM" : "MMMM"));
                    if (minute) hourSeen = false;
                }
                else if (ch == '"') { int e = f.IndexOf('"', i + 1); if (e < 0) e = f.Length - 1; sb.Append('\'').Append(f, i + 1, e - i - 1).Append('\''); i = e + 1; continue; }
                else if (ch == '\\' && i + 1 < f.Length) { sb.Append('\\').Append(f[i + 1]); i += 2; continue; }
                else { for (int k = 0; k < n; k++) sb.Append('\\').Append(ch); }
                i = j;
            }
            return sb.ToString();
        }

        public static string FormatNumber(double d, string fmt)
        {
            if (string.IsNullOrEmpty(fmt) || fmt == "General" || fmt == "@" || fmt == "G/通用格式")
                return d.ToString(Math.Abs(d) >= 1e11 || (d != 0 && Math.Abs(d) < 1e-9) ? "0.#####E+00" : "0.##########", CultureInfo.InvariantCulture);
            // Only the first section of a format counts, so the negative, zero and text sections
            // after ';' are ignored and a negative number keeps its minus sign under the positive
            // pattern, unlike Excel.
            string f = fmt.Split(';')[0];
            string plain = Regex.Replace(f, "\\[[^\\]]*\\]|\"[^\"]*\"|\\\\.", "");
            if (Regex.IsMatch(plain, "[ymdhs]", RegexOptions.IgnoreCase) && !plain.Contains("0") && d > -657435 && d < 2958466)
            {
                var t = DateTime.FromOADate(d);
                try { return t.ToString(DateFormat(Regex.Replace(f, "\\[[^\\]]*\\]", "")), CultureInfo.InvariantCulture); }
                catch (FormatException) { return t.ToString("yyyy/M/d", CultureInfo.InvariantCulture); }
            }
            try
            {
                // Other codes go straight to .NET custom numeric formatting, so Excel codes with
                // no .NET meaning, such as '?' placeholders and fractions, may come out
                // differently or fall back to General.
                string net = f.Replace("_)", "").Replace("_(", "").Replace("*", "");
                net = Regex.Replace(net, "\\[[^\\]]*\\]", "");
                return d.ToString(net, CultureInfo.InvariantCulture);
            }
            catch (FormatException) { return FormatNumber(d, "General"); }
        }
    }
}
