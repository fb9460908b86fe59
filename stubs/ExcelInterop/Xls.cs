// Stand-in for Excel's .xls (BIFF8) reading and writing, handed on to NPOI's HSSF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Xls
    {
        /// <summary>
        /// Only values, formulas, number formats, bold, italic, font size and name, wrapping,
        /// merges, row and column sizes, hidden rows and columns, and sheet visibility are read.
        /// Colours, borders, alignment, pictures and protection are not, unlike Excel.
        /// </summary>
        public static void Load(Workbook wb, string path)
        {
            HSSFWorkbook book;
            using (var f = File.OpenRead(path)) book = new HSSFWorkbook(f);
            for (int i = 0; i < book.NumberOfSheets; i++)
            {
                var s = book.GetSheetAt(i);
                var ws = wb.AddSheet(s.SheetName);
                if (book.IsSheetHidden(i)) ws.Visible = 0;
                for (int m = 0; m < s.NumMergedRegions; m++)
                {
                    var g = s.GetMergedRegion(m);
                    ws.Merges.Add(new Rect(g.FirstRow + 1, g.FirstColumn + 1, g.LastRow + 1, g.LastColumn + 1));
                }
                int maxCol = 0;
                for (int r = s.FirstRowNum; r <= s.LastRowNum; r++)
                {
                    var row = s.GetRow(r);
                    if (row == null) continue;
                    if (row.ZeroHeight) ws.HiddenRows.Add(r + 1);
                    if (row.Height != s.DefaultRowHeight) ws.RowHeights[r + 1] = row.HeightInPoints;
                    foreach (var cell in row.Cells)
                    {
                        maxCol = Math.Max(maxCol, cell.ColumnIndex + 1);
                        var d = ws.Make(r + 1, cell.ColumnIndex + 1);
                        var st = cell.CellStyle;
                        d.NumberFormat = st.GetDataFormatString() is string nf && nf.Length > 0 && nf != "General" ? nf : "General";
                        var font = st.GetFont(book);
                        d.Bold = font.IsBold; d.Italic = font.IsItalic; d.FontSize = font.FontHeightInPoints; d.FontName = font.FontName; d.Wrap = st.WrapText;
                        switch (cell.CellType)
                        {
                            case CellType.Formula: d.Formula = "=" + cell.CellFormula; break;
                            case CellType.Numeric: d.Value = cell.NumericCellValue; break;
                            case CellType.Boolean: d.Value = cell.BooleanCellValue; break;
                            case CellType.String: d.Value = cell.StringCellValue.Length == 0 ? null : cell.StringCellValue; break;
                        }
                    }
                }
                for (int c = 0; c < maxCol; c++)
                {
                    if (s.IsColumnHidden(c)) ws.HiddenCols.Add(c + 1);
                    if (s.GetColumnWidth(c) != s.DefaultColumnWidth * 256) ws.ColWidths[c + 1] = Math.Round(s.GetColumnWidth(c) / 256.0, 2);
                }
            }
            if (book.NumberOfSheets > 0) wb.ActiveSheetInternal = wb.SheetList[Math.Min(book.ActiveSheetIndex, wb.SheetList.Count - 1)];
        }

        public static void Save(Workbook wb, string path)
        {
            var book = new HSSFWorkbook();
            var styles = new Dictionary<string, ICellStyle>();
            var format = book.CreateDataFormat();
            foreach (var ws in wb.SheetList)
            {
                var s = book.CreateSheet(ws.Name);
                if (ws.Visible != XlSheetVisibility.xlSheetVisible) book.SetSheetHidden(book.GetSheetIndex(s), SheetState.Hidden);
                foreach (var kv in ws.ColWidths) if (kv.Key <= 256) s.SetColumnWidth(kv.Key - 1, (int)Math.Min(255 * 256, kv.Value * 256));
                foreach (int c in ws.HiddenCols) if (c <= 256) s.SetColumnHidden(c - 1, true);
                foreach (var kv in ws.Store.OrderBy(kv => kv.Key))
                {
                    int r = A1.KeyRow(kv.Key), c = A1.KeyCol(kv.Key);
                    // A cell beyond 65536 rows or 256 columns makes the save fail here, whereas
                    // Excel saving to .xls drops such data after a compatibility warning.
                    if (r > 65536 || c > 256) throw Com.Fail(".xls 最多 65536 行、256 列");
                    var row = s.GetRow(r - 1) ?? s.CreateRow(r - 1);
                    var d = kv.Value;
                    var cell = row.CreateCell(c - 1);
                    string key = d.NumberFormat + "|" + d.Bold + d.Italic + d.FontSize + d.FontName + d.Wrap;
                    if (!styles.TryGetValue(key, out var st))
                    {
                        st = book.CreateCellStyle();
                        st.DataFormat = format.GetFormat(d.NumberFormat);
                        var font = book.CreateFont();
                        font.IsBold = d.Bold; font.IsItalic = d.Italic; font.FontHeightInPoints = d.FontSize; font.FontName = d.FontName;
                        st.SetFont(font); st.WrapText = d.Wrap;
                        styles[key] = st;
                    }
                    cell.CellStyle = st;
                    if (d.Formula != null)
                    {
                        try { cell.SetCellFormula(d.Formula.Substring(1)); }
                        catch (Exception) { cell.SetCellValue(d.Formula); }
                    }
                    else if (d.Value is string str) cell.SetCellValue(str);
                    else if (d.Value is double n) cell.SetCellValue(n);
                    else if (d.Value is bool b) cell.SetCellValue(b);
                }
                foreach (int r in ws.RowHeights.Keys.Union(ws.HiddenRows).Where(r => r <= 65536))
                {
                    var row = s.GetRow(r - 1) ?? s.CreateRow(r - 1);
                    if (ws.RowHeights.TryGetValue(r, out var h)) row.HeightInPoints = (float)h;
                    if (ws.HiddenRows.Contains(r)) row.ZeroHeight = true;
                }
                foreach (var m in ws.Merges.Where(m => m.R2 <= 65536 && m.C2 <= 256)) s.AddMergedRegion(new CellRangeAddress(m.R1 - 1, m.R2 - 1, m.C1 - 1, m.C2 - 1));
            }
            if (wb.ActiveSheetInternal != null) book.SetActiveSheet(wb.SheetList.IndexOf(wb.ActiveSheetInternal));
            using (var f = File.Create(path)) book.Write(f);
        }
    }
}
