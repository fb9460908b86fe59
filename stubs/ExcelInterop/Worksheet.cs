// Stand-in for Excel's Worksheet: the in-memory cell store of one sheet, with merges, row/column sizes, shifting inserts/deletes, protection and page setup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public interface _Worksheet
    {
        string Name { get; set; }
        Range get_Range(object Cell1, object Cell2 = null);
        void Copy(object Before = null, object After = null);
    }

    public class PageSetup
    {
        public XlPageOrientation Orientation { get; set; } = XlPageOrientation.xlPortrait;
        public dynamic Zoom { get; set; } = 100;
        /// <summary>2 = both sides, -4103 = one side.</summary>
        public int Duplex { get; set; } = -4103;
        public int PagesPerSheet { get; set; } = 1;
    }

    public class Window
    {
        private readonly Application _app;
        internal Window(Application app) { _app = app; }
        private Worksheet Sheet => _app.ActiveWorkbook?.ActiveSheetInternal ?? throw Com.Fail("没有活动窗口");
        public bool FreezePanes
        {
            get => Sheet.FrozenAt != null;
            set { var s = Sheet; s.FrozenAt = value ? (Rect?)(s.Selection?.Areas_[0] ?? new Rect(1, 1, 1, 1)) : null; }
        }
        public int ScrollRow { get => Sheet.ScrollRow; set => Sheet.ScrollRow = Math.Max(1, value); }
        public int ScrollColumn { get => Sheet.ScrollColumn; set => Sheet.ScrollColumn = Math.Max(1, value); }
    }

    public class Worksheet : _Worksheet
    {
        internal static readonly CellData Blank = new CellData();
        internal readonly Dictionary<long, CellData> Store = new Dictionary<long, CellData>();
        internal readonly Dictionary<int, double> RowHeights = new Dictionary<int, double>(), ColWidths = new Dictionary<int, double>();
        internal readonly HashSet<int> HiddenRows = new HashSet<int>(), HiddenCols = new HashSet<int>();
        internal readonly List<Rect> Merges = new List<Rect>();
        internal readonly List<FormatCondition> Conditions = new List<FormatCondition>();
        internal readonly List<ChartObject> Charts = new List<ChartObject>();
        internal Rect? AutoFilterRect, FrozenAt;
        internal Range Selection;
        internal int ScrollRow = 1, ScrollColumn = 1;
        internal string ProtectPassword;
        private string _name;

        internal Worksheet(Workbook book, string name)
        {
            Book = book; _name = name;
            Shapes = new Shapes(this);
        }

        internal Workbook Book { get; set; }
        internal const double DefaultRowHeight = 14.25, DefaultColWidth = 8.38;

        public Application Application => Book.Application;
        public dynamic Parent => Book;
        public string Name
        {
            get => _name;
            set
            {
                if (value == _name) return;
                if (string.IsNullOrWhiteSpace(value) || value.Length > 31 || value.IndexOfAny(new[] { ':', '\\', '/', '?', '*', '[', ']' }) >= 0 || value.StartsWith("'") || value.EndsWith("'"))
                    throw Com.Fail("工作表名称无效：" + value);
                if (Book.SheetList.Any(s => s != this && string.Equals(s._name, value, StringComparison.OrdinalIgnoreCase)))
                    throw Com.Fail("工作表名称已存在：" + value);
                _name = value;
            }
        }
        public int Index => Book.SheetList.IndexOf(this) + 1;
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public Shapes Shapes { get; }
        public PageSetup PageSetup { get; } = new PageSetup();
        public bool ProtectContents { get; private set; }

        public RangeAccessor Range => new RangeAccessor(this);
        public Range get_Range(object Cell1, object Cell2 = null) => Resolve(Cell1, Cell2);
        public Range Cells => new Range(this, new[] { new Rect(1, 1, A1.MaxRows, A1.MaxCols) });
        public Range Rows => new Range(this, new[] { new Rect(1, 1, A1.MaxRows, A1.MaxCols) }, RangeKind.Rows);
        public Range Columns => new Range(this, new[] { new Rect(1, 1, A1.MaxRows, A1.MaxCols) }, RangeKind.Columns);

        public Range UsedRange
        {
            get
            {
                int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
                foreach (var kv in Store)
                {
                    if (kv.Value.IsDefault) continue;
                    int r = A1.KeyRow(kv.Key), c = A1.KeyCol(kv.Key);
                    r1 = Math.Min(r1, r); c1 = Math.Min(c1, c); r2 = Math.Max(r2, r); c2 = Math.Max(c2, c);
                }
                foreach (var m in Merges) { r1 = Math.Min(r1, m.R1); c1 = Math.Min(c1, m.C1); r2 = Math.Max(r2, m.R2); c2 = Math.Max(c2, m.C2); }
                return r2 == 0 ? new Range(this, new[] { new Rect(1, 1, 1, 1) }) : new Range(this, new[] { new Rect(r1, c1, r2, c2) });
            }
        }

        /// <summary>
        /// These four methods ignore Index and always return a new collection, whereas Excel
        /// returns the single object at that index when one is given.
        /// </summary>
        public dynamic ChartObjects(object Index = null) => new ChartObjects(this);
        public dynamic CheckBoxes(object Index = null) => new CheckBoxes(this);
        public dynamic OptionButtons(object Index = null) => new OptionButtons(this);
        public dynamic Buttons(object Index = null) => new Buttons(this);

        public void Activate() => Book.ActivateSheet(this);
        public void Calculate() => Book.Application.RefreshWindow();

        public void Delete()
        {
            if (Book.SheetList.Count(s => s.Visible == XlSheetVisibility.xlSheetVisible) <= 1 && Visible == XlSheetVisibility.xlSheetVisible)
                throw Com.Fail("工作簿至少要包含一张可见工作表");
            Book.RemoveSheet(this);
        }

        public void Copy(object Before = null, object After = null)
        {
            var copy = new Worksheet(Book, "");
            copy.CopyFrom(this);
            Workbook target = (Before as Worksheet)?.Book ?? (After as Worksheet)?.Book;
            if (target == null)
            {
                target = Application.Workbooks.Add();
                copy.Book = target;
                target.InsertSheet(copy, 0);
                target.RemoveSheet(target.SheetList[1]);
            }
            else
            {
                copy.Book = target;
                target.InsertSheet(copy, Com.Given(Before) ? ((Worksheet)Before).Index - 1 : ((Worksheet)After).Index);
            }
            copy._name = target.UniqueName(_name);
            target.ActivateSheet(copy);
        }

        /// <summary>
        /// Moving to another workbook throws here, and so does calling Move with neither Before nor
        /// After. Excel supports both, and the latter moves the sheet into a new workbook.
        /// </summary>
        public void Move(object Before = null, object After = null)
        {
            var anchor = (Com.Given(Before) ? Before : After) as Worksheet ?? throw Com.Fail("Move 需要 Before 或 After");
            if (anchor.Book != Book) throw Com.Fail("不支持跨工作簿移动");
            if (anchor == this) return;
            Book.SheetList.Remove(this);
            Book.SheetList.Insert(Com.Given(Before) ? anchor.Index - 1 : anchor.Index, this);
        }

        /// <summary>
        /// Only Copies and PrToFileName are passed on. The page range, preview, printer,
        /// print-to-file, collate and print-area arguments are ignored.
        /// </summary>
        public void PrintOut(object From = null, object To = null, object Copies = null, object Preview = null, object ActivePrinter = null,
            object PrintToFile = null, object Collate = null, object PrToFileName = null, object IgnorePrintAreas = null)
            => FileIo.Print(new[] { this }, Com.Given(Copies) ? Convert.ToInt32(Copies) : 1, Com.Given(PrToFileName) ? (string)PrToFileName : null);

        /// <summary>
        /// Only Password and Contents are used. The drawing-object, scenario, user-interface-only
        /// and all Allow arguments are ignored, unlike Excel, which applies each of them.
        /// </summary>
        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null,
            object AllowFormattingCells = null, object AllowFormattingColumns = null, object AllowFormattingRows = null, object AllowInsertingColumns = null,
            object AllowInsertingRows = null, object AllowInsertingHyperlinks = null, object AllowDeletingColumns = null, object AllowDeletingRows = null,
            object AllowSorting = null, object AllowFiltering = null, object AllowUsingPivotTables = null)
        {
            if (ProtectContents) return;
            ProtectContents = Com.Flag(Contents, true);
            ProtectPassword = Com.Given(Password) ? Convert.ToString(Password) : "";
        }

        public void Unprotect(object Password = null)
        {
            if (!ProtectContents) return;
            string given = Com.Given(Password) ? Convert.ToString(Password) : "";
            if (!string.Equals(given, ProtectPassword ?? "", StringComparison.Ordinal)) throw Com.Fail("密码不正确");
            ProtectContents = false; ProtectPassword = null;
        }

        // ---- internal store ----

        internal Range Resolve(object cell1, object cell2)
        {
            Range a = ToRange(cell1);
            if (!Com.Given(cell2)) return a;
            Range b = ToRange(cell2);
            Rect x = a.Bounds, y = b.Bounds;
            return new Range(this, new[] { new Rect(Math.Min(x.R1, y.R1), Math.Min(x.C1, y.C1), Math.Max(x.R2, y.R2), Math.Max(x.C2, y.C2)) });
        }

        private Range ToRange(object o)
        {
            if (o is Range r) return r;
            if (o is string s)
            {
                var rects = A1.Parse(s, out string sheet);
                var ws = sheet == null ? this : Book.SheetList.FirstOrDefault(w => string.Equals(w.Name, sheet, StringComparison.OrdinalIgnoreCase)) ?? throw Com.Fail("找不到工作表：" + sheet);
                return new Range(ws, rects);
            }
            throw Com.Fail("无效的单元格引用");
        }

        internal CellData Get(int r, int c) => Store.TryGetValue(A1.Key(r, c), out var d) ? d : null;
        internal CellData Make(int r, int c)
        {
            long k = A1.Key(r, c);
            if (!Store.TryGetValue(k, out var d)) Store[k] = d = new CellData();
            return d;
        }

        /// <summary>Stored cells inside a rectangle (cheaper of walking the store and walking the rectangle).</summary>
        internal IEnumerable<KeyValuePair<long, CellData>> StoredIn(Rect a)
        {
            if (a.Count > Store.Count * 4L)
            {
                foreach (var kv in Store.ToList())
                    if (a.Contains(A1.KeyRow(kv.Key), A1.KeyCol(kv.Key))) yield return kv;
            }
            else
            {
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        if (Store.TryGetValue(A1.Key(r, c), out var d)) yield return new KeyValuePair<long, CellData>(A1.Key(r, c), d);
            }
        }

        internal void CheckEdit(IEnumerable<Rect> areas)
        {
            if (!ProtectContents) return;
            foreach (var a in areas)
            {
                if (a.Count > Store.Count) throw Com.Fail("工作表受保护，无法更改");
                for (int r = a.R1; r <= a.R2; r++)
                    for (int c = a.C1; c <= a.C2; c++)
                        if ((Get(r, c) ?? Blank).Locked) throw Com.Fail("您试图更改的单元格或图表位于受保护的工作表中。");
            }
        }

        internal Rect MergeAt(int r, int c)
        {
            foreach (var m in Merges) if (m.Contains(r, c)) return m;
            return new Rect(r, c, r, c);
        }

        internal double RowHeight(int r) => HiddenRows.Contains(r) ? 0 : RowHeights.TryGetValue(r, out var h) ? h : DefaultRowHeight;
        internal double ColWidth(int c) => HiddenCols.Contains(c) ? 0 : ColWidths.TryGetValue(c, out var w) ? w : DefaultColWidth;
        internal static double WidthPoints(double chars) => chars <= 0 ? 0 : Math.Round(chars * 7 + 5) * 0.75;
        internal double Left(int c) { double x = 0; for (int i = 1; i < c; i++) x += WidthPoints(ColWidth(i)); return x; }
        internal double Top(int r) { double y = 0; for (int i = 1; i < r; i++) y += RowHeight(i); return y; }

        /// <summary>Inserts (n &gt; 0) or deletes (n &lt; 0) lines along rows or columns at index at, within the cross span lo..hi, shifting everything behind.</summary>
        internal void Shift(bool rows, int at, int n, int lo, int hi)
        {
            int max = rows ? A1.MaxRows : A1.MaxCols;
            int? Map(int x)
            {
                if (x < at) return x;
                // A cell pushed past the last row or column is dropped silently, whereas Excel
                // refuses an insert that would push nonblank cells off the sheet.
                if (n > 0) return x + n <= max ? x + n : (int?)null;
                return x < at - n ? (int?)null : x + n;
            }
            bool InSpan(int cross) => cross >= lo && cross <= hi;

            var moved = new List<KeyValuePair<long, CellData>>();
            foreach (var kv in Store.ToList())
            {
                int r = A1.KeyRow(kv.Key), c = A1.KeyCol(kv.Key);
                int along = rows ? r : c, cross = rows ? c : r;
                if (!InSpan(cross) || along < at) continue;
                Store.Remove(kv.Key);
                int? to = Map(along);
                if (to != null) moved.Add(new KeyValuePair<long, CellData>(rows ? A1.Key(to.Value, c) : A1.Key(r, to.Value), kv.Value));
            }
            foreach (var kv in moved) Store[kv.Key] = kv.Value;

            if (n > 0 && at > 1)
            {
                // New lines take the formats of the line before them (xlFormatFromLeftOrAbove).
                foreach (var kv in StoredIn(rows ? new Rect(at - 1, lo, at - 1, hi) : new Rect(lo, at - 1, hi, at - 1)).ToList())
                {
                    int cross = rows ? A1.KeyCol(kv.Key) : A1.KeyRow(kv.Key);
                    for (int k = 0; k < n && at + k <= max; k++) Store[rows ? A1.Key(at + k, cross) : A1.Key(cross, at + k)] = kv.Value.FormatOnly();
                }
            }

            bool whole = lo == 1 && hi == (rows ? A1.MaxCols : A1.MaxRows);
            if (whole)
            {
                ShiftKeys(rows ? RowHeights : ColWidths, Map);
                var hid = rows ? HiddenRows : HiddenCols;
                var keep = hid.Select(Map).Where(x => x != null).Select(x => x.Value).ToList();
                hid.Clear(); foreach (var x in keep) hid.Add(x);
            }

            Rect? MapRect(Rect m)
            {
                int c1 = rows ? m.C1 : m.R1, c2 = rows ? m.C2 : m.R2;
                if (c1 < lo || c2 > hi) return m;
                int a1 = rows ? m.R1 : m.C1, a2 = rows ? m.R2 : m.C2, b1, b2;
                if (n > 0) { b1 = a1 >= at ? a1 + n : a1; b2 = a2 >= at ? a2 + n : a2; }
                else
                {
                    int d = -n;
                    b1 = a1 < at ? a1 : a1 < at + d ? at : a1 - d;
                    b2 = a2 < at ? a2 : a2 < at + d ? at - 1 : a2 - d;
                    if (b2 < b1) return null;
                }
                b2 = Math.Min(b2, max);
                return rows ? new Rect(b1, m.C1, b2, m.C2) : new Rect(m.R1, b1, m.R2, b2);
            }
            var merges = Merges.Select(MapRect).Where(x => x != null && x.Value.Count > 1).Select(x => x.Value).ToList();
            Merges.Clear(); Merges.AddRange(merges);
            foreach (var fc in Conditions.ToList())
            {
                var areas = fc.Areas.Select(MapRect).Where(x => x != null).Select(x => x.Value).ToArray();
                if (areas.Length == 0) Conditions.Remove(fc); else fc.Areas = areas;
            }
            if (AutoFilterRect != null) AutoFilterRect = MapRect(AutoFilterRect.Value);
            // References are rewritten only for whole-row or whole-column shifts, and only in this
            // sheet's formulas. Excel also updates references after partial-range shifts and in
            // formulas on other sheets.
            if (whole) AdjustFormulas(rows, at, n);
        }

        private static void ShiftKeys(Dictionary<int, double> d, Func<int, int?> map)
        {
            var items = d.ToList(); d.Clear();
            foreach (var kv in items) { int? k = map(kv.Key); if (k != null) d[k.Value] = kv.Value; }
        }

        /// <summary>Moves same-sheet A1 references in formulas past a whole-row/column insert or delete, as Excel does; deleted targets become #REF!.</summary>
        private void AdjustFormulas(bool rows, int at, int n)
        {
            foreach (var cell in Store.Values)
            {
                if (cell.Formula == null) continue;
                cell.Formula = A1.Ref.Replace(cell.Formula, m =>
                {
                    int col = A1.ColNumber(m.Groups[2].Value), row = int.Parse(m.Groups[4].Value);
                    int x = rows ? row : col;
                    if (x >= at)
                    {
                        if (n < 0 && x < at - n) return "#REF!";
                        x += n;
                    }
                    if (rows) row = x; else col = x;
                    return m.Groups[1].Value + A1.ColName(col) + m.Groups[3].Value + row;
                });
            }
        }

        /// <summary>
        /// Charts, frozen panes, selection and protection are not carried over to the copy, whereas
        /// Excel's sheet copy keeps embedded charts and the protection state.
        /// </summary>
        internal void CopyFrom(Worksheet src)
        {
            foreach (var kv in src.Store) Store[kv.Key] = kv.Value.Clone();
            foreach (var kv in src.RowHeights) RowHeights[kv.Key] = kv.Value;
            foreach (var kv in src.ColWidths) ColWidths[kv.Key] = kv.Value;
            HiddenRows.UnionWith(src.HiddenRows); HiddenCols.UnionWith(src.HiddenCols);
            Merges.AddRange(src.Merges);
            foreach (var fc in src.Conditions) Conditions.Add(fc.CloneFor(this));
            AutoFilterRect = src.AutoFilterRect;
            PageSetup.Orientation = src.PageSetup.Orientation; PageSetup.Zoom = src.PageSetup.Zoom;
            PageSetup.Duplex = src.PageSetup.Duplex; PageSetup.PagesPerSheet = src.PageSetup.PagesPerSheet;
            Shapes.CopyFrom(src.Shapes);
        }
    }
}
