/*
 * Runs local OCR on an image file and shapes the recognized lines in one of three ways: plain
 * trimmed text lines with an average score and timing, a grid of cell strings, or a table layout
 * with merged regions. Every public entry rejects a blank path, calls OcrRuntime.EnsureLoaded, and
 * then goes through RecognizeCore for the raw lines. The table paths first reduce each detected
 * polygon to an axis-aligned OcrTextBox through BoxesFromLines.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dratetra.Core.Common;

namespace Dratetra.OCR
{
    public static class OcrEngine
    {
        public static OcrTextResult Recognize(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new DratetraException("没有选择图片。");
            }
            // The stopwatch also covers EnsureLoaded, so ElapsedMs includes whatever time that
            // call takes, not just recognition.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            OcrRuntime.EnsureLoaded();
            var detected = RecognizeCore(imagePath);
            sw.Stop();
            var result = new OcrTextResult { ElapsedMs = (long)sw.Elapsed.TotalMilliseconds };
            double total = 0;
            int count = 0;
            // Blank or null lines are dropped, and their scores are left out of the average. For
            // example, two non-empty lines scoring 0.9 and 0.7 give 0.8.
            foreach (var d in detected)
            {
                var text = d.Text == null ? string.Empty : d.Text.Trim();
                if (text.Length == 0)
                {
                    continue;
                }
                result.Lines.Add(text);
                total += d.Score;
                count++;
            }
            // With no non-empty lines, AverageScore stays null instead of dividing by zero.
            if (count > 0)
            {
                result.AverageScore = total / count;
            }
            return result;
        }

        public static string[,] RecognizeTable(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new DratetraException("没有选择图片。");
            }
            OcrRuntime.EnsureLoaded();
            return OcrTableBuilder.Build(BuildBoxes(imagePath));
        }

        // 带合并区域的表格版式：先按图片结构化，再按红色框线构建，最后退回纯文本框布局。
        public static OcrTableLayout RecognizeTableLayout(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new DratetraException("没有选择图片。");
            }
            OcrRuntime.EnsureLoaded();
            var lines = RecognizeCore(imagePath);
            var boxes = BoxesFromLines(lines);
            // The BGR image is needed only by the first two strategies, so it is disposed before
            // the text-only fallback runs.
            using (var bgr = ImageOps.LoadBgr(imagePath))
            {
                var structured = OcrTableStructurer.BuildWithImage(boxes, bgr);
                if (structured != null)
                {
                    return structured;
                }
                // The callback lets the builder test any pixel rectangle for red ruling lines.
                // RedRatio treats x1 and y1 as exclusive.
                var redLineLayout = OcrTableBuilder.BuildStructured(
                    boxes, bgr.Width, bgr.Height,
                    (x0, y0, x1, y1) => RedRatio(bgr, x0, y0, x1, y1));
                if (redLineLayout != null)
                {
                    return redLineLayout;
                }
            }
            return OcrTableBuilder.BuildLayout(boxes);
        }

        // 矩形框内红色像素占比
        private static double RedRatio(Mat image, int x0, int y0, int x1, int y1)
        {
            // Coordinates are clamped to the image, and an empty or inverted box counts as no red.
            // Pixels are read from Bgr as three interleaved bytes in B, G, R order with a row
            // stride of Width × 3. For example, x 2, y 1 in a 100-wide image starts at index 306.
            if (image == null)
            {
                return 0;
            }
            if (x0 < 0) { x0 = 0; }
            if (y0 < 0) { y0 = 0; }
            if (x1 > image.Width) { x1 = image.Width; }
            if (y1 > image.Height) { y1 = image.Height; }
            if (x1 <= x0 || y1 <= y0)
            {
                return 0;
            }
            long total = 0;
            long red = 0;
            for (int y = y0; y < y1; y++)
            {
                int row = y * image.Width * 3;
                for (int x = x0; x < x1; x++)
                {
                    int i = row + x * 3;
                    int b = image.Bgr[i];
                    int g = image.Bgr[i + 1];
                    int r = image.Bgr[i + 2];
                    total++;
                    // 红色像素：红通道高、绿蓝通道低且红明显占优
                    if (r > 150 && g < 110 && b < 110 && r - Math.Max(g, b) > 55)
                    {
                        // For example, (r 160, g 100, b 100) counts because 160 − 100 = 60 > 55,
                        // while (r 160, g 109, b 50) does not, because 160 − 109 = 51.
                        red++;
                    }
                }
            }
            return total == 0 ? 0 : (double)red / total;
        }

        private static List<OcrTextBox> BuildBoxes(string imagePath)
        {
            return BoxesFromLines(RecognizeCore(imagePath));
        }

        private static List<OcrTextBox> BoxesFromLines(List<OcrLine> lines)
        {
            // Each polygon collapses to its min and max X and Y. Entries whose trimmed text is
            // empty, or that have no points, are skipped, so the result can be shorter than the
            // input but keeps its order.
            var result = new List<OcrTextBox>();
            foreach (var d in lines)
            {
                var text = d.Text == null ? string.Empty : d.Text.Trim();
                if (text.Length == 0 || d.Box == null || d.Box.Length == 0)
                {
                    continue;
                }
                double minX = double.MaxValue;
                double minY = double.MaxValue;
                double maxX = double.MinValue;
                double maxY = double.MinValue;
                for (int i = 0; i < d.Box.Length; i++)
                {
                    var p = d.Box[i];
                    if (p.X < minX) { minX = p.X; }
                    if (p.X > maxX) { maxX = p.X; }
                    if (p.Y < minY) { minY = p.Y; }
                    if (p.Y > maxY) { maxY = p.Y; }
                }
                result.Add(new OcrTextBox(minX, minY, maxX, maxY, text));
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<OcrLine> RecognizeCore(string imagePath)
        {
            // Project exceptions pass through unchanged. Anything else is logged through
            // OcrDiagnostics and rethrown as DratetraException, with the original as the inner
            // exception and its message appended.
            try
            {
                // A new engine is built from OcrRuntime.ModelsDirectory on every call and is
                // disposed even when Run throws.
                using (var engine = new PpOcrEngine(OcrRuntime.ModelsDirectory))
                {
                    return engine.Run(imagePath);
                }
            }
            catch (DratetraException)
            {
                throw;
            }
            catch (Exception ex)
            {
                OcrDiagnostics.Write(ex);
                throw new DratetraException("本地 OCR 引擎运行失败：" + ex.Message, ex);
            }
        }
    }
}
