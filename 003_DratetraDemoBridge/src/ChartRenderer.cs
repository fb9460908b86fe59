/*
 * Renders the demo deck's PNG images with System.Drawing. BuildCharts writes trend.png and mix.png
 * only when their data is present. EnsureAccentBar writes the fixed 14×60 bar once and reuses it
 * afterwards. Each chart draws on a bitmap twice its slide box in pixels. Prepare first sets
 * anti-aliasing and clears to the deck background, and the drawing then uses DeckStyle colors
 * before saving as PNG.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Dratetra.DemoBridge {
    /// <summary>
    /// 用 System.Drawing 画演示用的 PNG：趋势折线图、构成环形图和标题左侧的绿金竖条。
    /// 图片按幻灯片方框的 2 倍像素绘制，Pic 等比缩放后正好铺满方框。
    /// </summary>
    internal static class ChartRenderer {
        private const string FontName = "微软雅黑";

        public static void BuildCharts(Spec spec, string chartsDir) {
            // CreateDirectory succeeds when the folder already exists.
            Directory.CreateDirectory(chartsDir);
            // The trend chart is skipped when Trend is null, and the mix chart when Mix is empty.
            if (spec.Trend != null) DrawTrend(spec.Trend, Path.Combine(chartsDir, "trend.png"));
            if (spec.Mix.Count > 0) DrawMix(spec, Path.Combine(chartsDir, "mix.png"));
        }

        public static void EnsureAccentBar(string path) {
            // An existing file is reused and never redrawn.
            if (File.Exists(path)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // 10 px of green on the left, then a 4 px gold strip on the right.
            using (var bmp = new Bitmap(14, 60))
            using (var g = Graphics.FromImage(bmp)) {
                using (var green = new SolidBrush(DeckStyle.Green)) g.FillRectangle(green, 0, 0, 10, 60);
                using (var gold = new SolidBrush(DeckStyle.Gold)) g.FillRectangle(gold, 10, 0, 4, 60);
                bmp.Save(path, ImageFormat.Png);
            }
        }

        // 840×380 pt 方框 → 1680×760 px：网格线 + 面积折线 + 数据点与数值标签。
        private static void DrawTrend(Trend t, string path) {
            // The plot area is 1680−130−60 = 1490 px wide and 760−60−90 = 610 px tall.
            const int w = 1680, h = 760, left = 130, right = 60, top = 60, bottom = 90;
            int n = t.Values.Count;
            // The value range always includes zero. For example, values 20..80 give min 0 and max
            // 80.
            double max = Math.Max(0, t.Values.Max()), min = Math.Min(0, t.Values.Min());
            // When every value is zero, max becomes 1 to avoid dividing by zero.
            if (max - min <= 0) max = min + 1;
            float plotW = w - left - right, plotH = h - top - bottom;
            // A single point is centred. Otherwise points are evenly spaced: with n = 5, i = 1
            // maps to 130 + 1490/4 = 502.5.
            Func<int, float> px = i => left + (n == 1 ? plotW / 2 : plotW * i / (n - 1));
            // The axis is inverted: v = max maps to y = 60 and v = min maps to y = 670.
            Func<double, float> py = v => (float)(top + plotH * (max - v) / (max - min));
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontName, 22f, GraphicsUnit.Pixel))
            using (var bold = new Font(FontName, 24f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var muted = new SolidBrush(DeckStyle.Muted))
            using (var ink = new SolidBrush(DeckStyle.Ink))
            using (var grid = new Pen(DeckStyle.Border, 1.5f))
            using (var line = new Pen(DeckStyle.Green, 5f) { LineJoin = LineJoin.Round })
            using (var dot = new SolidBrush(DeckStyle.Gold)) {
                Prepare(g);
                var rightAlign = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center };
                var center = new StringFormat { Alignment = StringAlignment.Center };
                // Five gridlines at quarters of the range. With min 0 and max 80 they sit at 0,
                // 20, 40, 60 and 80.
                for (int k = 0; k <= 4; k++) {
                    double v = min + (max - min) * k / 4;
                    float y = py(v);
                    g.DrawLine(grid, left, y, w - right, y);
                    g.DrawString(Num(v), font, muted, new RectangleF(0, y - 20, left - 14, 40), rightAlign);
                }
                g.DrawString(t.Unit, font, muted, new RectangleF(0, 8, left - 14, 40), rightAlign);
                var pts = Enumerable.Range(0, n).Select(i => new PointF(px(i), py(t.Values[i]))).ToArray();
                // Two points at py(min), under the last and first data points, close the shaded
                // area down to the bottom of the plot.
                var area = pts.Concat(new[] { new PointF(pts[n - 1].X, py(min)), new PointF(pts[0].X, py(min)) }).ToArray();
                // Alpha 48 makes the area fill a translucent green.
                using (var fill = new SolidBrush(Color.FromArgb(48, DeckStyle.Green))) g.FillPolygon(fill, area);
                // DrawLines needs at least two points, so one value gets only its dot.
                if (n > 1) g.DrawLines(line, pts);
                for (int i = 0; i < n; i++) {
                    g.FillEllipse(dot, pts[i].X - 9, pts[i].Y - 9, 18, 18);
                    // The value sits 46 px above the dot. The next line puts the label from Labels
                    // at the same index below the plot.
                    g.DrawString(Num(t.Values[i]), bold, ink, new RectangleF(pts[i].X - 100, pts[i].Y - 46, 200, 34), center);
                    g.DrawString(t.Labels[i], font, muted, new RectangleF(px(i) - 100, h - bottom + 18, 200, 40), center);
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }

        // 430×360 pt 方框 → 860×720 px：按 MixColors 顺序画环形图，图例由幻灯片另行绘制。
        private static void DrawMix(Spec spec, string path) {
            // A 600 px ring centred in an 860×720 image, so its box starts at (130, 60).
            const int w = 860, h = 720, d = 600;
            var box = new RectangleF((w - d) / 2f, (h - d) / 2f, d, d);
            double total = spec.Mix.Sum(m => m.Value);
            using (var bmp = new Bitmap(w, h))
            using (var g = Graphics.FromImage(bmp))
            using (var sep = new Pen(DeckStyle.Bg, 4f))
            using (var font = new Font(FontName, 34f, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var greenBrush = new SolidBrush(DeckStyle.Green)) {
                Prepare(g);
                // GDI+ measures angles clockwise from 3 o'clock, so −90 starts the first slice at
                // 12 o'clock.
                float start = -90f;
                for (int i = 0; i < spec.Mix.Count; i++) {
                    // For example, values 3 and 1 give sweeps of 270° and 90°. If the total is not
                    // positive, every sweep is zero.
                    float sweep = total > 0 ? (float)(360.0 * spec.Mix[i].Value / total) : 0f;
                    // Skipped entries still advance i, so each entry keeps color MixColors[i %
                    // length] by its position in Mix.
                    if (sweep <= 0) continue;
                    using (var b = new SolidBrush(DeckStyle.MixColors[i % DeckStyle.MixColors.Length])) g.FillPie(b, box.X, box.Y, box.Width, box.Height, start, sweep);
                    // Outlining in the background color draws the gaps between slices.
                    g.DrawPie(sep, box.X, box.Y, box.Width, box.Height, start, sweep);
                    start += sweep;
                }
                // A 336 px disc in the background color covers the centre, turning the pie into a
                // ring.
                float hole = d * 0.56f;
                using (var bg = new SolidBrush(DeckStyle.Bg)) g.FillEllipse(bg, (w - hole) / 2, (h - hole) / 2, hole, hole);
                g.DrawString("构成", font, greenBrush, new RectangleF(0, 0, w, h),
                    new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                bmp.Save(path, ImageFormat.Png);
            }
        }

        private static void Prepare(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(DeckStyle.Bg);
        }

        private static string Num(double v) {
            // The invariant culture gives comma grouping and at most two decimals on any locale.
            // For example, 1234.567 becomes "1,234.57" and 2.0 becomes "2".
            return v.ToString("#,0.##", CultureInfo.InvariantCulture);
        }
    }
}
