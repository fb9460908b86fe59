// Stand-in for Excel's Range: one or more rectangles on a sheet, reading and writing the in-memory cell store with Excel's value shapes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    internal enum RangeKind { Cells, Rows, Columns }

    /// <summary>Indexed property Range[Cell1, Cell2] of a sheet or of the application (its active sheet).</summary>
    public sealed class RangeAccessor
    {
        private readonly Worksheet _sheet;
        internal RangeAccessor(Worksheet sheet) { _sheet = sheet; }
        public Range this[object Cell1, object Cell2 = null] => _sheet.Resolve(Cell1, Cell2);
    }

    /// <summary>Indexed property Address[RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo]; also usable as the plain address string.</summary>
    public sealed class AddressAccessor
    {
        private readonly Range _r;
        internal AddressAccessor(Range r) { _r = r; }
        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => _r.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);
        public static implicit operator string(AddressAccessor a) => a._r.get_Address();
        public override string ToString() => _r.get_Address();
    }

    /// <summary>Indexed property Offset[RowOffset, ColumnOffset].</summary>
    public sealed class OffsetAccessor
    {
        private readonly Range _r;
        internal OffsetAccessor(Range r) { _r = r; }
        public Range this[object RowOffset = null, object ColumnOffset = null] => _r.get_Offset(RowOffset, ColumnOffset);
    }

    /// <summary>Indexed property Resize[RowSize, ColumnSize].</summary>
    public sealed class ResizeAccessor
    {
        private readonly Range _r;
        internal ResizeAccessor(Range r) { _r = r; }
        public Range this[object RowSize = null, object ColumnSize = null]
        {
            get
            {
                var a = _r.Areas_[0];
                int rows = Com.Given(RowSize) ? Convert.ToInt32(RowSize) : a.Rows, cols = Com.Given(ColumnSize) ? Convert.ToInt32(ColumnSize) : a.Cols;
                if (rows < 1 || cols < 1 || a.R1 + rows - 1 > A1.MaxRows || a.C1 + cols - 1 > A1.MaxCols) throw Com.Fail("Resize 超出工作表范围");
                return new Range(_r.Sheet, new[] { new Rect(a.R1, a.C1, a.R1 + rows - 1, a.C1 + cols - 1) });
            }
        }
    }

    public class Areas : IEnumerable
    {
        private readonly Range _r;
        internal Areas(Range r) { _r = r; }
        public int Count => _r.Areas_.Length;
        public Range this[int Index] => Index >= 1 && Index <= Count ? new Range(_r.Sheet, new[] { _r.Areas_[Index - 1] }) : throw Com.Fail("区域序号越界");
        public IEnumerator GetEnumerator() { for (int i = 1; i <= Count; i++) yield return this[i]; }
    }

    public class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly Rect[] Areas_;
        internal readonly RangeKind Kind;

        internal Range(Worksheet sheet, Rect[] areas, RangeKind kind = RangeKind.Cells)
        {
            if (areas == null || areas.Length == 0) throw Com.Fail("空区域");
            Sheet = sheet; Areas_ = areas; Kind = kind;
        }

        internal Rect A => Areas_[0];
        internal Rect Bounds => new Rect(Areas_.Min(a => a.R1), Areas_.Min(a => a.C1), Areas_.Max(a => a.R2), Areas_.Max(a => a.C2));
        private Application App => Sheet.Application;
        private Range With(params Rect[] rects) => new Range(Sheet, rects);

        // ---- geometry ----
        public Worksheet Worksheet => Sheet;
        public int Row => A.R1;
        public int Column => A.C1;
        public int Count => (int)Math.Min(int.MaxValue, CountLong);
        public dynamic CountLarge => (decimal)CountLong;
        private long CountLong => Kind == RangeKind.Rows ? Areas_.Sum(a => (long)a.Rows) : Kind == RangeKind.Columns ? Areas_.Sum(a => (long)a.Cols) : Areas_.Sum(a => a.Count);
        public Range Cells => new Range(Sheet, Areas_);
        public Range Rows => new Range(Sheet, Areas_, RangeKind.Rows);
        public Range Columns => new Range(Sheet, Areas_, RangeKind.Columns);
        public Range EntireRow => new Range(Sheet, Areas_.Select(a => new Rect(a.R1, 1, a.R2, A1.MaxCols)).ToArray(), RangeKind.Rows);
        public Range EntireColumn => new Range(Sheet, Areas_.Select(a => new Rect(1, a.C1, A1.MaxRows, a.C2)).ToArray(), RangeKind.Columns);
        public Areas Areas => new Areas(this);
        public OffsetAccessor Offset => new OffsetAccessor(this);
        public ResizeAccessor Resize => new ResizeAccessor(this);
        public AddressAccessor Address => new AddressAccessor(this);

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = Com.Given(RowOffset) ? Convert.ToInt32(RowOffset) : 0, dc = Com.Given(ColumnOffset) ? Convert.ToInt32(ColumnOffset) : 0;
            var rects = Areas_.Select(a => new Rect(a.R1 + dr, a.C1 + dc, a.R2 + dr, a.C2 + dc)).ToArray();
            if (rects.Any(a => a.R1 < 1 || a.C1 < 1 || a.R2 > A1.MaxRows || a.C2 > A1.MaxCols)) throw Com.Fail("Offset 超出工作表范围");
            return new Range(Sheet, rects, Kind);
        }

        /// <summary>
        /// ReferenceStyle and RelativeTo are not used, so the text is always an A1 address, whereas
        /// Excel gives R1C1 text when asked for that style.
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool ra = Com.Flag(RowAbsolute, true), ca = Com.Flag(ColumnAbsolute, true);
            string s = string.Join(",", Areas_.Select(a => A1.Format(a, ra, ca)));
            if (!Com.Flag(External, false)) return s;
            string prefix = "[" + Sheet.Book.Name + "]" + Sheet.Name;
            return (Regex.IsMatch(prefix, @"^[\w.\[\]\u4e00-\u9fff]+$") ? prefix : "'" + prefix.Replace("'", "''") + "'") + "!" + s;
        }

        /// <summary>Default member Item[RowIndex, ColumnIndex].</summary>
        public dynamic this[object RowIndex, object ColumnIndex = null]
        {
            get => ItemAt(RowIndex, ColumnIndex);
            set => ((Range)ItemAt(RowIndex, ColumnIndex)).Value2 = value;
        }

        private Range ItemAt(object rowIndex, object columnIndex)
        {
            var a = A;
            if (rowIndex is string s)
            {
                if (Kind == RangeKind.Columns && Regex.IsMatch(s, "^[A-Za-z]+(:[A-Za-z]+)?$")) s = s.Contains(":") ? s : s + ":" + s;
                else if (Kind == RangeKind.Rows && Regex.IsMatch(s, @"^\d+(:\d+)?$")) s = s.Contains(":") ? s : s + ":" + s;
                var rel = A1.Parse(s, out _)[0];
                var abs = Kind == RangeKind.Columns ? new Rect(a.R1, rel.C1 + a.C1 - 1, a.R2, rel.C2 + a.C1 - 1)
                        : Kind == RangeKind.Rows ? new Rect(rel.R1 + a.R1 - 1, a.C1, rel.R2 + a.R1 - 1, a.C2)
                        : new Rect(rel.R1 + a.R1 - 1, rel.C1 + a.C1 - 1, rel.R2 + a.R1 - 1, rel.C2 + a.C1 - 1);
                return new Range(Sheet, new[] { abs }, Kind);
            }
            int i = Convert.ToInt32(rowIndex);
            if (Com.Given(columnIndex))
            {
                int c = columnIndex is string cs ? A1.ColNumber(cs) : Convert.ToInt32(columnIndex);
                return Cell(a.R1 + i - 1, a.C1 + c - 1);
            }
            switch (Kind)
            {
                case RangeKind.Rows: return Check(new Range(Sheet, new[] { new Rect(a.R1 + i - 1, a.C1, a.R1 + i - 1, a.C2) }, RangeKind.Rows));
                case RangeKind.Columns: return Check(new Range(Sheet, new[] { new Rect(a.R1, a.C1 + i - 1, a.R2, a.C1 + i - 1) }, RangeKind.Columns));
                default: return Cell(a.R1 + (i - 1) / a.Cols, a.C1 + (i - 1) % a.Cols);
            }
        }

        private Range Cell(int r, int c) => Check(With(new Rect(r, c, r, c)));
        private static Range Check(Range r)
        {
            var a = r.A;
            if (a.R1 < 1 || a.C1 < 1 || a.R2 > A1.MaxRows || a.C2 > A1.MaxCols) throw Com.Fail("引用超出工作表范围");
            return r;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (var a in Areas_)
            {
                if (Kind == RangeKind.Rows) { for (int r = a.R1; r <= a.R2; r++) yield return new Range(Sheet, new[] { new Rect(r, a.C1, r, a.C2) }, RangeKind.Rows); }
                else if (Kind == RangeKind.Columns) { for (int c = a.C1; c <= a.C2; c++) yield return new Range(Sheet, new[] { new Rect(a.R1, c, a.R2, c) }, RangeKind.Columns); }
                else for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) yield return Cell(r, c);
            }
        }

        // ---- per-cell helpers ----
        /// <summary>The areas, with whole rows/columns cut to the sheet's used part (Excel keeps those formats per row/column; the store keeps cells only).</summary>
        internal IEnumerable<Rect> Effective()
        {
            Rect? used = null;
            foreach (var a in Areas_)
            {
                if (!a.EntireRows && !a.EntireCols && a.Count <= 1_000_000) { yield return a; continue; }
                if (used == null) used = Sheet.UsedRange.A;
                var u = used.Value;
                var cut = new Rect(Math.Max(a.R1, u.R1), Math.Max(a.C1, u.C1), Math.Min(a.R2, u.R2), Math.Min(a.C2, u.C2));
                if (Math.Max(a.R1, u.R1) <= Math.Min(a.R2, u.R2) && Math.Max(a.C1, u.C1) <= Math.Min(a.C2, u.C2)) yield return cut;
            }
        }

        internal IEnumerable<(int r, int c)> Positions()
        {
            foreach (var a in Effective()) foreach (var p in Positions1(a)) yield return p;
        }

        /// <summary>The one value every cell shares, or DBNull when they differ (Excel's Null).</summary>
        internal object Uniform(Func<CellData, object> f)
        {
            object first = null; bool has = false;
            foreach (var (r, c) in Positions())
            {
                object v = f(Sheet.Get(r, c) ?? Worksheet.Blank);
                if (!has) { first = v; has = true; }
                else if (!Equals(first, v)) return DBNull.Value;
            }
            return has ? first : f(Worksheet.Blank);
        }

        private static IEnumerable<(int r, int c)> Positions1(Rect a)
        {
            for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) yield return (r, c);
        }

        internal void Edit(Action<CellData> set, bool content = false)
        {
            Sheet.CheckEdit(Areas_);
            foreach (var (r, c) in Positions()) set(Sheet.Make(r, c));
            if (content) App.RaiseChange(Sheet, this);
        }

        private object Read(Func<CellData, object> f)
        {
            return A.Count == 1 ? f(Sheet.Get(A.R1, A.C1) ?? Worksheet.Blank) : BlockAt((d, r, c) => f(d ?? Worksheet.Blank));
        }

        /// <summary>Writes a scalar to every cell, or an array (any lower bounds) cell by cell; a one-row/one-column array repeats, the rest gets #N/A.</summary>
        private void Write(object value, Action<CellData, object> put)
        {
            Sheet.CheckEdit(Areas_);
            if (value is Array arr && !(value is string))
            {
                int rows, cols, r0, c0;
                if (arr.Rank == 2) { rows = arr.GetLength(0); cols = arr.GetLength(1); r0 = arr.GetLowerBound(0); c0 = arr.GetLowerBound(1); }
                else { rows = 1; cols = arr.Length; r0 = 0; c0 = arr.GetLowerBound(0); }
                foreach (var a in Areas_)
                    for (int r = a.R1; r <= a.R2; r++)
                        for (int c = a.C1; c <= a.C2; c++)
                        {
                            int i = r - a.R1, j = c - a.C1;
                            if (rows == 1 && i >= 1) i = 0;
                            if (cols == 1 && j >= 1) j = 0;
                            // Cells past a smaller array receive the text "#N/A" through
                            // Values.Enter, so they hold a string, where Excel fills them with the
                            // #N/A error value.
                            object v = i < rows && j < cols ? (arr.Rank == 2 ? arr.GetValue(r0 + i, c0 + j) : arr.GetValue(c0 + j)) : "#N/A";
                            put(Sheet.Make(r, c), v);
                        }
            }
            else foreach (var (r, c) in Positions()) put(Sheet.Make(r, c), value);
            App.RaiseChange(Sheet, this);
        }

        // ---- values and formulas ----
        public dynamic Value2
        {
            // No formulas are calculated here, so a formula cell reads as null, where Excel
            // returns its computed result.
            get => Read(d => d.Formula != null ? null : d.Value);
            set => Write((object)value, (d, v) => Values.Enter(d, v));
        }

        /// <summary>
        /// RangeValueDataType is ignored and the value is stored exactly as through Value2.
        /// </summary>
        public void set_Value(object RangeValueDataType = null, object value = null) => Value2 = value;

        public dynamic Formula
        {
            get => Read(d => d.Formula ?? ConstantText(d));
            set => Write((object)value, (d, v) => Values.Enter(d, v));
        }

        private static string ConstantText(CellData d) => d.Value == null ? "" : d.Value is bool b ? (b ? "TRUE" : "FALSE") : Convert.ToString(d.Value, CultureInfo.InvariantCulture);

        public dynamic FormulaR1C1
        {
            get { var a = A; return A.Count == 1 ? ToR1C1(Sheet.Get(a.R1, a.C1), a.R1, a.C1) : BlockAt((d, r, c) => ToR1C1(d, r, c)); }
            set
            {
                Sheet.CheckEdit(Areas_);
                foreach (var (r, c) in Positions())
                {
                    object v = value is Array arr ? arr.GetValue(arr.GetLowerBound(0) + r - A.R1, arr.GetLowerBound(1) + c - A.C1) : value;
                    Values.Enter(Sheet.Make(r, c), v is string s && s.StartsWith("=") ? FromR1C1(s, r, c) : v);
                }
                App.RaiseChange(Sheet, this);
            }
        }

        private object[,] BlockAt(Func<CellData, int, int, object> f)
        {
            var a = A;
            var arr = (object[,])Array.CreateInstance(typeof(object), new[] { a.Rows, a.Cols }, new[] { 1, 1 });
            for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) arr[r - a.R1 + 1, c - a.C1 + 1] = f(Sheet.Get(r, c), r, c);
            return arr;
        }

        private static readonly Regex R1C1Ref = new Regex(@"(?<![A-Za-z_\d])R(\[-?\d+\]|\d+)?C(\[-?\d+\]|\d+)?(?![A-Za-z(])", RegexOptions.Compiled);

        private static string ToR1C1(CellData d, int row, int col)
        {
            if (d == null) return "";
            if (d.Formula == null) return ConstantText(d);
            return A1.Ref.Replace(d.Formula, m =>
            {
                int c = A1.ColNumber(m.Groups[2].Value), r = int.Parse(m.Groups[4].Value);
                string rp = m.Groups[3].Value == "$" ? "R" + r : r == row ? "R" : "R[" + (r - row) + "]";
                string cp = m.Groups[1].Value == "$" ? "C" + c : c == col ? "C" : "C[" + (c - col) + "]";
                return rp + cp;
            });
        }

        private static string FromR1C1(string f, int row, int col) => R1C1Ref.Replace(f, m =>
        {
            string R(Group g, int at, out bool abs)
            {
                abs = false;
                if (!g.Success) return at.ToString();
                if (g.Value.StartsWith("[")) return (at + int.Parse(g.Value.Trim('[', ']'))).ToString();
                abs = true; return g.Value;
            }
            string rs = R(m.Groups[1], row, out bool ra), cs = R(m.Groups[2], col, out bool ca);
            return (ca ? "$" : "") + A1.ColName(int.Parse(cs)) + (ra ? "$" : "") + rs;
        });

        public dynamic FormulaArray
        {
            get { var d = Sheet.Get(A.R1, A.C1); return d?.Formula ?? ConstantText(d ?? Worksheet.Blank); }
            set
            {
                string f = Convert.ToString(value);
                // Each cell gets its own copy of the formula with the array flag set, while Excel
                // enters one array formula spanning the whole range.
                Edit(d => { Values.Enter(d, f.StartsWith("=") ? f : "=" + f); d.ArrayFormula = d.Formula != null; }, true);
            }
        }

        public dynamic HasFormula => Uniform(d => d.Formula != null);
        public dynamic HasArray => (Sheet.Get(A.R1, A.C1) ?? Worksheet.Blank).ArrayFormula;

        public dynamic Text
        {
            get
            {
                object t = Uniform(d => Values.Display(d));
                // Differing texts give null here, where Excel's interop gives DBNull; the text is
                // also never turned into #### when the column is too narrow, as it is in Excel.
                return t is DBNull ? null : t;
            }
        }

        public dynamic NumberFormat
        {
            get => Uniform(d => d.NumberFormat);
            set => Write((object)value, (d, v) => d.NumberFormat = Convert.ToString(v) is string s && s.Length > 0 ? s : "General");
        }

        // ---- formats ----
        public Interior Interior => new Interior(this);
        public Font Font => new Font(this);
        public Borders Borders => new Borders(this);

        public dynamic HorizontalAlignment { get => Uniform(d => d.HAlign); set { int v = Convert.ToInt32(value); Edit(d => d.HAlign = v); } }
        public dynamic VerticalAlignment { get => Uniform(d => d.VAlign); set { int v = Convert.ToInt32(value); Edit(d => d.VAlign = v); } }
        public dynamic WrapText { get => Uniform(d => d.Wrap); set { bool v = Convert.ToBoolean(value); Edit(d => d.Wrap = v); } }
        public dynamic Locked { get => Uniform(d => d.Locked); set { bool v = Convert.ToBoolean(value); Edit(d => d.Locked = v); } }
        public dynamic FormulaHidden { get => Uniform(d => d.FormulaHidden); set { bool v = Convert.ToBoolean(value); Edit(d => d.FormulaHidden = v); } }

        // ---- sizes and visibility ----
        private IEnumerable<int> RowIndexes() => Areas_.SelectMany(a => Enumerable.Range(a.R1, a.Rows)).Distinct();
        private IEnumerable<int> ColIndexes() => Areas_.SelectMany(a => Enumerable.Range(a.C1, a.Cols)).Distinct();

        public dynamic ColumnWidth
        {
            get { var w = ColIndexes().Select(c => Sheet.ColWidth(c)).Distinct().Take(2).ToList(); return w.Count == 1 ? (object)w[0] : DBNull.Value; }
            // No edit check runs for widths, heights or hiding, so they change even on a sheet
            // whose contents are protected, unlike Excel, which refuses unless the protection
            // allows formatting them.
            set { double v = Convert.ToDouble(value); if (v < 0 || v > 255) throw Com.Fail("列宽须在 0 到 255 之间"); foreach (int c in ColIndexes()) Sheet.ColWidths[c] = v; }
        }

        public dynamic RowHeight
        {
            get { var h = RowIndexes().Select(r => Sheet.RowHeight(r)).Distinct().Take(2).ToList(); return h.Count == 1 ? (object)h[0] : DBNull.Value; }
            set { double v = Convert.ToDouble(value); if (v < 0 || v > 409) throw Com.Fail("行高须在 0 到 409 之间"); foreach (int r in RowIndexes()) Sheet.RowHeights[r] = v; }
        }

        private bool ColumnWise => Kind == RangeKind.Columns || A.EntireCols && !A.EntireRows;

        public dynamic Hidden
        {
            get
            {
                var set = ColumnWise ? Sheet.HiddenCols : Sheet.HiddenRows;
                var v = (ColumnWise ? ColIndexes() : RowIndexes()).Select(set.Contains).Distinct().Take(2).ToList();
                return v.Count == 1 ? (object)v[0] : DBNull.Value;
            }
            set
            {
                bool h = Convert.ToBoolean(value);
                var set = ColumnWise ? Sheet.HiddenCols : Sheet.HiddenRows;
                foreach (int i in ColumnWise ? ColIndexes() : RowIndexes()) { if (h) set.Add(i); else set.Remove(i); }
            }
        }

        public dynamic Left => Sheet.Left(A.C1);
        public dynamic Top => Sheet.Top(A.R1);
        public dynamic Width { get { double w = 0; for (int c = A.C1; c <= A.C2 && c - A.C1 < 20000; c++) w += Worksheet.WidthPoints(Sheet.ColWidth(c)); return w; } }
        /// <summary>
        /// Height stops after 100000 rows, so a taller area such as a whole column measures short,
        /// where Excel sums every row.
        /// </summary>
        public dynamic Height { get { double h = 0; for (int r = A.R1; r <= A.R2 && r - A.R1 < 100000; r++) h += Sheet.RowHeight(r); return h; } }

        public dynamic AutoFit()
        {
            if (ColumnWise)
            {
                foreach (int c in ColIndexes())
                {
                    double w = 0;
                    foreach (var kv in Sheet.StoredIn(new Rect(A.R1, c, A.R2, c)))
                        w = Math.Max(w, Values.Display(kv.Value).Sum(ch => ch > 0x2E80 ? 2.0 : 1.0) * kv.Value.FontSize / 11.0);
                    Sheet.ColWidths[c] = w == 0 ? Worksheet.DefaultColWidth : Math.Min(255, w + 0.75);
                }
            }
            else
            {
                foreach (int r in RowIndexes())
                {
                    double h = 0;
                    foreach (var kv in Sheet.StoredIn(new Rect(r, A.C1, r, A.C2)))
                    {
                        int lines = Values.Display(kv.Value).Split('\n').Length;
                        if (kv.Value.Wrap)
                        {
                            double chars = Math.Max(1, Sheet.ColWidth(A1.KeyCol(kv.Key)));
                            lines = Math.Max(lines, (int)Math.Ceiling(Values.Display(kv.Value).Sum(ch => ch > 0x2E80 ? 2.0 : 1.0) / chars));
                        }
                        // Row height is line count times font size times 1.3, so two lines at 11
                        // points give 28.6, rather than the height Excel measures from the
                        // rendered font.
                        h = Math.Max(h, lines * kv.Value.FontSize * 1.3);
                    }
                    Sheet.RowHeights[r] = h == 0 ? Worksheet.DefaultRowHeight : Math.Min(409, h);
                }
            }
            return true;
        }

        // ---- merges ----
        public dynamic MergeCells
        {
            get
            {
                int inside = 0, total = 0;
                foreach (var (r, c) in Positions()) { total++; if (Sheet.Merges.Any(m => m.Contains(r, c))) inside++; }
                return inside == 0 ? (object)false : inside == total ? (object)true : DBNull.Value;
            }
            set { if (Convert.ToBoolean(value)) Merge(); else UnMerge(); }
        }

        public dynamic MergeArea
        {
            get
            {
                var m = Sheet.MergeAt(A.R1, A.C1);
                return m.Contains(A) ? With(m) : this;
            }
        }

        public void Merge(object Across = null)
        {
            Sheet.CheckEdit(Areas_);
            foreach (var a in Areas_)
            {
                var rects = Com.Flag(Across, false) ? Enumerable.Range(a.R1, a.Rows).Select(r => new Rect(r, a.C1, r, a.C2)) : new[] { a };
                foreach (var rect in rects)
                {
                    if (rect.Count == 1) continue;
                    var union = rect;
                    foreach (var m in Sheet.Merges.Where(m => m.Intersects(rect)).ToList())
                    { union = new Rect(Math.Min(union.R1, m.R1), Math.Min(union.C1, m.C1), Math.Max(union.R2, m.R2), Math.Max(union.C2, m.C2)); Sheet.Merges.Remove(m); }
                    // Only the top-left value survives a merge.
                    bool first = true;
                    for (int r = union.R1; r <= union.R2; r++)
                        for (int c = union.C1; c <= union.C2; c++)
                        {
                            var d = Sheet.Get(r, c);
                            if (d == null || !d.HasContent) continue;
                            if (first && r == union.R1 && c == union.C1) { first = false; continue; }
                            d.Value = null; d.Formula = null;
                        }
                    Sheet.Merges.Add(union);
                }
            }
        }

        public void UnMerge()
        {
            Sheet.CheckEdit(Areas_);
            Sheet.Merges.RemoveAll(m => Areas_.Any(a => a.Intersects(m)));
        }

        // ---- clearing, inserting, deleting ----
        public dynamic ClearContents()
        {
            Edit(d => { d.Value = null; d.Formula = null; d.ArrayFormula = false; }, true);
            return true;
        }

        public dynamic Clear()
        {
            Sheet.CheckEdit(Areas_);
            foreach (var a in Areas_) foreach (var kv in Sheet.StoredIn(a).ToList()) Sheet.Store.Remove(kv.Key);
            Sheet.Merges.RemoveAll(m => Areas_.Any(a => a.Contains(m)));
            App.RaiseChange(Sheet, this);
            return true;
        }

        /// <summary>Whether an insert or delete of area a moves cells along rows (down/up) rather than columns: whole rows/columns decide, else Shift, else the area's shape.</summary>
        private bool Vertical(Rect a, object shift, int verticalShift)
            => a.EntireRows || Kind == RangeKind.Rows && !a.EntireCols ? true
             : a.EntireCols || Kind == RangeKind.Columns ? false
             : !Com.Given(shift) ? a.Cols >= a.Rows : Convert.ToInt32(shift) == verticalShift;

        public dynamic Insert(object Shift = null, object CopyOrigin = null)
        {
            if (Sheet.ProtectContents) throw Com.Fail("工作表受保护，无法插入");
            // CopyOrigin is never read, while Excel uses it to choose whether inserted cells take
            // their formats from above or left, or from below or right.
            foreach (var a in Areas_.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (Vertical(a, Shift, (int)XlInsertShiftDirection.xlShiftDown)) Sheet.Shift(true, a.R1, a.Rows, a.C1, a.C2);
                else Sheet.Shift(false, a.C1, a.Cols, a.R1, a.R2);
            }
            App.RaiseChange(Sheet, this);
            return true;
        }

        public dynamic Delete(object Shift = null)
        {
            if (Sheet.ProtectContents) throw Com.Fail("工作表受保护，无法删除");
            foreach (var a in Areas_.OrderByDescending(x => x.R1).ThenByDescending(x => x.C1))
            {
                if (Vertical(a, Shift, (int)XlDeleteShiftDirection.xlShiftUp)) Sheet.Shift(true, a.R1, -a.Rows, a.C1, a.C2);
                else Sheet.Shift(false, a.C1, -a.Cols, a.R1, a.R2);
            }
            App.RaiseChange(Sheet, this);
            return true;
        }

        /// <summary>Copies values, formats and merges to Destination (its top-left cell).</summary>
        public dynamic Copy(object Destination = null)
        {
            // The system clipboard is not touched; the range is only kept in App.Clipboard,
            // whereas Excel places the copy on the clipboard.
            if (!(Destination is Range dest)) { App.Clipboard = this; return true; }
            var a = A; var d0 = dest.A;
            var cells = new List<(int, int, CellData)>();
            for (int r = a.R1; r <= a.R2; r++) for (int c = a.C1; c <= a.C2; c++) cells.Add((r - a.R1, c - a.C1, Sheet.Get(r, c)));
            var merges = Sheet.Merges.Where(m => a.Contains(m)).Select(m => new Rect(m.R1 - a.R1 + d0.R1, m.C1 - a.C1 + d0.C1, m.R2 - a.R1 + d0.R1, m.C2 - a.C1 + d0.C1)).ToList();
            var target = new Rect(d0.R1, d0.C1, d0.R1 + a.Rows - 1, d0.C1 + a.Cols - 1);
            dest.Sheet.CheckEdit(new[] { target });
            foreach (var (dr, dc, d) in cells)
            {
                long k = A1.Key(d0.R1 + dr, d0.C1 + dc);
                // Formula text is copied unchanged, while Excel shifts relative references by the
                // distance the cells move.
                if (d == null) dest.Sheet.Store.Remove(k); else dest.Sheet.Store[k] = d.Clone();
            }
            dest.Sheet.Merges.RemoveAll(m => m.Intersects(target));
            dest.Sheet.Merges.AddRange(merges);
            App.RaiseChange(dest.Sheet, new Range(dest.Sheet, new[] { target }));
            return true;
        }

        public dynamic Select()
        {
            Sheet.Book.ActivateSheet(Sheet);
            Sheet.Selection = Cells;
            App.RaiseSelection(Sheet, Sheet.Selection);
            return true;
        }

        /// <summary>Makes the range the active cell: inside the current selection the selection stays, otherwise the range gets selected.</summary>
        public dynamic Activate()
        {
            var sel = Sheet.Selection;
            if (sel == null || Sheet.Book.ActiveSheetInternal != Sheet || !Areas_.All(a => sel.Areas_.Any(s => s.Contains(a)))) return Select();
            Sheet.Book.ActivateSheet(Sheet);
            return true;
        }

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var hits = new List<Rect>();
            foreach (var a in Areas_)
                foreach (var kv in Sheet.StoredIn(a).OrderBy(kv => kv.Key))
                    if (Type == XlCellType.xlCellTypeFormulas && kv.Value.Formula != null)
                        hits.Add(new Rect(A1.KeyRow(kv.Key), A1.KeyCol(kv.Key), A1.KeyRow(kv.Key), A1.KeyCol(kv.Key)));
            if (hits.Count == 0) throw Com.Fail("未找到单元格。");
            return new Range(Sheet, hits.ToArray());
        }

        // ---- comments, validation, conditional formats ----
        public Comment Comment => Sheet.Get(A.R1, A.C1)?.Comment != null ? new Comment(Sheet, A.R1, A.C1) : null;

        public Comment AddComment(object Text = null)
        {
            var d = Sheet.Make(A.R1, A.C1);
            if (d.Comment != null) throw Com.Fail("该单元格已有批注");
            d.Comment = Com.Given(Text) ? Convert.ToString(Text) : "";
            return new Comment(Sheet, A.R1, A.C1);
        }

        public void ClearComments()
        {
            foreach (var a in Areas_) foreach (var kv in Sheet.StoredIn(a)) { kv.Value.Comment = null; kv.Value.CommentPicture = null; }
        }

        public Validation Validation => new Validation(this);
        public FormatConditions FormatConditions => new FormatConditions(this);

        // ---- data tools ----
        public dynamic AutoFilter(object Field = null, object Criteria1 = null, XlAutoFilterOperator Operator = XlAutoFilterOperator.xlAnd, object Criteria2 = null, object VisibleDropDown = null)
        {
            if (Com.Given(Field)) throw Com.Fail("此替身只支持开关自动筛选");
            if (Sheet.AutoFilterRect != null) Sheet.AutoFilterRect = null;
            else Sheet.AutoFilterRect = A.Count == 1 ? Sheet.UsedRange.A : A;
            return true;
        }

        public dynamic Sort(object Key1 = null, XlSortOrder Order1 = XlSortOrder.xlAscending, object Key2 = null, object Type = null, XlSortOrder Order2 = XlSortOrder.xlAscending,
            object Key3 = null, XlSortOrder Order3 = XlSortOrder.xlAscending, XlYesNoGuess Header = XlYesNoGuess.xlNo)
        {
            var a = A;
            Sheet.CheckEdit(Areas_);
            if (Sheet.Merges.Any(m => m.Intersects(a))) throw Com.Fail("此操作要求合并单元格都具有相同大小。");
            // Type is not used, and any Header other than xlYes is treated as no header row, so
            // Excel's guess option is not available here.
            int first = Header == XlYesNoGuess.xlYes ? a.R1 + 1 : a.R1;
            var keys = new List<(int col, bool desc)>();
            void AddKey(object k, XlSortOrder o) { if (k is Range kr) keys.Add((kr.A.C1, o == XlSortOrder.xlDescending)); }
            AddKey(Key1, Order1); AddKey(Key2, Order2); AddKey(Key3, Order3);
            if (keys.Count == 0) keys.Add((a.C1, Order1 == XlSortOrder.xlDescending));
            var rows = Enumerable.Range(first, Math.Max(0, a.R2 - first + 1))
                .Select(r => Enumerable.Range(a.C1, a.Cols).Select(c => Sheet.Get(r, c)).ToArray()).ToList();
            var sorted = rows.Select((cells, i) => (cells, i)).ToList();
            sorted.Sort((x, y) =>
            {
                foreach (var (col, desc) in keys)
                {
                    int cmp = CompareCells(x.cells[col - a.C1], y.cells[col - a.C1], desc);
                    if (cmp != 0) return cmp;
                }
                return x.i.CompareTo(y.i);
            });
            for (int i = 0; i < sorted.Count; i++)
                for (int c = 0; c < a.Cols; c++)
                {
                    long k = A1.Key(first + i, a.C1 + c);
                    var d = sorted[i].cells[c];
                    if (d == null) Sheet.Store.Remove(k); else Sheet.Store[k] = d;
                }
            App.RaiseChange(Sheet, this);
            return true;
        }

        /// <summary>Excel's order: numbers, text, booleans; blanks always last.</summary>
        private static int CompareCells(CellData x, CellData y, bool desc)
        {
            // Formula cells hold no value here, so they sort with the blanks at the end, where
            // Excel sorts them by their calculated results.
            object a = x?.Value, b = y?.Value;
            if (a == null || b == null) return a == null ? (b == null ? 0 : 1) : -1;
            int Rank(object o) => o is double ? 0 : o is string ? 1 : 2;
            int cmp = Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b))
                : a is string sa ? string.Compare(sa, (string)b, StringComparison.CurrentCultureIgnoreCase)
                : ((IComparable)a).CompareTo(b);
            return desc ? -cmp : cmp;
        }

        public void RemoveDuplicates(object Columns = null, XlYesNoGuess Header = XlYesNoGuess.xlNo)
        {
            var a = A;
            Sheet.CheckEdit(Areas_);
            int[] cols = Columns is Array arr ? arr.Cast<object>().Select(Convert.ToInt32).ToArray() : Com.Given(Columns) ? new[] { Convert.ToInt32(Columns) } : Enumerable.Range(1, a.Cols).ToArray();
            if (cols.Length == 0 || cols.Any(c => c < 1 || c > a.Cols)) throw Com.Fail("RemoveDuplicates 的列号超出区域");
            int first = Header == XlYesNoGuess.xlYes ? a.R1 + 1 : a.R1;
            var seen = new HashSet<string>();
            var keep = new List<CellData[]>();
            for (int r = first; r <= a.R2; r++)
            {
                string key = string.Join("\u0001", cols.Select(c => { var v = Sheet.Get(r, a.C1 + c - 1)?.Value; return v == null ? "" : v is string s ? "s" + s.ToUpperInvariant() : "v" + Convert.ToString(v, CultureInfo.InvariantCulture); }));
                if (seen.Add(key)) keep.Add(Enumerable.Range(a.C1, a.Cols).Select(c => Sheet.Get(r, c)).ToArray());
            }
            for (int r = first; r <= a.R2; r++)
                for (int c = 0; c < a.Cols; c++)
                {
                    long k = A1.Key(r, a.C1 + c);
                    var d = r - first < keep.Count ? keep[r - first][c] : null;
                    if (d == null) Sheet.Store.Remove(k); else Sheet.Store[k] = d;
                }
            App.RaiseChange(Sheet, this);
        }

        public bool Replace(object What, object Replacement, object LookAt = null, object SearchOrder = null, object MatchCase = null, object MatchByte = null, object SearchFormat = null, object ReplaceFormat = null)
        {
            string what = Convert.ToString(What), with = Convert.ToString(Replacement) ?? "";
            if (string.IsNullOrEmpty(what)) return false;
            // SearchOrder, MatchByte, SearchFormat and ReplaceFormat are not used here.
            bool whole = Com.Given(LookAt) && Convert.ToInt32(LookAt) == 1;
            var cmp = Com.Flag(MatchCase, false) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            Sheet.CheckEdit(Areas_);
            bool any = false;
            foreach (var a in Areas_)
                foreach (var kv in Sheet.StoredIn(a).ToList())
                {
                    var d = kv.Value;
                    string text = d.Formula ?? (d.Value == null ? null : ConstantText(d));
                    if (text == null) continue;
                    string next = whole ? (string.Equals(text, what, cmp) ? with : text) : Regex.Replace(text, Regex.Escape(what), with.Replace("$", "$$"), cmp == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase);
                    if (next == text) continue;
                    any = true;
                    if (d.Value is string || d.Formula != null) Values.Enter(d, d.NumberFormat == "@" ? next : (object)next);
                    else Values.Enter(d, next);
                }
            if (any) App.RaiseChange(Sheet, this);
            return true;
        }

        public dynamic TextToColumns(object Destination = null, XlTextParsingType DataType = XlTextParsingType.xlDelimited, XlTextQualifier TextQualifier = XlTextQualifier.xlTextQualifierDoubleQuote,
            object ConsecutiveDelimiter = null, object Tab = null, object Semicolon = null, object Comma = null, object Space = null, object Other = null, object OtherChar = null,
            object FieldInfo = null, object DecimalSeparator = null, object ThousandsSeparator = null, object TrailingMinusNumbers = null)
        {
            // Only the delimited form is handled; DataType, TextQualifier, FieldInfo and the
            // separator arguments are not read, so a double quote always groups text and every
            // field converts as General text would, where Excel honours the column types given in
            // FieldInfo.
            var dest = Destination as Range ?? this;
            var delims = new List<char>();
            if (Com.Flag(Tab, false)) delims.Add('\t');
            if (Com.Flag(Semicolon, false)) delims.Add(';');
            if (Com.Flag(Comma, false)) delims.Add(',');
            if (Com.Flag(Space, false)) delims.Add(' ');
            if (Com.Flag(Other, false) && Com.Given(OtherChar) && Convert.ToString(OtherChar).Length > 0) delims.Add(Convert.ToString(OtherChar)[0]);
            bool merge = Com.Flag(ConsecutiveDelimiter, false);
            var a = A;
            var rows = new List<List<string>>();
            for (int r = a.R1; r <= a.R2; r++)
            {
                var d = Sheet.Get(r, a.C1);
                rows.Add(d?.Value == null ? null : SplitFields(ConstantText(d), delims, merge));
            }
            int width = rows.Max(f => f?.Count ?? 0);
            dest.Sheet.CheckEdit(new[] { new Rect(dest.A.R1, dest.A.C1, dest.A.R1 + a.Rows - 1, dest.A.C1 + Math.Max(1, width) - 1) });
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i] == null) continue;
                for (int j = 0; j < rows[i].Count; j++)
                {
                    var cell = dest.Sheet.Make(dest.A.R1 + i, dest.A.C1 + j);
                    Values.Enter(cell, rows[i][j]);
                }
            }
            App.RaiseChange(dest.Sheet, dest);
            return true;
        }

        private static List<string> SplitFields(string s, List<char> delims, bool merge)
        {
            var fields = new List<string>(); var sb = new StringBuilder(); bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch == '"') { if (quoted && i + 1 < s.Length && s[i + 1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; }
                else if (!quoted && delims.Contains(ch))
                {
                    if (!(merge && sb.Length == 0 && fields.Count > 0)) fields.Add(sb.ToString());
                    sb.Clear();
                }
                else sb.Append(ch);
            }
            fields.Add(sb.ToString());
            return fields;
        }

        public override string ToString() => get_Address();
    }
}
