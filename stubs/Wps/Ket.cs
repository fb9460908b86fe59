// Stand-in for WPS 表格 automation (Ket.Application): records workbooks, cell values and range formats, and saves them as a text listing.
using System.Collections.Generic;
using System.Linq;

namespace WpsStandIn.Ket
{
    public sealed class Application : App
    {
        public Application() { ActiveWindow = new Window(Workbooks); }

        public Workbooks Workbooks { get; } = new Workbooks();
        public Window ActiveWindow { get; }
    }

    public sealed class Window : Part
    {
        private readonly Workbooks _books;
        internal Window(Workbooks books) { _books = books; }

        // Freezes the active sheet of the newest workbook at its selected cell.
        public bool FreezePanes
        {
            get => Get(false);
            set
            {
                Set(value);
                var ws = _books.Items.Last().Active;
                ws.FreezeAt = value ? ws.Selection : null;
            }
        }
    }

    public sealed class Workbooks : Collection<Workbook> { }

    public sealed class Workbook
    {
        internal readonly List<Worksheet> Sheets = new List<Worksheet>();
        internal Worksheet Active;

        public Workbook()
        {
            Active = new Worksheet(this) { Name = "Sheet1" };
            Sheets.Add(Active);
        }

        public Worksheet Worksheets(int index) => Sheets[index - 1];
        public void SaveAs(string path, int format) => WpsApps.Write(path, "workbook", format == 51 ? "xlsx" : "format " + format, Sheets.SelectMany(s => s.Listing()));
    }

    public sealed class Worksheet : Part
    {
        private const int MaxRow = 1048576, MaxCol = 16384;
        private readonly Workbook _book;
        internal readonly SortedDictionary<long, object> Values = new SortedDictionary<long, object>();
        internal readonly SortedDictionary<long, string> Formats = new SortedDictionary<long, string>();
        internal readonly List<Range> Ranges = new List<Range>();
        internal string Selection = "A1", FreezeAt;

        internal Worksheet(Workbook book) { _book = book; }

        public string Name { get => Get(""); set => Set(value); }
        public Range Cells() => Make("A1:XFD1048576", 1, 1, MaxRow, MaxCol);
        public Range Cells(int row, int column) => Make(Col(column) + row, row, column, row, column);
        public Range Rows(int row) => Make(row + ":" + row, row, 1, row, MaxCol);
        public Range Columns(int column) => Make(Col(column) + ":" + Col(column), 1, column, MaxRow, column);
        public void Activate() => _book.Active = this;

        public Range Range(string address)
        {
            var ends = address.Split(':');
            int r1, c1, r2, c2;
            Parse(ends[0], out r1, out c1);
            Parse(ends[ends.Length - 1], out r2, out c2);
            return Make(address, r1, c1, r2, c2);
        }

        private Range Make(string address, int r1, int c1, int r2, int c2)
        {
            var range = new Range(this, address, r1, c1, r2, c2);
            Ranges.Add(range);
            return range;
        }

        internal static long Key(int row, int col) => (long)row * 100000 + col;

        internal static string Col(int n)
        {
            string s = "";
            for (; n > 0; n = (n - 1) / 26) s = (char)('A' + (n - 1) % 26) + s;
            return s;
        }

        private static void Parse(string cell, out int row, out int col)
        {
            int i = 0;
            col = 0;
            for (; i < cell.Length && char.IsLetter(cell[i]); i++) col = col * 26 + char.ToUpperInvariant(cell[i]) - 'A' + 1;
            row = int.Parse(cell.Substring(i));
        }

        internal IEnumerable<string> Listing()
        {
            yield return "sheet " + Describe() + (FreezeAt != null ? " freeze=" + FreezeAt : "");
            foreach (var kv in Values)
            {
                string format;
                Formats.TryGetValue(kv.Key, out format);
                yield return "  " + Col((int)(kv.Key % 100000)) + kv.Key / 100000 + " = " + Format("", kv.Value)
                    + (format != null ? " format=" + Format("", format) : "");
            }
            foreach (var r in Ranges)
            {
                string styles = Join(r.Describe(), r.Font.Describe("font."), r.Interior.Describe("interior."), r.Borders.Describe("borders."));
                if (styles.Length > 0) yield return "  range " + r.Address + " " + styles;
            }
        }
    }

    public sealed class Range : Part
    {
        private readonly Worksheet _sheet;
        private readonly int _r1, _c1, _r2, _c2;
        internal readonly string Address;

        internal Range(Worksheet sheet, string address, int r1, int c1, int r2, int c2)
        {
            _sheet = sheet; Address = address; _r1 = r1; _c1 = c1; _r2 = r2; _c2 = c2;
        }

        // Value and NumberFormat go to every cell of the range; the other properties are the range's format.
        public object Value
        {
            // Only the first cell is read, and an empty cell gives an empty string, whereas the
            // spreadsheet gives an array for a multi-cell range and an empty value for an empty
            // cell.
            get { object v; return _sheet.Values.TryGetValue(Worksheet.Key(_r1, _c1), out v) ? v : ""; }
            // As the spreadsheet does, a cell not formatted as text "@" turns number-like text such as "38,000" into a number.
            set
            {
                double number;
                foreach (var k in CellKeys())
                    _sheet.Values[k] = value is string s && (!_sheet.Formats.TryGetValue(k, out var f) || f != "@")
                        && double.TryParse(s, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out number)
                        ? number : value;
            }
        }

        public string NumberFormat
        {
            get { string f; return _sheet.Formats.TryGetValue(Worksheet.Key(_r1, _c1), out f) ? f : "General"; }
            set { foreach (var k in CellKeys()) _sheet.Formats[k] = value; }
        }

        public int HorizontalAlignment { get => Get(1); set => Set(value); }
        public bool WrapText { get => Get(false); set => Set(value); }
        public double RowHeight { get => Get(13.5); set => Set(value); }
        public double ColumnWidth { get => Get(8.43); set => Set(value); }
        /// <summary>
        /// Font, Interior and Borders belong to this Range object rather than to its cells, so
        /// another Range over the same cells starts from the defaults, unlike the spreadsheet,
        /// where formats live on the cells.
        /// </summary>
        public Font Font { get; } = new Font(11.0);
        public Interior Interior { get; } = new Interior();
        public Borders Borders { get; } = new Borders();
        public void Merge() => Set(true, "Merged");
        public void Select() => _sheet.Selection = Address;

        private IEnumerable<long> CellKeys()
        {
            for (int r = _r1; r <= _r2; r++)
                for (int c = _c1; c <= _c2; c++) yield return Worksheet.Key(r, c);
        }
    }

    public sealed class Interior : Part
    {
        public int Color { get => Get(16777215); set => Set(value); }
    }

    public sealed class Borders : Part
    {
        public int LineStyle { get => Get(-4142); set => Set(value); }
        public int Weight { get => Get(2); set => Set(value); }
        public int Color { get => Get(0); set => Set(value); }
    }
}
