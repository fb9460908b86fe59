/*
 * Turns an OCR document plan into a table layout with pixel column widths, fixed row heights,
 * per-cell font sizes, clamped merges and copied low-confidence cells, and separately writes the
 * plan's style and column settings as a flat JSON object. A null plan throws, but a null table,
 * style, cell grid, column list, merge list or low-confidence list is replaced by an empty
 * default. Width calculation finds each column through ColumnAt, while the JSON output walks the
 * columns sorted by their Index.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dratetra.Core;
using Dratetra.Core.Ocr;

namespace Dratetra.OCR
{
    public static class OcrDocPlanAdapter
    {
        public static OcrTableLayout ToLayout(OcrDocPlan plan)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            return ToLayoutCore(plan.Table, plan.Title);
        }

        public static string ToStyleJson(OcrDocPlan plan)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            OcrTablePlan table = plan.Table ?? new OcrTablePlan();
            OcrTableStyle style = table.Style ?? new OcrTableStyle();
            // Null columns are dropped and the rest are ordered by Index, so the column_aligns and
            // column_types lists line up in index order. OrderBy is stable, so columns sharing an
            // Index keep their original relative order.
            List<OcrColumnPlan> columns = SortedColumns(table.Columns);
            List<string> items = new List<string>(12);
            items.Add(StringField("border", style.Border));
            items.Add(StringField("header_bold", style.HeaderBold ? "1" : "0"));
            items.Add(StringField("header_fill", style.HeaderFill));
            items.Add(StringField("font_family", style.FontFamily));
            items.Add(StringField("wrap_text", style.WrapText ? "1" : "0"));
            // Row counts are written as bare JSON numbers with negatives raised to 0, while the
            // boolean flags above are written as the strings "1" and "0".
            items.Add("\"title_rows\":" + Math.Max(0, table.TitleRows).ToString(CultureInfo.InvariantCulture));
            items.Add("\"header_rows\":" + Math.Max(0, table.HeaderRows).ToString(CultureInfo.InvariantCulture));
            items.Add(StringField("number_align", style.NumberAlign));
            items.Add(StringField("date_align", style.DateAlign));
            items.Add(StringField("text_align", style.TextAlign));
            items.Add(StringField("column_aligns", JoinColumn(columns, true)));
            items.Add(StringField("column_types", JoinColumn(columns, false)));
            return "{" + string.Join(",", items) + "}";
        }

        internal static OcrTableLayout ToLayoutCore(OcrTablePlan table, string title)
        {
            table = table ?? new OcrTablePlan();
            string[,] cells = table.Cells ?? new string[0, 0];
            int rows = cells.GetLength(0);
            int cols = cells.GetLength(1);
            int titleRows = Math.Max(0, table.TitleRows);
            OcrTableLayout layout = new OcrTableLayout();
            // Cloning gives the layout its own array, so writing to layout.Cells does not change
            // the plan's grid.
            layout.Cells = (string[,])cells.Clone();
            layout.Title = title ?? "";
            layout.TitleRows = titleRows;
            layout.HeaderRows = Math.Max(0, table.HeaderRows);
            // The layout holds the same style object as the plan, or a fresh default when the plan
            // has none.
            layout.Styles = table.Style ?? new OcrTableStyle();
            layout.ColumnWidthsPx = BuildColumnWidths(table.Columns, cols);
            layout.RowHeightsPx = BuildRowHeights(rows);
            layout.FontSizesPt = BuildFontSizes(rows, cols, titleRows, layout.Styles);
            layout.Merges = BuildMerges(table.Merges, rows, cols);
            layout.LowConfidenceCells = BuildLowConfidenceCells(table.LowConfidenceCells);
            return layout;
        }

        private static double[] BuildColumnWidths(IList<OcrColumnPlan> columns, int colCount)
        {
            double[] widths = new double[colCount];
            if (colCount == 0) return widths;
            // Columns without a positive WidthRatio share 600 px evenly but never drop below 40
            // px: 4 columns give 150 px each, and 20 columns give 30, which is raised to 40.
            int fallbackWidth = Math.Max(40, 600 / colCount);
            for (int c = 0; c < colCount; c++)
            {
                OcrColumnPlan column = ColumnAt(columns, c);
                double ratio = column == null ? 0 : column.WidthRatio;
                // A ratio is taken as a fraction of 600 px: 0.25 gives 150 px, and 0.05 gives 30,
                // which is raised to 40. Widths are not rescaled to sum to 600.
                widths[c] = ratio > 0 ? Math.Max(40, (int)Math.Round(600 * ratio)) : fallbackWidth;
            }
            return widths;
        }

        private static double[] BuildRowHeights(int rowCount)
        {
            double[] heights = new double[rowCount];
            for (int r = 0; r < rowCount; r++) heights[r] = 24;
            return heights;
        }

        private static double[,] BuildFontSizes(int rowCount, int colCount, int titleRows, OcrTableStyle style)
        {
            // Non-positive sizes fall back to 10.5 pt for body cells and 16 pt for title rows.
            double bodyPt = style.FontSizePt > 0 ? style.FontSizePt : 10.5;
            double titlePt = style.TitleFontSizePt > 0 ? style.TitleFontSizePt : 16;
            double[,] sizes = new double[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
            {
                // Only the first titleRows rows get the title size. Header and body rows both use
                // the body size.
                double size = r < titleRows ? titlePt : bodyPt;
                for (int c = 0; c < colCount; c++) sizes[r, c] = size;
            }
            return sizes;
        }

        private static OcrTableMerge[] BuildMerges(IList<OcrMerge> source, int rowCount, int colCount)
        {
            List<OcrTableMerge> output = new List<OcrTableMerge>();
            // An empty grid returns early because the clamp bounds rowCount - 1 or colCount - 1
            // would be -1.
            if (source == null || rowCount == 0 || colCount == 0) return new OcrTableMerge[0];
            foreach (OcrMerge merge in source)
            {
                if (merge == null) continue;
                // Reversed corners are ordered and then clamped into the grid. For example, R1=5
                // and R2=2 in a 4-row table give r1=2 and r2=3.
                int r1 = Clamp(Math.Min(merge.R1, merge.R2), 0, rowCount - 1);
                int r2 = Clamp(Math.Max(merge.R1, merge.R2), 0, rowCount - 1);
                int c1 = Clamp(Math.Min(merge.C1, merge.C2), 0, colCount - 1);
                int c2 = Clamp(Math.Max(merge.C1, merge.C2), 0, colCount - 1);
                output.Add(new OcrTableMerge(r1, r2, c1, c2));
            }
            return output.ToArray();
        }

        private static OcrLowConfidenceCell[] BuildLowConfidenceCells(IList<OcrLowConfidenceCell> source)
        {
            if (source == null) return new OcrLowConfidenceCell[0];
            List<OcrLowConfidenceCell> output = new List<OcrLowConfidenceCell>();
            foreach (OcrLowConfidenceCell cell in source)
            {
                if (cell == null) continue;
                // Each entry is copied into a new instance, so the layout does not share cell
                // objects with the plan. Row and column values are not checked against the grid.
                output.Add(new OcrLowConfidenceCell { R = cell.R, C = cell.C, Confidence = cell.Confidence });
            }
            return output.ToArray();
        }

        internal static OcrColumnPlan ColumnAt(IList<OcrColumnPlan> columns, int col)
        {
            // A column whose Index equals col is preferred. Only when none matches is the list
            // position used, so with Indexes {2, 0}, col 0 returns the second entry and col 1
            // returns the entry at position 1.
            if (columns == null || columns.Count == 0) return null;
            foreach (OcrColumnPlan column in columns)
            {
                if (column != null && column.Index == col) return column;
            }
            if (col >= columns.Count) return null;
            return columns[col];
        }

        private static List<OcrColumnPlan> SortedColumns(IList<OcrColumnPlan> columns)
        {
            List<OcrColumnPlan> list = new List<OcrColumnPlan>();
            if (columns != null)
            {
                foreach (OcrColumnPlan column in columns)
                {
                    if (column != null) list.Add(column);
                }
            }
            return list.OrderBy(c => c.Index).ToList();
        }

        private static string JoinColumn(List<OcrColumnPlan> columns, bool align)
        {
            string[] values = new string[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                string value = align ? columns[i].Align : columns[i].Type;
                // Null values become empty strings, so the joined text still has one slot per
                // column between the | separators.
                values[i] = value ?? "";
            }
            return string.Join("|", values);
        }

        private static string StringField(string key, string value)
        {
            // The value is escaped through JsonLite.Esc and always written as a JSON string.
            return "\"" + key + "\":\"" + JsonLite.Esc(value ?? "") + "\"";
        }

        private static int Clamp(int value, int min, int max)
        {
            // The result stays within [min, max] only when min <= max, which BuildMerges ensures
            // by returning early on an empty grid.
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
