/*
 * Lays OCR text boxes out as a grid. Usable boxes are clustered into rows, and the row with the
 * most boxes supplies the column centres. Row and column bounds are built from those centres and
 * widened to cover every box. Each box's text is then appended to the cell found from its row and
 * its centre X, and pixel sizes and fitted font sizes are attached to the layout.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.OCR
{
    /// <summary>
    /// 纯文本框布局：按行聚类，以文字框最多的一行定列，把每个框放入所在行列的格子。
    /// 日期表头排班表（按红色框线构建）交给 <see cref="OcrTableStructurer.Build"/>。
    /// </summary>
    internal static class OcrTableBuilder
    {
        /// <summary>只保留有文字且宽高为正的框。</summary>
        public static List<OcrTextBox> Filter(IList<OcrTextBox> boxes)
        {
            List<OcrTextBox> kept = new List<OcrTextBox>();
            if (boxes == null)
            {
                return kept;
            }

            foreach (OcrTextBox box in boxes)
            {
                // Null entries, whitespace-only text and a zero or negative width or height are
                // all dropped.
                if (box != null && !string.IsNullOrWhiteSpace(box.Text) && box.Width > 0 && box.Height > 0)
                {
                    kept.Add(box);
                }
            }

            return kept;
        }

        public static string[,] Build(List<OcrTextBox> boxes)
        {
            return BuildLayout(boxes).Cells;
        }

        public static OcrTableLayout BuildStructured(List<OcrTextBox> boxes, int imageWidth, int imageHeight, Func<int, int, int, int, double> redRatio)
        {
            return OcrTableStructurer.Build(boxes, imageWidth, imageHeight, redRatio);
        }

        /// <summary>从不返回 null；没有可用文字框时返回空版式。</summary>
        public static OcrTableLayout BuildLayout(List<OcrTextBox> boxes)
        {
            List<OcrTextBox> kept = Filter(boxes);
            if (kept.Count == 0)
            {
                return new OcrTableLayout();
            }

            List<OcrTableStructurer.RowCluster> rows = OcrTableStructurer.ClusterRows(kept);
            // Strict > keeps the first of tied rows: box counts 3, 5, 5 pick the second row.
            OcrTableStructurer.RowCluster widest = rows[0];
            double minX = double.MaxValue, minY = double.MaxValue, maxX = 0, maxY = 0;
            List<double> rowCenters = new List<double>();
            foreach (OcrTableStructurer.RowCluster row in rows)
            {
                rowCenters.Add(row.CenterY);
                if (row.Boxes.Count > widest.Boxes.Count)
                {
                    widest = row;
                }
            }

            foreach (OcrTextBox box in kept)
            {
                minX = Math.Min(minX, box.MinX);
                minY = Math.Min(minY, box.MinY);
                maxX = Math.Max(maxX, box.MaxX);
                maxY = Math.Max(maxY, box.MaxY);
            }

            List<double> columnCenters = new List<double>();
            foreach (OcrTextBox box in widest.Boxes)
            {
                columnCenters.Add(box.CenterX);
            }

            // The column count follows from these bounds, so boxes in rows with fewer or
            // differently placed boxes are mapped into the widest row's columns.
            double[] columnBounds = Span(OcrTableStructurer.BuildBounds(columnCenters, maxX), minX, maxX);
            double[] rowBounds = Span(OcrTableStructurer.BuildBounds(rowCenters, maxY), minY, maxY);
            int rowCount = rows.Count;
            int colCount = columnBounds.Length - 1;
            string[,] cells = new string[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    // Cells start as empty strings rather than null.
                    cells[r, c] = string.Empty;
                }

                // Row clusters hold their boxes in reading order, so text joined in one cell keeps it.
                foreach (OcrTextBox box in rows[r].Boxes)
                {
                    int c = OcrTableStructurer.ColumnIndex(box.CenterX, columnBounds);
                    // Two boxes whose centres fall in one column share the cell, and Append joins
                    // their texts.
                    cells[r, c] = OcrTableStructurer.Append(cells[r, c], box.Text);
                }
            }

            OcrTableLayout layout = new OcrTableLayout { Cells = cells };
            layout.ColumnWidthsPx = Sizes(columnBounds);
            layout.RowHeightsPx = Sizes(rowBounds);
            layout.FontSizesPt = OcrTableStructurer.BuildFontSizes(kept, columnBounds, rowBounds, rowCount, colCount);
            // The estimated sizes from BuildFontSizes are replaced by OcrFontFitter's result,
            // which is given the cell text and the cell sizes.
            layout.FontSizesPt = OcrFontFitter.Fit(cells, layout.Merges, layout.ColumnWidthsPx, layout.RowHeightsPx, layout.FontSizesPt);
            return layout;
        }

        /// <summary>外侧边界放宽到覆盖全部文字框。</summary>
        private static double[] Span(double[] bounds, double min, double max)
        {
            // Changes the array in place: bounds [12, 80, 150] with min 5 and max 160 become [5,
            // 80, 160].
            bounds[0] = Math.Min(bounds[0], min);
            bounds[bounds.Length - 1] = Math.Max(bounds[bounds.Length - 1], max);
            return bounds;
        }

        private static double[] Sizes(double[] bounds)
        {
            double[] sizes = new double[bounds.Length - 1];
            for (int i = 0; i < sizes.Length; i++)
            {
                // Each band is at least MinCellPx, so two nearly equal bounds still give a usable
                // size.
                sizes[i] = Math.Max(OcrTableStructurer.MinCellPx, bounds[i + 1] - bounds[i]);
            }

            return sizes;
        }
    }
}
