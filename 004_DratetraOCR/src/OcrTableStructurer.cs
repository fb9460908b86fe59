/*
 * Turns a loose set of OCR text boxes from a shift-roster image into a grid of cell strings, with
 * merged ranges, pixel column widths, row heights and font sizes. Build works from box coordinates
 * alone and takes an optional red-pixel callback. BuildWithImage reads the image's pixels for
 * vertical rule lines, yellow date bands and horizontal label rules, and returns null when any
 * check fails. Both follow the same path: filter and cluster boxes into rows, find the date header
 * row, turn sorted centres into midpoint boundaries, drop each box into the cell under its centre,
 * merge label runs, mark crosses or red cells as ❌, then size fonts and pass them to
 * OcrFontFitter. Both lay rows out as caption rows, then the header row, then one row per key
 * code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dratetra.OCR
{
    /// <summary>
    /// 基于坐标将散乱的 OCR 文本框归入表格网格。
    ///
    /// 排班表结构固定：日期标题行是“X日”标签，左侧是线路/责任人/助记码栏，助记码栏逐行一个编码。
    /// </summary>
    internal static class OcrTableStructurer
    {
        /// <summary>同一行的判定容差：相对中位高度。偏大容易把相邻栏目串到一起。</summary>
        private const double RowToleranceRatio = 0.7;

        /// <summary>日期标题横跨判定：日期最大间距占图宽的比例。</summary>
        private const double DateSpanRatio = 0.35;

        /// <summary>线路名栏的填充率上限；也用作横向格线的像素比例下限。</summary>
        private const double LabelColumnMaxFill = 0.6;

        /// <summary>判定某格红色块的红色像素占比阈值。</summary>
        private const double RedRatioThreshold = 0.02;

        /// <summary>OCR 框高（像素）近似汉字字号（磅）的换算系数。</summary>
        private const double PxToPt = 0.75;

        /// <summary>字号下界（磅）。</summary>
        private const double MinFontPt = 8.0;

        /// <summary>字号上界（磅）：避免极少数大框过度放大。</summary>
        private const double MaxFontPt = 48.0;

        /// <summary>列宽/行高的最小值（像素）。</summary>
        internal const double MinCellPx = 8.0;

        /// <summary>
        /// Columns come from the centres of the non-date header boxes left of the dates plus the
        /// date labels' centres. Data rows come from clustering the boxes in the key column.
        /// redRatio receives a cell rectangle as (x0, y0, x1, y1) and returns its red-pixel
        /// fraction; passing null skips red detection. Returns null when there are too few boxes or
        /// rows, when no header or key column is found, or when the image size is not positive.
        /// </summary>
        public static OcrTableLayout Build(IList<OcrTextBox> boxes, int imageWidth, int imageHeight, Func<int, int, int, int, double> redRatio)
        {
            // The filtered list is the only box set used from here on; fewer than three boxes
            // cannot form a caption, header and data row.
            List<OcrTextBox> kept = OcrTableBuilder.Filter(boxes);
            if (kept.Count < 3 || imageWidth <= 0 || imageHeight <= 0)
            {
                return null;
            }

            // Clusters come back sorted by centre Y, so the later loops see rows top to bottom.
            List<RowCluster> rows = ClusterRows(kept);
            if (rows.Count < 3)
            {
                return null;
            }

            // The header is the row with the most labels of the form number plus 日 whose centres
            // span at least 35% of the image width.
            DateHeader header = FindDateHeader(rows, imageWidth);
            if (header == null)
            {
                return null;
            }

            RowCluster headerRow = header.Row;
            List<OcrTextBox> dates = header.Dates;
            // FindDateHeader sorts the dates by CenterX, so dates[0] is the leftmost date and
            // everything left of it is a left-side column heading.
            List<OcrTextBox> leftHeaders = new List<OcrTextBox>();
            foreach (OcrTextBox box in headerRow.Boxes)
            {
                if (!IsDateLabel(box.Text) && box.CenterX < dates[0].CenterX)
                {
                    leftHeaders.Add(box);
                }
            }

            // Sorting by X makes each left heading's index its column index, since the left
            // headings come before the dates.
            leftHeaders.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
            if (leftHeaders.Count < 1)
            {
                return null;
            }

            // Example: left headings at x = 50, 150, 250 and dates at 400, 500 give bounds 0, 100,
            // 200, 325, 450, 550, capped at the image width; each column is the half-open span
            // between neighbouring bounds.
            List<double> columnCenters = new List<double>();
            foreach (OcrTextBox left in leftHeaders)
            {
                columnCenters.Add(left.CenterX);
            }

            foreach (OcrTextBox date in dates)
            {
                columnCenters.Add(date.CenterX);
            }

            // columnBounds has colCount + 1 entries; column c spans columnBounds[c] to
            // columnBounds[c + 1].
            double[] columnBounds = BuildBounds(columnCenters, imageWidth);
            int leftCount = leftHeaders.Count;
            int colCount = leftCount + dates.Count;
            // The key column is the left column holding the most boxes below the header; its row
            // clusters define the data rows, so a negative result means no data rows can be
            // placed.
            int keyColumn = FindKeyColumn(kept, headerRow, columnBounds, leftCount);
            if (keyColumn < 0)
            {
                return null;
            }

            // Each cluster centre in the key column becomes one data row, so the row count follows
            // the number of key codes.
            List<double> keyCenters = ClusterCenters(BoxesInColumn(kept, headerRow, columnBounds, keyColumn));
            if (keyCenters.Count < 1)
            {
                return null;
            }

            // Every row cluster whose centre sits above the header's centre becomes a caption row
            // spanning the full table width.
            List<RowCluster> captionRows = new List<RowCluster>();
            foreach (RowCluster candidate in rows)
            {
                if (candidate.CenterY < headerRow.CenterY)
                {
                    captionRows.Add(candidate);
                }
            }

            captionRows.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
            int headerCaptionCount = captionRows.Count;
            // Example: two caption rows put the date header at row 2 and the first data row at 3;
            // with ten key centres rowCount is 13.
            int dateHeaderRow = headerCaptionCount;
            int firstDataRow = dateHeaderRow + 1;
            int rowCount = firstDataRow + keyCenters.Count;
            List<double> rowCenters = new List<double>();
            foreach (RowCluster caption in captionRows)
            {
                rowCenters.Add(caption.CenterY);
            }

            rowCenters.Add(headerRow.CenterY);
            rowCenters.AddRange(keyCenters);
            // Caption centres lie above the header centre and key centres come from boxes below
            // the header's bottom edge, so the sorted bounds keep the caption, header and data
            // order used for the row indices.
            double[] rowBounds = BuildBounds(rowCenters, imageHeight);
            string[,] cells = new string[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    cells[r, c] = string.Empty;
                }
            }

            // Each caption row's boxes are joined into column 0; the full-width merge added below
            // makes that cell span the row.
            for (int i = 0; i < headerCaptionCount; i++)
            {
                cells[i, 0] = JoinBoxes(captionRows[i].Boxes);
            }

            // Header boxes are placed by their column. Both branches write into the header row, so
            // left headings and date labels share one row.
            foreach (OcrTextBox box in headerRow.Boxes)
            {
                int column = ColumnIndex(box.CenterX, columnBounds);
                if (column < 0)
                {
                    continue;
                }

                if (column < leftCount)
                {
                    cells[headerCaptionCount, column] = Append(cells[headerCaptionCount, column], box.Text);
                }
                else
                {
                    cells[dateHeaderRow, column] = Append(cells[dateHeaderRow, column], box.Text);
                }
            }

            // Boxes whose centre lies at or above the header's lowest edge are left out of the
            // data rows.
            foreach (OcrTextBox box in kept)
            {
                if (box.CenterY <= headerRow.MaxY)
                {
                    continue;
                }

                // DataRowIndex searches only from the first data row on. A box below the last
                // bound lands in the last row, and a box above the first data bound lands in the
                // first data row.
                int row = DataRowIndex(box.CenterY, rowBounds, firstDataRow);
                int column = ColumnIndex(box.CenterX, columnBounds);
                if (row >= firstDataRow && row < rowCount && column >= 0)
                {
                    cells[row, column] = Append(cells[row, column], box.Text);
                }
            }

            // Merges are inclusive (rowStart, rowEnd, colStart, colEnd) ranges, judging by how
            // they are built here.
            List<OcrTableMerge> merges = new List<OcrTableMerge>();
            for (int i = 0; i < headerCaptionCount; i++)
            {
                merges.Add(new OcrTableMerge(i, i, 0, colCount - 1));
            }

            // Left columns other than the key column are treated as sparse label columns. Each
            // label run is stretched down to the row before the next run starts.
            for (int column = 0; column < leftCount; column++)
            {
                if (column == keyColumn)
                {
                    continue;
                }

                List<LabelGroup> groups = CollectLabelGroups(cells, column, firstDataRow, rowCount);
                if (groups == null)
                {
                    continue;
                }

                for (int i = 0; i < groups.Count; i++)
                {
                    // Example: groups starting at rows 3 and 7 with rowCount 12 give merges 3..6
                    // and 7..11. No merge is added when a group already reaches the row before the
                    // next group.
                    int end = i + 1 < groups.Count ? groups[i + 1].Start - 1 : rowCount - 1;
                    if (end > groups[i].End)
                    {
                        merges.Add(new OcrTableMerge(groups[i].Start, end, column, column));
                    }
                }
            }

            // Only date cells are checked. Cells with text become ❌ when that text is a short
            // cross mark. Empty cells become ❌ when the image shows enough red there.
            for (int r = firstDataRow; r < rowCount; r++)
            {
                for (int c = leftCount; c < colCount; c++)
                {
                    if (cells[r, c].Length > 0)
                    {
                        if (IsCrossText(cells[r, c]))
                        {
                            cells[r, c] = "❌";
                        }

                        continue;
                    }

                    // Without a callback, empty cells stay empty.
                    if (redRatio == null)
                    {
                        continue;
                    }

                    // Rounding the left and top edges up and the right and bottom edges down keeps
                    // the sampled rectangle inside the cell; bounds 99.5 and 150.5 give pixels 100
                    // to 150.
                    int x0 = (int)Math.Ceiling(columnBounds[c]);
                    int x1 = (int)Math.Floor(columnBounds[c + 1]);
                    int y0 = (int)Math.Ceiling(rowBounds[r]);
                    int y1 = (int)Math.Floor(rowBounds[r + 1]);
                    // The threshold is 2%, so a 50 by 40 cell needs at least 40 red pixels.
                    if (x1 > x0 && y1 > y0 && redRatio(x0, y0, x1, y1) >= RedRatioThreshold)
                    {
                        cells[r, c] = "❌";
                    }
                }
            }

            // Widths and heights are the bound differences, floored at MinCellPx so collapsed
            // bounds still yield a visible cell.
            OcrTableLayout layout = new OcrTableLayout { Cells = cells, Merges = merges.ToArray() };
            layout.ColumnWidthsPx = new double[colCount];
            for (int c = 0; c < colCount; c++)
            {
                layout.ColumnWidthsPx[c] = Math.Max(MinCellPx, columnBounds[c + 1] - columnBounds[c]);
            }

            layout.RowHeightsPx = new double[rowCount];
            for (int r = 0; r < rowCount; r++)
            {
                layout.RowHeightsPx[r] = Math.Max(MinCellPx, rowBounds[r + 1] - rowBounds[r]);
            }

            // The first pass derives sizes from box heights; OcrFontFitter.Fit then adjusts them
            // against the cell text, merges and cell sizes.
            layout.FontSizesPt = BuildFontSizes(kept, columnBounds, rowBounds, rowCount, colCount);
            layout.FontSizesPt = OcrFontFitter.Fit(cells, layout.Merges, layout.ColumnWidthsPx, layout.RowHeightsPx, layout.FontSizesPt);
            return layout;
        }

        /// <summary>
        /// 基于真实列线和日期标题行构建表格。
        ///
        /// 网格列来自像素列线和日期列的底色带，因为日期边界和助记码栏的位置在每张表中都不固定。
        /// 任何一步无法确认时返回 null，由调用方改用其他路线。
        /// </summary>
        internal static OcrTableLayout BuildWithImage(IList<OcrTextBox> boxes, Mat image)
        {
            // Every early return hands the caller a null layout, not a partial one.
            if (image == null)
            {
                return null;
            }

            List<OcrTextBox> kept = OcrTableBuilder.Filter(boxes);
            if (kept.Count < 3)
            {
                return null;
            }

            List<RowCluster> rows = ClusterRows(kept);
            if (rows.Count < 3)
            {
                return null;
            }

            // This header search counts distinct day numbers, not whole date boxes, and measures
            // the span from the boxes that contain 日.
            DateHeaderInfo header = FindImageDateHeader(rows, image.Width);
            if (header == null)
            {
                return null;
            }

            // Column edges come from the pixels; OCR positions play no part in the column layout
            // on this path.
            ColumnGrid grid = DetectColumnBoundaries(image);
            if (grid == null)
            {
                return null;
            }

            int[] columnBounds = grid.Boundaries;
            int leftCount = grid.LeftCount;
            int colCount = columnBounds.Length - 1;
            int dayCount = colCount - leftCount;
            // At least two left columns and two day columns are required, or the image is not
            // taken for a roster.
            if (leftCount < 2 || dayCount < 2)
            {
                return null;
            }

            // When the distinct day numbers match the number of yellow date columns, they label
            // the columns in ascending order; otherwise the labels are 1日 up to dayCount日.
            string[] dateLabels = BuildDateLabels(header.Numbers, dayCount);
            // columnBounds[leftCount - 1] is the left edge of the key column, so the horizontal
            // rules are looked for only across the label columns before it.
            List<int> labelBands = DetectLabelBands(image, columnBounds[leftCount - 1]);
            List<RowCluster> leftCaptions = new List<RowCluster>();
            foreach (RowCluster candidate in rows)
            {
                if (candidate.CenterY < header.Row.CenterY)
                {
                    leftCaptions.Add(candidate);
                }
            }

            leftCaptions.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
            int captionCount = leftCaptions.Count;
            int dateHeaderRow = captionCount;
            int firstDataRow = captionCount + 1;
            // On this path the key column is always the rightmost left column, the one just before
            // the first date column.
            int keyColumn = leftCount - 1;
            List<OcrTextBox> keyBoxes = new List<OcrTextBox>();
            foreach (OcrTextBox box in kept)
            {
                // Key boxes are those below the header whose centre falls in the key column's
                // half-open x range.
                if (box.CenterY > header.Row.MaxY && box.CenterX >= (double)columnBounds[keyColumn] && box.CenterX < (double)columnBounds[keyColumn + 1])
                {
                    keyBoxes.Add(box);
                }
            }

            // Each code token becomes one data row; a box that OCR read as several stacked codes
            // is split into equal-height slices.
            List<KeyRow> keyRows = SplitKeyRows(keyBoxes);
            if (keyRows.Count == 0)
            {
                return null;
            }

            int rowCount = firstDataRow + keyRows.Count;
            List<double> rowCenters = new List<double>();
            foreach (RowCluster caption in leftCaptions)
            {
                rowCenters.Add(caption.CenterY);
            }

            rowCenters.Add(header.Row.CenterY);
            foreach (KeyRow key in keyRows)
            {
                rowCenters.Add(key.Center);
            }

            // Row centres are captions, then the header, then one centre per key token;
            // BuildBounds sorts them and turns them into rowCount + 1 midpoint bounds.
            double[] rowBounds = BuildBounds(rowCenters, image.Height);
            string[,] cells = new string[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
            {
                for (int c = 0; c < colCount; c++)
                {
                    cells[r, c] = string.Empty;
                }
            }

            // Captions are placed and merged across all columns in one pass here, unlike Build,
            // which does these in two loops.
            List<OcrTableMerge> merges = new List<OcrTableMerge>();
            for (int i = 0; i < captionCount; i++)
            {
                cells[i, 0] = JoinBoxes(leftCaptions[i].Boxes);
                merges.Add(new OcrTableMerge(i, i, 0, colCount - 1));
            }

            // Left headings are normalised to the three roster labels, and any missing label fills
            // an empty heading cell.
            AssignLeftHeaderLabels(header.Row.Boxes, columnBounds, leftCount, cells, dateHeaderRow);
            // Date headings come from the generated labels, not from the OCR text of the header
            // boxes.
            for (int day = 0; day < dayCount; day++)
            {
                cells[dateHeaderRow, leftCount + day] = dateLabels[day];
            }

            // Key codes fill the key column in the order SplitKeyRows returned them, one per data
            // row.
            for (int i = 0; i < keyRows.Count; i++)
            {
                cells[firstDataRow + i, keyColumn] = keyRows[i].Text;
            }

            // Label boxes are collected per column first, because how they are placed depends on
            // whether horizontal rules were found.
            List<OcrTextBox>[] labelBoxes = new List<OcrTextBox>[leftCount];
            for (int c = 0; c < leftCount; c++)
            {
                labelBoxes[c] = new List<OcrTextBox>();
            }

            foreach (OcrTextBox box in kept)
            {
                if (box.CenterY <= header.Row.MaxY)
                {
                    continue;
                }

                // Boxes in the key column are skipped because the key tokens were already written;
                // date-column boxes are placed straight into their data row.
                int column = ColumnIndex(box.CenterX, columnBounds);
                if (column < 0 || column >= colCount || column == keyColumn)
                {
                    continue;
                }

                if (column < leftCount)
                {
                    labelBoxes[column].Add(box);
                }
                else
                {
                    int row = DataRowIndex(box.CenterY, rowBounds, firstDataRow);
                    if (row >= firstDataRow && row < rowCount)
                    {
                        cells[row, column] = Append(cells[row, column], box.Text);
                    }
                }
            }

            // With the horizontal rules found, label text is grouped by the ruled bands; otherwise
            // it falls back to the run grouping that Build uses.
            if (labelBands != null && labelBands.Count >= 2)
            {
                // leftCount - 1 excludes the key column, so only the label columns before it are
                // banded.
                ApplyLabelBands(cells, labelBoxes, leftCount - 1, labelBands, rowBounds, firstDataRow, rowCount, merges);
            }
            else
            {
                // Fallback: each box goes to the row under its centre, then adjacent filled rows
                // are joined and stretched down to the next group.
                for (int column = 0; column < leftCount - 1; column++)
                {
                    foreach (OcrTextBox box in labelBoxes[column])
                    {
                        int row = DataRowIndex(box.CenterY, rowBounds, firstDataRow);
                        if (row >= firstDataRow && row < rowCount)
                        {
                            cells[row, column] = Append(cells[row, column], box.Text);
                        }
                    }

                    List<LabelGroup> groups = CollectLabelGroups(cells, column, firstDataRow, rowCount);
                    if (groups == null)
                    {
                        continue;
                    }

                    for (int i = 0; i < groups.Count; i++)
                    {
                        int end = i + 1 < groups.Count ? groups[i + 1].Start - 1 : rowCount - 1;
                        if (end > groups[i].End)
                        {
                            merges.Add(new OcrTableMerge(groups[i].Start, end, column, column));
                        }
                    }
                }
            }

            // Same cross and red-cell marking as in Build, but sampled directly from the image,
            // with integer column bounds used as they are.
            for (int r = firstDataRow; r < rowCount; r++)
            {
                for (int c = leftCount; c < colCount; c++)
                {
                    if (cells[r, c].Length > 0)
                    {
                        if (IsCrossText(cells[r, c]))
                        {
                            cells[r, c] = "❌";
                        }

                        continue;
                    }

                    // Integer column bounds need no rounding; the row bounds are rounded inward as
                    // in Build.
                    int x0 = columnBounds[c];
                    int x1 = columnBounds[c + 1];
                    int y0 = (int)Math.Ceiling(rowBounds[r]);
                    int y1 = (int)Math.Floor(rowBounds[r + 1]);
                    if (x1 > x0 && y1 > y0 && RedRatio(image, x0, y0, x1, y1) >= RedRatioThreshold)
                    {
                        cells[r, c] = "❌";
                    }
                }
            }

            OcrTableLayout result = new OcrTableLayout { Cells = cells, Merges = merges.ToArray() };
            result.ColumnWidthsPx = new double[colCount];
            for (int c = 0; c < colCount; c++)
            {
                result.ColumnWidthsPx[c] = Math.Max(MinCellPx, (double)(columnBounds[c + 1] - columnBounds[c]));
            }

            result.RowHeightsPx = new double[rowCount];
            for (int r = 0; r < rowCount; r++)
            {
                result.RowHeightsPx[r] = Math.Max(MinCellPx, rowBounds[r + 1] - rowBounds[r]);
            }

            // BuildFontSizes takes double bounds, so the integer grid is converted first.
            result.FontSizesPt = BuildFontSizes(kept, ToDoubles(columnBounds), rowBounds, rowCount, colCount);
            result.FontSizesPt = OcrFontFitter.Fit(cells, result.Merges, result.ColumnWidthsPx, result.RowHeightsPx, result.FontSizesPt);
            return result;
        }

        /// <summary>
        /// Copies integer boundaries into a new double array of the same length.
        /// </summary>
        private static double[] ToDoubles(int[] values)
        {
            double[] result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                result[i] = values[i];
            }

            return result;
        }

        /// <summary>
        /// 用整列竖线确定左侧的线路、责任人、助记码列，用黄色底色的列带确定日期列。
        /// 非排班表格无法通过这个保守检查时返回 null，由上层继续使用原有文本路线。
        /// </summary>
        private sealed class ColumnGrid
        {
            /// <summary>
            /// Ascending x positions of the column edges; column i spans Boundaries[i] to
            /// Boundaries[i + 1], and the image width is added as a right edge.
            /// </summary>
            public int[] Boundaries;
            /// <summary>
            /// Number of columns left of the first yellow edge: one fewer than the rule lines found
            /// there.
            /// </summary>
            public int LeftCount;
        }

        /// <summary>
        /// First pass: a pixel column is a vertical rule when more than 45% of its pixels are dark
        /// grey, and adjacent rule columns collapse to one centre. Second pass: within the band
        /// from 25% to 92% of the height, sampling every second row, an x is yellow when at least
        /// 30% of its samples are yellow. Each change between yellow and non-yellow after a run of
        /// at least 4 px is recorded as an edge. Rule lines left of the first edge bound the left
        /// columns, and all edges bound the date columns.
        /// </summary>
        private static ColumnGrid DetectColumnBoundaries(Mat image)
        {
            List<int> rawLines = new List<int>();
            for (int x = 0; x < image.Width; x++)
            {
                int pixels = 0;
                for (int y = 0; y < image.Height; y++)
                {
                    if (IsLinePixel(image, x, y)) pixels++;
                }

                // Example: in a 1000 px tall image a column needs more than 450 line pixels.
                if (pixels > image.Height * 0.45)
                {
                    rawLines.Add(x);
                }
            }

            List<int> lineCenters = GroupCenters(rawLines);
            if (lineCenters.Count < 3)
            {
                return null;
            }

            // Integer arithmetic; an image 1000 px tall samples rows 250 to 918.
            int gridFirstY = image.Height * 25 / 100;
            int gridLastY = image.Height * 92 / 100;
            List<int> yellowEdges = new List<int>();
            bool active = false;
            bool activeColor = false;
            int activeStart = 0;
            for (int x = 0; x < image.Width; x++)
            {
                int pixels = 0;
                int samples = 0;
                for (int y = gridFirstY; y < gridLastY; y += 2)
                {
                    samples++;
                    if (IsYellowPixel(image, x, y)) pixels++;
                }

                // Integer form of yellow samples / samples >= 0.3; with 170 samples, 51 yellow
                // gives 5100 >= 5100, which counts.
                bool current = samples > 0 && pixels * 100 >= samples * 30;
                if (!active)
                {
                    // The first column only opens the first run; no edge can be recorded at x = 0.
                    active = true;
                    activeColor = current;
                    activeStart = x;
                    continue;
                }

                if (current != activeColor)
                {
                    // The colour state switches even when the run was shorter than 4 px, but no
                    // edge is recorded for that switch.
                    if (x - activeStart >= 4) yellowEdges.Add(x);
                    activeColor = current;
                    activeStart = x;
                }
            }

            if (yellowEdges.Count < 4)
            {
                return null;
            }

            // The first recorded edge is taken as the left edge of the yellow date area.
            int dateAreaLeft = yellowEdges[0];
            List<int> boundaries = new List<int>();
            foreach (int line in lineCenters)
            {
                if (line < dateAreaLeft) boundaries.Add(line);
            }

            if (boundaries.Count < 3)
            {
                return null;
            }

            // Counted before the yellow edges are added. Example: rule lines at 10, 120, 260 and
            // 380 left of the date area give three left columns.
            int leftCount = boundaries.Count - 1;
            boundaries.AddRange(yellowEdges);
            boundaries.Add(image.Width);
            boundaries.Sort();
            // After sorting, a boundary within 2 px of the last kept one is dropped, so a rule
            // line and a colour edge at nearly the same x count once.
            List<int> distinct = new List<int>();
            foreach (int boundary in boundaries)
            {
                if (distinct.Count == 0 || boundary - distinct[distinct.Count - 1] > 2)
                {
                    distinct.Add(boundary);
                }
            }

            for (int i = 1; i < distinct.Count; i++)
            {
                if (distinct[i] <= distinct[i - 1])
                {
                    distinct[i] = distinct[i - 1] + 1;
                }
            }

            // Fewer than five edges means fewer than four columns, which is rejected.
            if (distinct.Count < 5)
            {
                return null;
            }

            ColumnGrid result = new ColumnGrid();
            result.Boundaries = distinct.ToArray();
            result.LeftCount = leftCount;
            return result;
        }

        /// <summary>
        /// 在线路列左侧寻找横向格线，作为线路名分组的边界。
        /// 找不到足够的格线时返回 null，由调用方改用逐行文字分组。
        /// </summary>
        private static List<int> DetectLabelBands(Mat image, int rightX)
        {
            // A strip narrower than 10 px is not scanned.
            if (rightX < 10)
            {
                return null;
            }

            List<int> centers = new List<int>();
            for (int y = 0; y < image.Height; y++)
            {
                int pixels = 0;
                for (int x = 0; x < rightX; x++)
                {
                    if (IsLinePixel(image, x, y))
                    {
                        pixels++;
                    }
                }

                // A row counts as a horizontal rule when more than 60% of its pixels left of
                // rightX are dark grey; with rightX = 200 it needs over 120.
                if (pixels > rightX * LabelColumnMaxFill)
                {
                    centers.Add(y);
                }
            }

            // Adjacent rule rows collapse to one y. At least three rules, giving two bands, are
            // required, otherwise the caller groups label text row by row.
            List<int> collapsed = GroupCenters(centers);
            if (collapsed.Count < 3)
            {
                return null;
            }

            return collapsed;
        }
        /// <summary>
        /// Expects ascending input, which both callers supply through their increasing scan loops.
        /// Values no more than 2 apart form one run, and each run yields (first + last) / 2 in
        /// integer division; [10, 11, 12, 40, 41] gives [11, 40]. Empty input gives an empty list.
        /// </summary>
        private static List<int> GroupCenters(List<int> values)
        {
            List<int> centers = new List<int>();
            int first = -1;
            int previous = -1;
            foreach (int value in values)
            {
                if (first < 0)
                {
                    first = value;
                    previous = value;
                    continue;
                }

                if (value - previous <= 2)
                {
                    previous = value;
                    continue;
                }

                centers.Add((first + previous) / 2);
                first = value;
                previous = value;
            }

            if (first >= 0)
            {
                centers.Add((first + previous) / 2);
            }

            return centers;
        }
        /// <summary>
        /// Pixels are packed three bytes each in blue, green, red order, row by row, hence the
        /// offset (y * Width + x) * 3.
        /// </summary>
        private static bool IsLinePixel(Mat image, int x, int y)
        {
            int offset = (y * image.Width + x) * 3;
            int blue = image.Bgr[offset];
            int green = image.Bgr[offset + 1];
            int red = image.Bgr[offset + 2];
            int maximum = Math.Max(red, Math.Max(green, blue));
            int minimum = Math.Min(red, Math.Min(green, blue));
            int grey = (red * 299 + green * 587 + blue * 114) / 1000;
            // Dark and nearly colourless: the weighted grey must be under 150 and the channel
            // spread under 50. RGB (60, 60, 60) passes; (200, 30, 30) has grey 80 but spread 170,
            // so it fails.
            return grey < 150 && maximum - minimum < 50;
        }
        /// <summary>
        /// RGB (255, 230, 150) counts as yellow; white fails the blue test and pale grey fails the
        /// red minus blue gap.
        /// </summary>
        private static bool IsYellowPixel(Mat image, int x, int y)
        {
            int offset = (y * image.Width + x) * 3;
            int blue = image.Bgr[offset];
            int green = image.Bgr[offset + 1];
            int red = image.Bgr[offset + 2];
            return red > 225 && green > 195 && blue < 205 && red - blue > 35;
        }

        /// <summary>返回矩形内红色像素占比。</summary>
        private static double RedRatio(Mat image, int x0, int y0, int x1, int y1)
        {
            // The rectangle is half-open, [x0, x1) by [y0, y1), and is first clipped to the image.
            if (x0 < 0)
            {
                x0 = 0;
            }

            if (y0 < 0)
            {
                y0 = 0;
            }

            if (x1 > image.Width)
            {
                x1 = image.Width;
            }

            if (y1 > image.Height)
            {
                y1 = image.Height;
            }

            // A rectangle that is empty after clipping reports no red rather than dividing by
            // zero.
            if (x1 <= x0 || y1 <= y0)
            {
                return 0.0;
            }

            long total = 0L;
            long matched = 0L;
            for (int y = y0; y < y1; y++)
            {
                int row = y * image.Width * 3;
                for (int x = x0; x < x1; x++)
                {
                    int offset = row + x * 3;
                    int blue = image.Bgr[offset];
                    int green = image.Bgr[offset + 1];
                    int red = image.Bgr[offset + 2];
                    total++;
                    // Red needs a strong red channel, weak green and blue, and red above the
                    // larger of the two by more than 55; RGB (200, 80, 60) passes with a gap of
                    // 120.
                    if (red > 150 && green < 110 && blue < 110 && red - Math.Max(green, blue) > 55)
                    {
                        matched++;
                    }
                }
            }

            return total == 0L ? 0.0 : (double)matched / total;
        }

        /// <summary>在候选中寻找最完整的时间行。</summary>
        private static DateHeaderInfo FindImageDateHeader(List<RowCluster> rows, int width)
        {
            // Rows arrive sorted top to bottom, and only a strictly larger count replaces the
            // best, so on a tie the topmost row wins.
            DateHeaderInfo best = null;
            foreach (RowCluster candidate in rows)
            {
                List<int> numbers = ExtractDateNumbers(candidate.Boxes);
                if (numbers.Count < 2)
                {
                    continue;
                }

                double minX = double.MaxValue;
                double maxX = double.MinValue;
                foreach (OcrTextBox box in candidate.Boxes)
                {
                    // The span is measured over every box containing 日, including boxes that gave
                    // no valid day number.
                    if (NormalizeDigits(box.Text).Contains("日"))
                    {
                        if (box.MinX < minX) minX = box.MinX;
                        if (box.MaxX > maxX) maxX = box.MaxX;
                    }
                }

                if (maxX - minX < width * DateSpanRatio)
                {
                    continue;
                }

                // A row needs at least two day numbers and a 日 span of at least 35% of the width
                // to be considered.
                if (best == null || numbers.Count > best.Numbers.Count)
                {
                    best = new DateHeaderInfo { Row = candidate, Numbers = numbers };
                }
            }

            return best;
        }
        /// <summary>
        /// Collects every one- or two-digit number followed by optional whitespace and 日, from any
        /// box, after fullwidth digits are mapped to ASCII. Values outside 1 to 31 and repeats are
        /// dropped, and the result is sorted ascending; "1日 2日3日" gives [1, 2, 3].
        /// </summary>
        private static List<int> ExtractDateNumbers(List<OcrTextBox> boxes)
        {
            List<int> numbers = new List<int>();
            foreach (OcrTextBox box in boxes)
            {
                foreach (Match match in Regex.Matches(NormalizeDigits(box.Text ?? string.Empty), @"(\d{1,2})\s*日"))
                {
                    int value;
                    if (int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                        && value >= 1 && value <= 31 && !numbers.Contains(value))
                    {
                        numbers.Add(value);
                    }
                }
            }

            numbers.Sort();
            return numbers;
        }
        /// <summary>
        /// Example: numbers [1, 2, 3, 5] with five date columns do not match in count, so the
        /// labels become 1日 to 5日.
        /// </summary>
        private static string[] BuildDateLabels(List<int> numbers, int count)
        {
            string[] labels = new string[count];
            if (numbers.Count == count)
            {
                for (int i = 0; i < count; i++)
                {
                    labels[i] = numbers[i].ToString(CultureInfo.InvariantCulture) + "日";
                }

                return labels;
            }

            for (int i = 0; i < count; i++)
            {
                labels[i] = (i + 1).ToString(CultureInfo.InvariantCulture) + "日";
            }

            return labels;
        }
        /// <summary>
        /// Each header box in a left column is reduced to the first roster label it contains, in
        /// list order; a box with 日 in it is skipped. Afterwards, each of the first min(3,
        /// leftCount) labels still missing goes into the first empty heading cell. Example: with
        /// three columns and only 责任人 found in column 1, 线路 fills column 0 and 助记码 fills column 2.
        /// </summary>
        private static void AssignLeftHeaderLabels(List<OcrTextBox> headerBoxes, int[] boundaries, int leftCount, string[,] cells, int headerRow)
        {
            string[] labels = new string[] { "线路", "责任人", "助记码" };
            foreach (OcrTextBox box in headerBoxes)
            {
                int column = ColumnIndex(box.CenterX, boundaries);
                if (column < 0 || column >= leftCount)
                {
                    continue;
                }

                string text = (box.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    continue;
                }

                // Text that contains none of the labels is kept as read.
                foreach (string label in labels)
                {
                    if (text.Contains(label))
                    {
                        text = label;
                        break;
                    }
                }

                // The check comes after the label substitution, so a box naming a label keeps that
                // label even if it also contains 日.
                if (text.Contains("日"))
                {
                    continue;
                }

                cells[headerRow, column] = Append(cells[headerRow, column], text);
            }

            // Fills follow label order, so a missing label takes the leftmost heading cell still
            // empty.
            for (int i = 0; i < labels.Length && i < leftCount; i++)
            {
                bool exists = false;
                for (int column = 0; column < leftCount; column++)
                {
                    if (cells[headerRow, column].Contains(labels[i]))
                    {
                        exists = true;
                    }
                }

                if (!exists)
                {
                    for (int column = 0; column < leftCount; column++)
                    {
                        if (cells[headerRow, column].Length == 0)
                        {
                            cells[headerRow, column] = labels[i];
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Boxes are ordered top edge first, then left edge, and the tokens are emitted in that
        /// order. A box's height is shared equally among its tokens; a box with top 100, height 60
        /// and three codes yields rows centred at 110, 130 and 150.
        /// </summary>
        private static List<KeyRow> SplitKeyRows(List<OcrTextBox> boxes)
        {
            List<KeyRow> result = new List<KeyRow>();
            List<OcrTextBox> sorted = new List<OcrTextBox>(boxes);
            sorted.Sort(delegate (OcrTextBox a, OcrTextBox b)
            {
                int compare = a.MinY.CompareTo(b.MinY);
                return compare != 0 ? compare : a.MinX.CompareTo(b.MinX);
            });
            foreach (OcrTextBox box in sorted)
            {
                List<string> tokens = SplitCodeTokens(box.Text);
                if (tokens.Count == 0)
                {
                    continue;
                }

                // Each token's slice is measured from the box's top edge.
                double height = box.Height / tokens.Count;
                for (int i = 0; i < tokens.Count; i++)
                {
                    double top = box.MinY + i * height;
                    result.Add(new KeyRow { Text = tokens[i], Top = top, Bottom = top + height, Center = top + height * 0.5 });
                }
            }
            return result;
        }
        /// <summary>
        /// Tries three splits in turn. If at least two letter-then-digit codes match, those codes
        /// are returned ("AB12CD345" gives AB12 and CD345). Otherwise, if the text has at least two
        /// whitespace-separated parts, those parts are returned. Otherwise the whole trimmed text
        /// is the single token. Null or empty text gives no tokens, so SplitKeyRows skips the box.
        /// </summary>
        private static List<string> SplitCodeTokens(string text)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return tokens;
            }

            // A code is 1 to 8 ASCII letters followed by 2 to 8 digits; a single match falls
            // through to the whitespace split.
            MatchCollection matches = Regex.Matches(text, @"[A-Za-z]{1,8}\d{2,8}");
            if (matches.Count >= 2)
            {
                foreach (Match match in matches)
                {
                    tokens.Add(match.Value);
                }

                return tokens;
            }

            // Example: "K1 K2" has no regex match, since each has one digit, and splits on the
            // space into two tokens.
            string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
            {
                foreach (string part in parts)
                {
                    tokens.Add(part);
                }

                return tokens;
            }

            tokens.Add(text.Trim());
            return tokens;
        }

        /// <summary>线路名栏中一段连续文字所占的行区间。</summary>
        private struct LabelGroup
        {
            /// <summary>
            /// Start and End are inclusive row indices of one run of consecutive filled cells;
            /// Start holds the joined text.
            /// </summary>
            public int Start;
            public int End;
        }

        /// <summary>
        /// For each label column and each pair of neighbouring horizontal rules, it finds the data
        /// rows whose centre lies strictly between the rules and the boxes whose centre does too. A
        /// band covering two or more rows gets its boxes joined into its first row, the other rows
        /// cleared and a vertical merge over those rows. Boxes in bands covering fewer than two
        /// rows, or outside every band, fall back to their own row. Example: rules at 300 and 420
        /// with rows centred at 330, 370 and 410 merge all three rows.
        /// </summary>
        private static void ApplyLabelBands(string[,] cells, List<OcrTextBox>[] labelBoxes, int labelCount, List<int> bands, double[] rowBounds, int firstDataRow, int rowCount, List<OcrTableMerge> merges)
        {
            for (int column = 0; column < labelCount; column++)
            {
                List<OcrTextBox> boxes = labelBoxes[column];
                if (boxes == null || boxes.Count == 0) continue;
                bool[] used = new bool[boxes.Count];
                for (int bandIndex = 0; bandIndex + 1 < bands.Count; bandIndex++)
                {
                    int top = bands[bandIndex], bottom = bands[bandIndex + 1];
                    List<int> targetRows = new List<int>();
                    for (int r = firstDataRow; r < rowCount; r++)
                    {
                        // The row centre is the midpoint of its bounds, not the key token's own
                        // centre.
                        double rowCenter = (rowBounds[r] + rowBounds[r + 1]) * 0.5;
                        if (rowCenter > top && rowCenter < bottom) targetRows.Add(r);
                    }

                    List<OcrTextBox> bandBoxes = new List<OcrTextBox>();
                    for (int i = 0; i < boxes.Count; i++)
                    {
                        if (boxes[i].CenterY > top && boxes[i].CenterY < bottom)
                        {
                            bandBoxes.Add(boxes[i]);
                            // A box lies strictly inside at most one band, since the rules are
                            // ascending, so this flag is set once. It is true only when the band
                            // will actually be merged.
                            used[i] = targetRows.Count >= 2;
                        }
                    }

                    // Single-row bands are not merged; their boxes are placed in the fallback loop
                    // below.
                    if (targetRows.Count >= 2 && bandBoxes.Count > 0)
                    {
                        cells[targetRows[0], column] = OcrFontFitter.JoinLabelLines(bandBoxes);
                        for (int r = 1; r < targetRows.Count; r++) cells[targetRows[r], column] = string.Empty;
                        merges.Add(new OcrTableMerge(targetRows[0], targetRows[targetRows.Count - 1], column, column));
                    }
                }

                // Boxes not placed by a merged band go to the row under their own centre.
                for (int i = 0; i < boxes.Count; i++)
                {
                    if (used[i]) continue;
                    int row = DataRowIndex(boxes[i].CenterY, rowBounds, firstDataRow);
                    if (row >= firstDataRow && row < rowCount) cells[row, column] = Append(cells[row, column], boxes[i].Text);
                }
            }
        }

        /// <summary>OCR 识别出的叉号统一写成 ❌；只接受去掉空白后不超过 3 个字符的叉号文本。</summary>
        private static bool IsCrossText(string text)
        {
            // Example: "X x" becomes "Xx" and passes; "XO" fails, and so does any run of four or
            // more cross marks.
            string value = Regex.Replace(text ?? string.Empty, @"\s", string.Empty);
            if (value.Length == 0 || value.Length > 3)
            {
                return false;
            }

            foreach (char ch in value)
            {
                if (ch != 'X' && ch != 'x' && ch != '×' && ch != '✗' && ch != '✘' && ch != '╳' && ch != '❌')
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>在行聚类中寻找最完整的日期标题行。</summary>
        private static DateHeader FindDateHeader(List<RowCluster> rows, int imageWidth)
        {
            // A candidate needs at least two whole-box date labels whose centres span at least 35%
            // of the width. The row with the most labels wins, and on a tie the topmost does. The
            // chosen row's Dates list stays sorted left to right, which Build relies on.
            DateHeader best = null;
            foreach (RowCluster candidate in rows)
            {
                List<OcrTextBox> dates = new List<OcrTextBox>();
                foreach (OcrTextBox box in candidate.Boxes)
                {
                    if (IsDateLabel(box.Text))
                    {
                        dates.Add(box);
                    }
                }

                if (dates.Count < 2)
                {
                    continue;
                }

                dates.Sort((a, b) => a.CenterX.CompareTo(b.CenterX));
                // The span is measured between centres, not between outer edges as in
                // FindImageDateHeader.
                if (dates[dates.Count - 1].CenterX - dates[0].CenterX < imageWidth * DateSpanRatio)
                {
                    continue;
                }

                // Strictly greater, so a later row with the same count does not replace an earlier
                // one.
                if (best == null || dates.Count > best.Dates.Count)
                {
                    best = new DateHeader { Row = candidate, Dates = dates };
                }
            }

            return best;
        }
        /// <summary>
        /// The whole trimmed text must be a number from 1 to 31 followed by a final 日, with
        /// fullwidth digits allowed; "１５日" passes, while "15日班" and "日" fail.
        /// </summary>
        private static bool IsDateLabel(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // The last character must be 日 and at least one character must precede it.
            string value = NormalizeDigits(text.Trim());
            if (value.Length < 2 || value[value.Length - 1] != '日')
            {
                return false;
            }

            int number;
            return int.TryParse(value.Substring(0, value.Length - 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)
                && number >= 1 && number <= 31;
        }
        /// <summary>
        /// Maps the fullwidth digits U+FF10 to U+FF19 onto ASCII 0 to 9 and leaves every other
        /// character alone. The string length is unchanged.
        /// </summary>
        private static string NormalizeDigits(string text)
        {
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\uFF10' && chars[i] <= '\uFF19')
                {
                    chars[i] = (char)('0' + (chars[i] - '\uFF10'));
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// 合并同一格内的两行文字；英文和数字之间要保留空格，中文直接相连。
        /// </summary>
        internal static string Append(string left, string right)
        {
            // Only the appended text is trimmed; the existing text is kept as it is.
            string value = right == null ? string.Empty : right.Trim();
            if (value.Length == 0)
            {
                return left ?? string.Empty;
            }

            if (string.IsNullOrEmpty(left))
            {
                return value;
            }

            // A space is inserted only when both sides of the join are ASCII letters or digits:
            // "AB" + "12" gives "AB 12", "线路" + "一" gives "线路一", and "A" + "线" gives "A线".
            char a = left[left.Length - 1];
            char b = value[0];
            bool wordJoin = IsAsciiWord(a) && IsAsciiWord(b);
            return left + (wordJoin ? " " : string.Empty) + value;
        }
        /// <summary>
        /// Only ASCII letters and digits count; fullwidth or other Unicode letters do not.
        /// </summary>
        private static bool IsAsciiWord(char ch)
        {
            return ch >= 'A' && ch <= 'Z' || ch >= 'a' && ch <= 'z' || ch >= '0' && ch <= '9';
        }
        /// <summary>
        /// Boxes are read top to bottom by centre, with ties broken left to right, and joined with
        /// Append's spacing rule; an empty list gives an empty string.
        /// </summary>
        private static string JoinBoxes(List<OcrTextBox> boxes)
        {
            List<OcrTextBox> sorted = new List<OcrTextBox>(boxes);
            sorted.Sort(delegate (OcrTextBox a, OcrTextBox b)
            {
                int compare = a.CenterY.CompareTo(b.CenterY);
                return compare != 0 ? compare : a.MinX.CompareTo(b.MinX);
            });
            string result = string.Empty;
            foreach (OcrTextBox box in sorted)
            {
                result = Append(result, box.Text);
            }
            return result;
        }

        /// <summary>
        /// 找主数据列：表头行以下文字框最多的左侧列（排班表里是助记码列）。
        /// </summary>
        private static int FindKeyColumn(List<OcrTextBox> boxes, RowCluster headerRow, double[] bounds, int leftCount)
        {
            // Only boxes whose centre lies below the header's lowest edge and within the column's
            // half-open range are counted.
            int best = -1;
            int bestCount = 0;
            for (int column = 0; column < leftCount; column++)
            {
                int count = 0;
                foreach (OcrTextBox box in boxes)
                {
                    if (box.CenterY > headerRow.MaxY && box.CenterX >= bounds[column] && box.CenterX < bounds[column + 1])
                    {
                        count++;
                    }
                }

                // Using >= hands ties to the rightmost column. A column with no boxes is never
                // chosen, so -1 means no left column had data below the header.
                if (count >= bestCount && count > 0)
                {
                    bestCount = count;
                    best = column;
                }
            }

            return best;
        }
        /// <summary>
        /// Uses the same test as FindKeyColumn, so the boxes returned are exactly those it counted
        /// for the chosen column.
        /// </summary>
        private static List<OcrTextBox> BoxesInColumn(List<OcrTextBox> boxes, RowCluster headerRow, double[] bounds, int column)
        {
            List<OcrTextBox> result = new List<OcrTextBox>();
            foreach (OcrTextBox box in boxes)
            {
                if (box.CenterY > headerRow.MaxY && box.CenterX >= bounds[column] && box.CenterX < bounds[column + 1])
                {
                    result.Add(box);
                }
            }

            return result;
        }

        /// <summary>
        /// 线路名栏只在少数行有文字：填充率达到上限时视为逐行数据栏，返回 null。
        /// 否则把相邻的非空格子连成一组，文字并入组首格。
        /// </summary>
        private static List<LabelGroup> CollectLabelGroups(string[,] cells, int column, int firstDataRow, int rowCount)
        {
            // Changes cells in place: each run's text moves into its first row and the rest of the
            // run is cleared.
            int filled = 0;
            for (int r = firstDataRow; r < rowCount; r++)
            {
                if (cells[r, column].Length > 0)
                {
                    filled++;
                }
            }

            int dataRows = rowCount - firstDataRow;
            // Example: 10 data rows with 6 filled give 0.6, which is not below the limit, so the
            // column is treated as per-row data and left untouched. No data rows also gives null.
            if (dataRows <= 0 || filled / (double)dataRows >= LabelColumnMaxFill)
            {
                return null;
            }

            List<LabelGroup> groups = new List<LabelGroup>();
            int r0 = firstDataRow;
            while (r0 < rowCount)
            {
                if (cells[r0, column].Length == 0)
                {
                    r0++;
                    continue;
                }

                int start = r0;
                string text = cells[r0, column];
                // Consecutive non-empty cells are joined into one group; a single empty row
                // between texts starts a new group.
                while (r0 + 1 < rowCount && cells[r0 + 1, column].Length > 0)
                {
                    r0++;
                    text = Append(text, cells[r0, column]);
                    cells[r0, column] = string.Empty;
                }

                cells[start, column] = text;
                groups.Add(new LabelGroup { Start = start, End = r0 });
                r0++;
            }

            return groups;
        }

        /// <summary>
        /// Greedy clustering by vertical centre. Boxes are taken top to bottom, and each joins the
        /// cluster whose running mean centre is nearest, if within the tolerance; otherwise it
        /// starts a new cluster. Example: median height 20 gives a tolerance of 14. Boxes at 100
        /// and 108 form a row centred at 104, and a box at 120 is 16 away, so it starts a new row.
        /// </summary>
        internal static List<RowCluster> ClusterRows(List<OcrTextBox> boxes)
        {
            // An empty list has median 0, and very small boxes give tiny tolerances, so the floor
            // of 1 px still lets boxes on exactly the same line merge.
            double tolerance = MedianHeight(boxes) * RowToleranceRatio;
            if (tolerance < 1.0)
            {
                tolerance = 1.0;
            }

            List<OcrTextBox> sorted = new List<OcrTextBox>(boxes);
            sorted.Sort(delegate (OcrTextBox a, OcrTextBox b)
            {
                int compare = a.CenterY.CompareTo(b.CenterY);
                return compare != 0 ? compare : a.MinX.CompareTo(b.MinX);
            });
            List<RowCluster> clusters = new List<RowCluster>();
            foreach (OcrTextBox box in sorted)
            {
                RowCluster nearest = null;
                double nearestDistance = double.MaxValue;
                foreach (RowCluster cluster in clusters)
                {
                    // Cluster centres move as boxes join, so the order in which boxes arrive
                    // affects which cluster a borderline box ends up in.
                    double distance = Math.Abs(box.CenterY - cluster.CenterY);
                    if (distance <= tolerance && distance < nearestDistance)
                    {
                        nearest = cluster;
                        nearestDistance = distance;
                    }
                }

                if (nearest == null)
                {
                    nearest = new RowCluster();
                    clusters.Add(nearest);
                }

                nearest.Add(box);
            }

            clusters.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
            return clusters;
        }

        /// <summary>一维聚类，用于助记码那一整列的文字框。</summary>
        private static List<double> ClusterCenters(List<OcrTextBox> boxes)
        {
            // Same greedy scheme as ClusterRows, but group centres are recomputed from each
            // group's boxes on every comparison, and only the sorted centres are returned. An
            // empty input gives no centres.
            List<double> centers = new List<double>();
            if (boxes.Count == 0)
            {
                return centers;
            }

            double tolerance = MedianHeight(boxes) * RowToleranceRatio;
            if (tolerance < 1.0)
            {
                tolerance = 1.0;
            }

            List<OcrTextBox> sorted = new List<OcrTextBox>(boxes);
            sorted.Sort((a, b) => a.CenterY.CompareTo(b.CenterY));
            List<List<OcrTextBox>> groups = new List<List<OcrTextBox>>();
            foreach (OcrTextBox box in sorted)
            {
                List<OcrTextBox> nearest = null;
                double nearestDistance = double.MaxValue;
                foreach (List<OcrTextBox> group in groups)
                {
                    double center = GroupCenter(group);
                    double distance = Math.Abs(box.CenterY - center);
                    if (distance <= tolerance && distance < nearestDistance)
                    {
                        nearest = group;
                        nearestDistance = distance;
                    }
                }

                if (nearest == null)
                {
                    nearest = new List<OcrTextBox>();
                    groups.Add(nearest);
                }

                nearest.Add(box);
            }

            foreach (List<OcrTextBox> group in groups)
            {
                centers.Add(GroupCenter(group));
            }

            centers.Sort();
            return centers;
        }
        /// <summary>
        /// Mean of the box centres; an empty group reports 0.
        /// </summary>
        private static double GroupCenter(List<OcrTextBox> group)
        {
            double sum = 0.0;
            foreach (OcrTextBox box in group)
            {
                sum += box.CenterY;
            }

            return group.Count == 0 ? 0.0 : sum / group.Count;
        }

        /// <summary>聚类中心排序后，以相邻中心的中点作区间边界。</summary>
        internal static double[] BuildBounds(List<double> centers, double max)
        {
            // Inner bounds are the midpoints between neighbouring sorted centres. The outer bounds
            // extend half the nearest spacing beyond the first and last centre and are clamped to
            // 0 and max. The result always has one more entry than there are centres.
            List<double> sorted = new List<double>(centers);
            sorted.Sort();
            double[] values = new double[sorted.Count + 1];
            // With no centres the single span covers 0 to max.
            if (sorted.Count == 0)
            {
                values[0] = 0.0;
                values[1] = max;
                return values;
            }

            // A lone centre gets a fixed band of 40 px on each side, clamped to the image.
            if (sorted.Count == 1)
            {
                values[0] = Math.Max(0.0, sorted[0] - 40.0);
                values[1] = Math.Min(max, sorted[0] + 40.0);
                return values;
            }

            // Example: centres 100 and 160 give a first bound of 70, a middle bound of 130 and a
            // last bound of 190, capped at max.
            values[0] = Math.Max(0.0, sorted[0] - (sorted[1] - sorted[0]) * 0.5);
            for (int i = 1; i < sorted.Count; i++)
            {
                values[i] = (sorted[i - 1] + sorted[i]) * 0.5;
            }

            values[sorted.Count] = Math.Min(max, sorted[sorted.Count - 1] + (sorted[sorted.Count - 1] - sorted[sorted.Count - 2]) * 0.5);
            // 相邻聚类中心过近时边界会重复，调整为严格递增。
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] <= values[i - 1])
                {
                    values[i] = values[i - 1] + 1.0;
                }
            }

            return values;
        }
        /// <summary>
        /// Finds the half-open span that contains x. If x is right of every span it goes to the
        /// last column; if left of the first bound, to column 0. With bounds [0, 100, 200], x = 250
        /// gives 1 and x = -5 gives 0.
        /// </summary>
        internal static int ColumnIndex(double x, double[] bounds)
        {
            for (int i = 0; i + 1 < bounds.Length; i++)
            {
                if (x >= bounds[i] && x < bounds[i + 1])
                {
                    return i;
                }
            }

            // 刚好落在最右侧边框之外的框归入最后一列，更符合人肉判断的归属。
            return x >= bounds[0] ? bounds.Length - 2 : 0;
        }
        /// <summary>
        /// Integer-bound twin of the double overload, with the same half-open test and the same
        /// handling outside the bounds.
        /// </summary>
        private static int ColumnIndex(double x, int[] bounds)
        {
            for (int i = 0; i + 1 < bounds.Length; i++)
            {
                if (x >= bounds[i] && x < bounds[i + 1])
                {
                    return i;
                }
            }

            return x >= bounds[0] ? bounds.Length - 2 : 0;
        }
        /// <summary>
        /// Searches only rows from firstDataRow on, so the caption and header rows are never
        /// returned unless firstDataRow is 0.
        /// </summary>
        private static int DataRowIndex(double y, double[] bounds, int firstDataRow)
        {
            for (int i = firstDataRow; i + 1 < bounds.Length; i++)
            {
                if (y >= bounds[i] && y < bounds[i + 1])
                {
                    return i;
                }
            }

            // Values above the first data row's top bound go to firstDataRow; values past the last
            // bound go to the last row.
            return y >= bounds[firstDataRow] ? bounds.Length - 2 : firstDataRow;
        }

        /// <summary>
        /// Each cell takes the tallest box whose centre falls in it, using firstDataRow 0 so
        /// caption and header boxes count too. Empty cells borrow the tallest box height in their
        /// row, or the median of all boxes when the row is empty. Heights become points at 0.75 pt
        /// per pixel, clamped to 8 to 48 and rounded to one decimal: 30 px gives 22.5 pt, and 8 px
        /// gives 6, which is raised to 8.
        /// </summary>
        internal static double[,] BuildFontSizes(List<OcrTextBox> boxes, double[] columnBounds, double[] rowBounds, int rowCount, int colCount)
        {
            double[,] cellHeights = new double[rowCount, colCount];
            foreach (OcrTextBox box in boxes)
            {
                // Boxes outside the bounds are pulled into the edge rows and columns, so every box
                // counts toward some cell.
                int row = DataRowIndex(box.CenterY, rowBounds, 0);
                int column = ColumnIndex(box.CenterX, columnBounds);
                if (row >= 0 && row < rowCount && column >= 0 && column < colCount && box.Height > cellHeights[row, column])
                {
                    cellHeights[row, column] = box.Height;
                }
            }

            // With no boxes the median is 0, which the 8 pt floor then lifts.
            double fallback = MedianHeight(boxes);
            double[,] fonts = new double[rowCount, colCount];
            for (int r = 0; r < rowCount; r++)
            {
                double rowHeight = 0.0;
                for (int c = 0; c < colCount; c++)
                {
                    if (cellHeights[r, c] > rowHeight) rowHeight = cellHeights[r, c];
                }
                double referenceHeight = rowHeight > 0.0 ? rowHeight : fallback;
                for (int c = 0; c < colCount; c++)
                {
                    double height = cellHeights[r, c] > 0 ? cellHeights[r, c] : referenceHeight;
                    // The size is computed from box height only; text length and cell width are
                    // left to OcrFontFitter.
                    double pt = height * PxToPt;
                    if (pt < MinFontPt)
                    {
                        pt = MinFontPt;
                    }

                    if (pt > MaxFontPt)
                    {
                        pt = MaxFontPt;
                    }

                    fonts[r, c] = Math.Round(pt, 1);
                }
            }

            return fonts;
        }
        /// <summary>
        /// Returns the middle height, or the mean of the two middle heights; [10, 20, 30, 40] gives
        /// 25 and an empty list gives 0.
        /// </summary>
        private static double MedianHeight(List<OcrTextBox> boxes)
        {
            if (boxes.Count == 0)
            {
                return 0.0;
            }

            List<double> heights = new List<double>();
            foreach (OcrTextBox box in boxes)
            {
                heights.Add(box.Height);
            }

            heights.Sort();
            // Heights are sorted first, so the input order does not matter.
            return heights.Count % 2 == 1 ? heights[heights.Count / 2] : (heights[heights.Count / 2 - 1] + heights[heights.Count / 2]) * 0.5;
        }

        /// <summary>
        /// One text row: its boxes, the mean of their centres and the vertical envelope from the
        /// highest top to the lowest bottom. Builders use MaxY of the header row to keep header
        /// boxes out of the data rows. An empty cluster reports centre 0, with MinY and MaxY left
        /// at their extreme start values.
        /// </summary>
        internal sealed class RowCluster
        {
            public List<OcrTextBox> Boxes { get; } = new List<OcrTextBox>();
            public double MinY { get; private set; } = double.MaxValue;
            public double MaxY { get; private set; } = double.MinValue;

            /// <summary>
            /// Running sum and count of box centres, so CenterY is the mean centre without
            /// rescanning Boxes.
            /// </summary>
            private double _sum;
            private int _count;

            public double CenterY
            {
                get
                {
                    return _count == 0 ? 0.0 : _sum / _count;
                }
            }

            /// <summary>
            /// Every box must go through Add so that the centre and the envelope stay in step with
            /// Boxes.
            /// </summary>
            public void Add(OcrTextBox box)
            {
                Boxes.Add(box);
                _sum += box.CenterY;
                _count++;
                if (box.MinY < MinY) MinY = box.MinY;
                if (box.MaxY > MaxY) MaxY = box.MaxY;
            }
        }

        /// <summary>
        /// Result of FindDateHeader: the chosen row and its date-label boxes, sorted left to right.
        /// </summary>
        private sealed class DateHeader
        {
            public RowCluster Row;
            public List<OcrTextBox> Dates;
        }

        /// <summary>
        /// Result of FindImageDateHeader: the chosen row and its distinct day numbers from 1 to 31,
        /// in ascending order.
        /// </summary>
        private sealed class DateHeaderInfo
        {
            public RowCluster Row;
            public List<int> Numbers;
        }

        /// <summary>
        /// One code token from the key column with the vertical slice of its source box, from top
        /// to bottom, and that slice's centre.
        /// </summary>
        private sealed class KeyRow
        {
            public string Text;
            public double Top;
            public double Bottom;
            public double Center;
        }
    }
}
