// Stand-in for Excel's main window: a plain WinForms grid of the active sheet where cells can be selected, edited, double-clicked and right-clicked.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Excel
{
    internal sealed class ExcelWindow : Form
    {
        /// <summary>
        /// Only the first 200 rows and 52 columns are ever drawn or selectable, while Excel's
        /// window scrolls over the whole sheet.
        /// </summary>
        private const int ShownRows = 200, ShownCols = 52;
        private readonly Application _app;
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 60 };
        private bool _filling;

        public ExcelWindow(Application app)
        {
            _app = app;
            Text = "Excel"; Size = new Size(1000, 700);
            for (int c = 1; c <= ShownCols; c++) _grid.Columns.Add(A1.ColName(c), A1.ColName(c));
            _grid.Rows.Add(ShownRows);
            for (int r = 0; r < ShownRows; r++) _grid.Rows[r].HeaderCell.Value = (r + 1).ToString();
            Controls.Add(_grid);
            _grid.SelectionChanged += (s, e) => { if (!_filling) SelectFromGrid(); };
            _grid.CellEndEdit += (s, e) => { var ws = Sheet; if (ws != null) CellAt(ws, e.RowIndex, e.ColumnIndex).Value2 = _grid[e.ColumnIndex, e.RowIndex].Value; };
            _grid.CellMouseDown += (s, e) =>
            {
                var ws = Sheet;
                if (ws == null || e.RowIndex < 0 || e.ColumnIndex < 0 || e.Button != MouseButtons.Right) return;
                _app.RightClick(CellAt(ws, e.RowIndex, e.ColumnIndex));
            };
            _grid.CellMouseDoubleClick += (s, e) =>
            {
                var ws = Sheet;
                if (ws == null || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (_app.DoubleClick(CellAt(ws, e.RowIndex, e.ColumnIndex))) _grid.EndEdit();
                else _grid.BeginEdit(true);
            };
            // Editing starts only on F2, or on a double-click for which _app.DoubleClick returns
            // false, whereas in Excel typing into a selected cell starts editing.
            _grid.EditMode = DataGridViewEditMode.EditOnF2;
            Refresh();
        }

        private Worksheet Sheet => _app.ActiveWorkbook?.ActiveSheetInternal;
        internal bool Editing => _grid.IsCurrentCellInEditMode;
        private static Range CellAt(Worksheet ws, int gridRow, int gridCol) => new Range(ws, new[] { new Rect(gridRow + 1, gridCol + 1, gridRow + 1, gridCol + 1) });

        public override void Refresh()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)Refresh); return; }
            var ws = Sheet;
            Text = ws == null ? "Excel" : ws.Book.Name + " - " + ws.Name;
            _filling = true;
            try
            {
                for (int r = 0; r < ShownRows; r++)
                    for (int c = 0; c < ShownCols; c++)
                    {
                        var d = ws?.Get(r + 1, c + 1);
                        var cell = _grid[c, r];
                        cell.Value = d == null ? "" : d.Formula ?? Values.Display(d);
                        // Only the fill colour reaches the grid: fonts, borders, alignment, merges
                        // and column widths stored for a cell are not drawn here, as Excel would
                        // draw them.
                        cell.Style.BackColor = d?.Fill is double f ? ColorTranslator.FromOle((int)f) : Color.Empty;
                    }
            }
            finally { _filling = false; }
            PaintConditions(ws);
            ShowSelection();
            base.Refresh();
        }

        /// <summary>Fills the shown cells where an expression conditional format holds for the active cell (CELL("row"), CELL("col")).</summary>
        private void PaintConditions(Worksheet ws)
        {
            if (ws == null) return;
            var active = ws.Selection?.Areas_[0] ?? new Rect(1, 1, 1, 1);
            // Only expression conditions that set a fill are painted, and only through the small
            // grammar of Expr, so cell-value conditions and any other formats a condition sets
            // never show, unlike in Excel.
            foreach (var fc in ws.Conditions.Where(f => f.Type == (int)XlFormatConditionType.xlExpression && f.FillColor != null))
            {
                string g = fc.F1.TrimStart('=').Replace(" ", "").ToUpperInvariant().Replace("CELL(\"ROW\")", active.R1.ToString())
                    .Replace("CELL(\"COL\")", active.C1.ToString());
                foreach (var a in fc.Areas)
                    for (int r = a.R1; r <= Math.Min(a.R2, ShownRows); r++)
                        for (int c = a.C1; c <= Math.Min(a.C2, ShownCols); c++)
                        {
                            string f = g.Replace("ROW()", r.ToString()).Replace("COLUMN()", c.ToString());
                            int i = 0;
                            try { if (Expr(f, ref i) != 0) _grid[c - 1, r - 1].Style.BackColor = ColorTranslator.FromOle((int)fc.FillColor.Value); }
                            catch (Exception) { }
                        }
            }
        }

        // The conditional-format expressions the add-in writes: numbers, + -, = <> < > <= >=, OR, AND, MOD.
        private static double Expr(string s, ref int i)
        {
            double v = Sum(s, ref i);
            foreach (var op in new[] { "<>", "<=", ">=", "=", "<", ">" })
                if (string.CompareOrdinal(s, i, op, 0, op.Length) == 0)
                {
                    i += op.Length;
                    double w = Sum(s, ref i);
                    return (op == "=" ? v == w : op == "<>" ? v != w : op == "<" ? v < w : op == ">" ? v > w : op == "<=" ? v <= w : v >= w) ? 1 : 0;
                }
            return v;
        }

        private static double Sum(string s, ref int i)
        {
            double v = Atom(s, ref i);
            while (i < s.Length && (s[i] == '+' || s[i] == '-')) { char op = s[i++]; double w = Atom(s, ref i); v = op == '+' ? v + w : v - w; }
            return v;
        }

        private static double Atom(string s, ref int i)
        {
            foreach (var fn in new[] { "OR(", "AND(", "MOD(" })
                if (string.CompareOrdinal(s, i, fn, 0, fn.Length) == 0)
                {
                    i += fn.Length;
                    var args = new System.Collections.Generic.List<double> { Expr(s, ref i) };
                    while (s[i] == ',') { i++; args.Add(Expr(s, ref i)); }
                    i++;
                    return fn == "OR(" ? (args.Any(x => x != 0) ? 1 : 0) : fn == "AND(" ? (args.All(x => x != 0) ? 1 : 0) : args[0] - args[1] * Math.Floor(args[0] / args[1]);
                }
            int start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
            return double.Parse(s.Substring(start, i - start), CultureInfo.InvariantCulture);
        }

        public void ShowSelection()
        {
            if (IsDisposed) return;
            if (InvokeRequired) { BeginInvoke((Action)ShowSelection); return; }
            var sel = Sheet?.Selection;
            if (sel == null) return;
            _filling = true;
            try
            {
                _grid.ClearSelection();
                foreach (var a in sel.Areas_)
                    for (int r = a.R1; r <= Math.Min(a.R2, ShownRows); r++)
                        for (int c = a.C1; c <= Math.Min(a.C2, ShownCols); c++) _grid[c - 1, r - 1].Selected = true;
            }
            finally { _filling = false; }
        }

        private void SelectFromGrid()
        {
            var ws = Sheet;
            if (ws == null || _grid.SelectedCells.Count == 0) return;
            int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;
            foreach (DataGridViewCell cell in _grid.SelectedCells)
            {
                r1 = Math.Min(r1, cell.RowIndex + 1); c1 = Math.Min(c1, cell.ColumnIndex + 1);
                r2 = Math.Max(r2, cell.RowIndex + 1); c2 = Math.Max(c2, cell.ColumnIndex + 1);
            }
            ws.Selection = new Range(ws, new[] { new Rect(r1, c1, r2, c2) });
            _app.RaiseSelection(ws, ws.Selection);
        }
    }
}
