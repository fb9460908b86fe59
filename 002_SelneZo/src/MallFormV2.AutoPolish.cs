/*
 * Formats an Excel range in one pass. A plan computed from its cell values supplies minimum column
 * widths, a header guess and whether rows may need wrapping. The method then settles the header
 * row, widens columns, sets bold, wrap, font, centering, header fill, thin borders and row
 * heights, and finally strips borders from trailing blank rows. Each Excel call sits in its own
 * empty catch, so a failing step is skipped and the rest still run. The values array is read once
 * up front and reused for the wrap and emptiness tests.
 */
using System;
using Dratetra.Core.Recipe;

namespace SelneZo
{
    public sealed partial class MallFormV2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Changes only the formatting of target, in place; cell values are read but never written.
        /// </summary>
        private static void ApplyAutoPolish(Microsoft.Office.Interop.Excel.Range target)
        {
            object[,] values = ReadRangeValues(target);
            var plan = AutoPolishPlan.Compute(values);
            // The plan's header guess is only a starting point, and the checks below revise it
            // against the cell directly above the range's first column.
            bool isHeader = plan.HeaderBold;
            if (isHeader && target.Row > 1)
            {
                try
                {
                    object above = target.Worksheet.Cells[target.Row - 1, target.Column].Value2;
                    // A filled cell above (anything but null or an empty string) means the range
                    // continues a table, so its first row is not a header; if the read throws, the
                    // plan's guess stands.
                    if (above != null && (!(above is string s) || s.Length != 0))
                        isHeader = false;
                }
                catch
                {
                }
            }
            // A single-row range becomes a header whenever it starts in row 1 or the cell above is
            // empty, even if the plan said otherwise; if the read fails on a lower row, aboveEmpty
            // stays false.
            if (!isHeader && target.Rows.Count == 1)
            {
                bool aboveEmpty = target.Row <= 1;
                if (!aboveEmpty)
                {
                    try
                    {
                        object headerAbove = target.Worksheet.Cells[target.Row - 1, target.Column].Value2;
                        aboveEmpty = headerAbove == null || (headerAbove is string s && s.Length == 0);
                    }
                    catch
                    {
                    }
                }
                isHeader = aboveEmpty;
            }
            // Only columns present in both the plan and the range are sized.
            int cols = Math.Min(plan.MinColWidths.Length, target.Columns.Count);
            for (int c = 0; c < cols; c++)
            {
                int need = plan.MinColWidths[c];
                if (need > 0)
                {
                    try
                    {
                        dynamic colRef = target.Columns[c + 1];
                        object cw = colRef.ColumnWidth;
                        if (cw is double w && w > 0)
                        {
                            // Widths only grow: want is the largest of the current width,
                            // BaseColWidth, and need plus ColWidthPadding. For example, width 8
                            // with need plus padding of 14 and a smaller BaseColWidth becomes 14,
                            // while a width of 20 is left alone. A non-double or non-positive
                            // width skips the column.
                            double want = Math.Max(Math.Max(w, AutoPolishPlan.BaseColWidth), (double)(need + AutoPolishPlan.ColWidthPadding));
                            if (want > w) colRef.ColumnWidth = want;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            if (isHeader)
            {
                try { target.Rows[1].Font.Bold = true; } catch { }
            }
            if (plan.AutoRowHeight)
            {
                // values is indexed from zero here, so cell (r+1, c+1) is the matching one-based
                // Excel cell; only cells whose text holds a line break get WrapText.
                int rowsN = Math.Min(values.GetLength(0), target.Rows.Count);
                for (int r = 0; r < rowsN; r++)
                {
                    for (int c = 0; c < values.GetLength(1); c++)
                    {
                        if (values[r, c] is string cs && cs.IndexOf('\n') >= 0)
                        {
                            try
                            {
                                target.Cells[r + 1, c + 1].WrapText = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            // Each setting has its own try, so a failure in one does not stop the others.
            try { target.Font.Name = AutoPolishPlan.DefaultFontName; } catch { }
            try { target.Font.Size = AutoPolishPlan.DefaultFontSize; } catch { }
            try
            {
                target.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                target.VerticalAlignment = Microsoft.Office.Interop.Excel.XlVAlign.xlVAlignCenter;
            }
            catch
            {
            }
            if (isHeader)
            {
                try { target.Rows[1].Interior.Color = AutoPolishPlan.HeaderFillColor; } catch { }
            }
            Microsoft.Office.Interop.Excel.XlBordersIndex[] borderEdges = new Microsoft.Office.Interop.Excel.XlBordersIndex[6]
            {
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft,
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop,
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom,
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight,
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical,
                Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal
            };
            // Every outer and inner edge gets a thin continuous line in BorderColor, with each
            // edge tried separately.
            foreach (Microsoft.Office.Interop.Excel.XlBordersIndex whichBorder in borderEdges)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Border border = target.Borders[whichBorder];
                    border.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;
                    border.Weight = Microsoft.Office.Interop.Excel.XlBorderWeight.xlThin;
                    border.Color = AutoPolishPlan.BorderColor;
                }
                catch
                {
                }
            }
            // One try covers the whole loop, so an exception on one row leaves that row and all
            // later rows without the AutoFit and height adjustment.
            try
            {
                for (int r = 1; r <= target.Rows.Count; r++)
                {
                    dynamic rowRef = target.Rows[r];
                    object hv = rowRef.RowHeight;
                    double oldH = hv is double d ? d : 0.0;
                    // Rows with zero or unreadable height are skipped and never passed to AutoFit.
                    if (oldH > 0.0)
                    {
                        rowRef.AutoFit();
                        object hv2 = rowRef.RowHeight;
                        double newH = hv2 is double d2 ? d2 : 0.0;
                        double autoH = Math.Max(AutoPolishPlan.BaseRowHeight, newH + AutoPolishPlan.RowHeightPadding);
                        // Height never shrinks: the row gets the largest of BaseRowHeight, the
                        // fitted height plus RowHeightPadding, and the old height.
                        rowRef.RowHeight = Math.Max(autoH, oldH);
                    }
                }
            }
            catch
            {
            }
            // Trailing blank rows lose their borders, but only when some row below the first holds
            // a value; if every row after the first is blank, the full grid is kept.
            try
            {
                int rowsN = Math.Min(values.GetLength(0), target.Rows.Count);
                int colsN = Math.Min(values.GetLength(1), target.Columns.Count);
                bool noData = true;
                for (int r = 2; r <= rowsN; r++)
                {
                    for (int c = 1; c <= colsN; c++)
                    {
                        object obj = values[r - 1, c - 1];
                        if (obj != null)
                        {
                            string s = obj as string;
                            // A cell counts as filled when it is non-null and not an empty string,
                            // so any non-string value or a string of spaces counts.
                            if (s == null || s.Length != 0)
                            {
                                noData = false;
                                break;
                            }
                        }
                    }
                    if (!noData)
                    {
                        break;
                    }
                }
                if (!noData)
                {
                    // Walks up from the last row, clearing the borders of each wholly blank row
                    // and stopping at the first row with a value. For example, with five rows
                    // where only rows 4 and 5 are blank, rows 5 and 4 are cleared and row 3 keeps
                    // its borders. Row 1 is never cleared.
                    for (int r = rowsN; r >= 2; r--)
                    {
                        bool allEmpty = true;
                        for (int c = 1; c <= colsN; c++)
                        {
                            object obj = values[r - 1, c - 1];
                            if (obj != null)
                            {
                                string s2 = obj as string;
                                if (s2 == null || s2.Length != 0)
                                {
                                    allEmpty = false;
                                    break;
                                }
                            }
                        }
                        if (!allEmpty)
                        {
                            break;
                        }
                        dynamic row = target.Rows[r];
                        Microsoft.Office.Interop.Excel.XlBordersIndex[] rowBorders = new Microsoft.Office.Interop.Excel.XlBordersIndex[6]
                        {
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft,
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop,
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom,
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight,
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideVertical,
                            Microsoft.Office.Interop.Excel.XlBordersIndex.xlInsideHorizontal
                        };
                        foreach (Microsoft.Office.Interop.Excel.XlBordersIndex whichBorder2 in rowBorders)
                        {
                            try
                            {
                                // Each edge is cleared separately, so one failing edge does not
                                // leave the rest in place.
                                row.Borders[whichBorder2].LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlLineStyleNone;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
