/*
 * Provides two independent helpers for putting OCR text back into table cells. Fit shrinks each
 * cell's font size so its text fits the cell or its merged area, measuring lines with
 * VisualEmWidth and writing into a copy of the size grid. JoinLabelLines turns loose text boxes
 * into one newline-separated label: it groups boxes into rows by vertical overlap, then joins each
 * row left to right. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Dratetra.OCR
{
    // 按单元格（含合并区域）的宽高为每格估算不超出格框的字号：
    //   横向：按“视觉 em 数”折算最宽一行所需宽度，扣除左右留白；
    //   纵向：每行高度 = 1.2 × 字号，扣除上下留白；
    //   字号 = min(原字号, 横向上限, 纵向上限)，不低于 MinFitFontPt，按 0.5pt 取整。
    // px 与 pt 按 pt = px × 0.75 折算。
    public static class OcrFontFitter
    {
        public const double MinFitFontPt = 6;

        private const double PxToPt = 0.75;
        private const double LineHeightRatio = 1.2;
        /// <summary>
        /// This padding is subtracted once from the total cell width, and VerticalPaddingPx once
        /// from the total height, not once per side.
        /// </summary>
        private const double HorizontalPaddingPx = 6.0;
        private const double VerticalPaddingPx = 2.0;

        public static double[,] Fit(
            string[,] cells,
            OcrTableMerge[] merges,
            double[] columnWidthsPx,
            double[] rowHeightsPx,
            double[,] fontSizesPt)
        {
            // merges may be null. If any other argument is null, the input size grid itself is
            // returned, not a copy.
            if (cells == null || columnWidthsPx == null || rowHeightsPx == null || fontSizesPt == null)
            {
                return fontSizesPt;
            }
            int rows = cells.GetLength(0);
            int cols = cells.GetLength(1);
            // Sizes are written to a clone so the caller's grid is left untouched. Cells skipped
            // below keep their original size.
            var adjusted = (double[,])fontSizesPt.Clone();

            // 每格的可用框（可含合并覆盖区）
            var row_start = new int[rows, cols];
            var row_end = new int[rows, cols];
            var col_start = new int[rows, cols];
            var col_end = new int[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int col = 0; col < cols; col++)
                {
                    row_start[r, col] = r;
                    row_end[r, col] = r;
                    col_start[r, col] = col;
                    col_end[r, col] = col;
                }
            }
            // Only the top-left anchor cell of a merge gets the spanned extent; other cells inside
            // the merge keep their single-cell box. Merge bounds are clamped into the grid, and
            // each end is raised to at least its start, so a reversed range collapses to a single
            // row or column.
            if (merges != null)
            {
                foreach (var merge in merges)
                {
                    if (merge == null)
                    {
                        continue;
                    }
                    int rs = Math.Max(0, Math.Min(merge.RowStart, rows - 1));
                    int re = Math.Max(rs, Math.Min(merge.RowEnd, rows - 1));
                    int cs = Math.Max(0, Math.Min(merge.ColStart, cols - 1));
                    int ce = Math.Max(cs, Math.Min(merge.ColEnd, cols - 1));
                    row_start[rs, cs] = rs;
                    row_end[rs, cs] = re;
                    col_start[rs, cs] = cs;
                    col_end[rs, cs] = ce;
                }
            }

            for (int r = 0; r < rows; r++)
            {
                for (int col = 0; col < cols; col++)
                {
                    var text = cells[r, col];
                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }
                    double colW = 0;
                    for (int cc = col_start[r, col]; cc <= col_end[r, col]; cc++)
                    {
                        colW += columnWidthsPx[cc];
                    }
                    double rowH = 0;
                    for (int rr = row_start[r, col]; rr <= row_end[r, col]; rr++)
                    {
                        rowH += rowHeightsPx[rr];
                    }
                    // Each '\n'-separated part is one rendered line. The widest part limits the
                    // width and the number of parts limits the height, so a trailing newline adds
                    // an empty line that still uses up height.
                    var parts = text.Split(new[] { '\n' });
                    double widest_em = 0;
                    foreach (var part in parts)
                    {
                        double width = VisualEmWidth(part);
                        if (width > widest_em) { widest_em = width; }
                    }
                    if (widest_em <= 0)
                    {
                        continue;
                    }
                    // 横向：(colW - 左右留白) / widest_em ≥ 字号
                    double fit_width_pt = (colW - HorizontalPaddingPx) / widest_em * PxToPt;
                    // 纵向：各行总和 ≤ 可用行高，每行高 = 1.2 × 字号
                    double fit_height_pt = (rowH - VerticalPaddingPx) * PxToPt
                                           / (LineHeightRatio * parts.Length);
                    // For example, "中文测试" is 4 em. In a 50 px column and a 20 px row, the width
                    // allows (50 − 6) / 4 × 0.75 = 8.25 pt and the height allows (20 − 2) × 0.75 /
                    // 1.2 = 11.25 pt, so an original 12 pt becomes 8.25 pt before rounding.
                    double size = Math.Min(fontSizesPt[r, col], Math.Min(fit_width_pt, fit_height_pt));
                    // The floor is applied after taking the minimum, so a cell whose original size
                    // is under 6 pt is raised to 6 pt, and its text may then overflow the box.
                    if (size < MinFitFontPt)
                    {
                        size = MinFitFontPt;
                    }
                    // Rounds to the nearest half point, with midpoints going away from zero: 8.25
                    // → 16.5 → 17 → 8.5.
                    adjusted[r, col] = Math.Round(size * 2, MidpointRounding.AwayFromZero) / 2;
                }
            }
            return adjusted;
        }

        // 文本的视觉宽度（单位 em）：
        //   空格 0.3em；ASCII 字母/数字 0.55em；其它 ASCII 字符 0.5em；其余字符（CJK/全角等）1em
        public static double VisualEmWidth(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Widths are counted per UTF-16 char, so "A1 中" is 0.55 + 0.55 + 0.3 + 1 = 2.4 em. Any
            // char at or above 128, including accented Latin letters, counts as a full em.
            double total = 0;
            foreach (var ch in text)
            {
                if (ch == ' ') { total += 0.3; continue; }
                if (ch < 128)
                {
                    // ASCII字母 / 数字 0.55em，其它标点 0.5em
                    if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                    {
                        total += 0.55;
                    }
                    else
                    {
                        total += 0.5;
                    }
                    continue;
                }
                total += 1.0; // CJK/全角：1em
            }
            return total;
        }

        // 按坐标把文本框聚类成“视觉行”，在视觉行内按 X 升序拼接，行间用换行分隔
        public static string JoinLabelLines(IList<OcrTextBox> boxes)
        {
            if (boxes == null || boxes.Count == 0)
            {
                return string.Empty;
            }
            // Sorting a copy leaves the caller's list unchanged. Sorting by center Y makes rows
            // form from top to bottom, which is the order in which they are emitted.
            var sorted = new List<OcrTextBox>(boxes);
            sorted.Sort((a, b) =>
            {
                int c = a.CenterY.CompareTo(b.CenterY);
                return c != 0 ? c : a.MinX.CompareTo(b.MinX);
            });

            var rows = new List<List<OcrTextBox>>();
            var row_min_y = new List<double>();
            var row_max_y = new List<double>();
            foreach (var box in sorted)
            {
                bool placed = false;
                // Each box joins the first existing row it overlaps enough, and that row's
                // vertical span then grows, so later boxes are compared against the widened span.
                // For example, a box spanning Y 10–30 against a row spanning 12–28 overlaps by 16;
                // the shorter height is 16, so the box joins.
                for (int n = 0; n < rows.Count; n++)
                {
                    // 同一视觉行：垂直重叠不少于较矮者高度的一半
                    double overlap = Math.Min(box.MaxY, row_max_y[n]) - Math.Max(box.MinY, row_min_y[n]);
                    double shorterHeight = Math.Min(box.MaxY - box.MinY, row_max_y[n] - row_min_y[n]);
                    // A box or row with zero height never matches, so a zero-height box always
                    // starts its own row.
                    if (shorterHeight > 0 && overlap >= shorterHeight * 0.5)
                    {
                        rows[n].Add(box);
                        if (box.MinY < row_min_y[n]) { row_min_y[n] = box.MinY; }
                        if (box.MaxY > row_max_y[n]) { row_max_y[n] = box.MaxY; }
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                {
                    rows.Add(new List<OcrTextBox> { box });
                    row_min_y.Add(box.MinY);
                    row_max_y.Add(box.MaxY);
                }
            }

            var sb = new StringBuilder();
            for (int n = 0; n < rows.Count; n++)
            {
                if (n > 0)
                {
                    sb.Append('\n');
                }
                var row = rows[n];
                // Rows can collect boxes out of X order because of the greedy grouping, so each
                // row is re-sorted by left edge before joining.
                row.Sort((a, b) => a.MinX.CompareTo(b.MinX));
                string line = string.Empty;
                foreach (var box in row)
                {
                    line = Append(line, box.Text);
                }
                sb.Append(line);
            }
            return sb.ToString();
        }

        private static string Append(string left, string right)
        {
            // Only the right piece is trimmed. An empty piece returns left unchanged, with null
            // turned into an empty string.
            string r = right == null ? string.Empty : right.Trim();
            if (r.Length == 0)
            {
                return left ?? string.Empty;
            }
            if (string.IsNullOrEmpty(left))
            {
                return r;
            }
            char l = left[left.Length - 1];
            char ch = r[0];
            // A space goes in only between two ASCII letters or digits: "Total" + "100" gives
            // "Total 100", while "Total:" + "100" gives "Total:100".
            bool need_space = IsAsciiWord(l) && IsAsciiWord(ch);
            return left + (need_space ? " " : string.Empty) + r;
        }

        private static bool IsAsciiWord(char ch)
        {
            return (ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z');
        }
    }
}
