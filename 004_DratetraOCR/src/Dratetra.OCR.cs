/*
 * Runs a three-stage text recognition pipeline over an image file with ONNX Runtime models, and
 * can write recognized lines to a text file beside the image. PpOcrEngine.Run loads the image and
 * bounds its size, then finds text regions on a detection probability map. It cuts each region out
 * as an upright crop, rotates by 180 degrees the crops the classifier puts in class 1, and decodes
 * each crop into characters. Boxes, crops and recognition results stay aligned by list index from
 * detection to the end. Box coordinates are mapped back to the raw image using the scale and
 * padding recorded during preparation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Dratetra.OCR
{
    /// <summary>
    /// Stands apart from the engine: it needs only the text lines and the image path they came
    /// from.
    /// </summary>
    public static class OcrTextFileWriter
    {
        /// <summary>
        /// Picks name.txt in the image's folder, and when that exists tries name (2).txt, name
        /// (3).txt and so on. The search stops once name (999).txt has been tried, and that last
        /// candidate is written even if it exists. The chosen path is returned.
        /// </summary>
        public static string Save(IList<string> lines, string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) throw new ArgumentException("图片路径为空。", "imagePath");

            var baseDir = Path.GetDirectoryName(Path.GetFullPath(imagePath));
            var name = Path.GetFileNameWithoutExtension(imagePath);
            // Falls back to the current directory when no directory can be taken from the full
            // path.
            if (string.IsNullOrEmpty(baseDir)) baseDir = Directory.GetCurrentDirectory();

            var path = Path.Combine(baseDir, name + ".txt");
            var index = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(baseDir, name + " (" + index.ToString(CultureInfo.InvariantCulture) + ").txt");
                index++;
                if (index > 999) break;
            }

            // Lines are joined with CRLF and get no trailing break. A null list gives an empty
            // file, and a null entry gives an empty line.
            var sb = new StringBuilder();
            if (lines != null)
            {
                for (var i = 0; i < lines.Count; i++)
                {
                    if (i > 0) sb.Append("\r\n");
                    sb.Append(lines[i] ?? string.Empty);
                }
            }

            // The true flag makes the file start with a UTF-8 byte order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
            return path;
        }
    }

    /// <summary>
    /// One recognized text line: Box holds four corners in raw-image pixels, and Score is the mean
    /// confidence of the kept characters.
    /// </summary>
    internal sealed class OcrLine
    {
        public PointD[] Box;
        public string Text;
        public double Score;
    }

    /// <summary>
    /// Owns the three model sessions and the character table, and Dispose releases the sessions.
    /// </summary>
    internal sealed class PpOcrEngine : IDisposable
    {
        /// <summary>
        /// MaxSide and MinSide bound the prepared image. WidthHeightRatio and LetterboxMinHeight
        /// decide when rows are padded above and below. LimitSideLen is the smallest side fed to
        /// detection.
        /// </summary>
        const int MaxSide = 2000;
        const int MinSide = 30;
        const double WidthHeightRatio = 8.0;
        const int LetterboxMinHeight = 30;
        const int LimitSideLen = 736;
        /// <summary>
        /// DetThresh binarizes the probability map. BoxThresh is the lowest region score kept, and
        /// UnclipRatio sets how far each box is grown.
        /// </summary>
        const double DetThresh = 0.3;
        const double BoxThresh = 0.5;
        const double UnclipRatio = 1.6;
        /// <summary>
        /// The classifier input is fixed at 48x192, and crops are sent in batches of six.
        /// </summary>
        const int ClsHeight = 48;
        const int ClsWidth = 192;
        const int ClsBatch = 6;
        /// <summary>
        /// Recognition input is 48 high and at least about 320 wide, widened per batch for long
        /// crops.
        /// </summary>
        const int RecHeight = 48;
        const int RecBaseWidth = 320;
        const int RecBatch = 6;
        const double TextScore = 0.5;
        const double ClsThresh = 0.9;

        /// <summary>
        /// Holds original/prepared size ratios and the rows padded on top, which MapToOrigin
        /// undoes. The defaults of 1, 1 and 0 leave coordinates unchanged.
        /// </summary>
        sealed class PreparedImage
        {
            public double RatioH = 1;
            public double RatioW = 1;
            public int PadTop;
        }

        sealed class RecItem
        {
            public string Text;
            public double Score;
        }

        readonly InferenceSession _det;
        readonly InferenceSession _cls;
        readonly InferenceSession _rec;
        readonly string[] _chars;
        readonly string _detInputName, _clsInputName, _recInputName;

        public PpOcrEngine(string modelDir)
        {
            _det = CreateSession(Path.Combine(modelDir, "ch_PP-OCRv4_det_infer.onnx"));
            _cls = CreateSession(Path.Combine(modelDir, "ch_ppocr_mobile_v2.0_cls_infer.onnx"));
            _rec = CreateSession(Path.Combine(modelDir, "ch_PP-OCRv4_rec_infer.onnx"));
            // Each model is fed through the first input name it declares.
            _detInputName = _det.InputMetadata.Keys.First();
            _clsInputName = _cls.InputMetadata.Keys.First();
            _recInputName = _rec.InputMetadata.Keys.First();

            string characters;
            if (!_rec.ModelMetadata.CustomMetadataMap.TryGetValue("character", out characters) || string.IsNullOrEmpty(characters))
                throw new InvalidOperationException("识别模型缺少 character 元数据。");
            // The recognizer's output class count must equal _chars.Length, which Recognize checks
            // against the output size.
            var dictionaryLines = SplitLines(characters);
            // CTC class 0 = blank, middle = dictionary, last = ' '.
            _chars = new string[dictionaryLines.Length + 2];
            _chars[0] = "blank";
            for (var i = 0; i < dictionaryLines.Length; i++) _chars[i + 1] = dictionaryLines[i];
            _chars[_chars.Length - 1] = " ";
        }

        public void Dispose()
        {
            _det.Dispose(); _cls.Dispose(); _rec.Dispose();
        }

        static InferenceSession CreateSession(string path)
        {
            // Only errors are logged, the CPU memory arena is off, and every graph optimization is
            // enabled.
            var options = new SessionOptions { LogSeverityLevel = OrtLoggingLevel.ORT_LOGGING_LEVEL_ERROR, EnableCpuMemArena = false, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            return new InferenceSession(path, options);
        }

        /// <summary>
        /// Looks up a DenseTensor&lt;float&gt; constructor taking an Array and a bool, public or
        /// not. The lookup yields null when no such constructor exists.
        /// </summary>
        static readonly ConstructorInfo DenseTensorFromArray = typeof(DenseTensor<float>).GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Array), typeof(bool) }, null);

        static DenseTensor<float> CreateTensor(float[,,,] data)
        {
            if (DenseTensorFromArray == null) throw new InvalidOperationException("当前推理库版本不支持从数组创建输入张量。");
            // Wraps the 4-D array directly, passing false as the bool argument.
            return (DenseTensor<float>)DenseTensorFromArray.Invoke(new object[] { data, false });
        }

        static string[] SplitLines(string text)
        {
            // "\r\n" comes first in the alternation, so a CRLF pair splits once instead of leaving
            // an empty entry.
            var parts = Regex.Split(text, "\r\n|\r|\n|\u000B|\u000C|\u001C|\u001D|\u001E|\u0085|\u2028|\u2029");
            // Drops only one trailing empty entry. For example, "a\nb\n" gives a and b, while
            // "a\n\n" gives a and an empty entry.
            if (parts.Length > 0 && parts[parts.Length - 1].Length == 0 && text.Length > 0)
            {
                var last = text[text.Length - 1];
                switch (last)
                {
                    case '\r':
                    case '\n':
                    case '\u000B':
                    case '\u000C':
                    case '\u001C':
                    case '\u001D':
                    case '\u001E':
                    case '\u0085':
                    case '\u2028':
                    case '\u2029':
                        Array.Resize(ref parts, parts.Length - 1);
                        break;
                }
            }
            return parts;
        }

        // ---------------------------------------------------------------- Top level
        public List<OcrLine> Run(string imagePath)
        {
            // Returns an empty list when nothing is detected. Otherwise each result keeps the box
            // of the same index from the sorted box list.
            var results = new List<OcrLine>();
            using (var raw = ImageOps.LoadBgr(imagePath))
            {
                PreparedImage record;
                using (var prepared = Prepare(raw, out record))
                {
                    List<PointD[]> boxes;
                    using (var resized = ResizeForDet(prepared, out var resizeH, out var resizeW))
                        boxes = Geometry.SortBoxes(Detect(resized, resizeH, resizeW, prepared.Height, prepared.Width));
                    if (boxes.Count == 0) return results;

                    var crops = new List<Mat>();
                    List<Mat> angled = null;
                    try
                    {
                        // crops, angled and items all follow the order of boxes, so index i refers
                        // to the same region in each list.
                        foreach (var b in boxes) crops.Add(RotateCrop(prepared, b));
                        angled = Classify(crops);
                        var items = Recognize(angled);

                        for (var i = 0; i < boxes.Count; i++)
                        {
                            // Lines whose mean character confidence is below 0.5 are dropped,
                            // including lines with no characters, since those score 0.
                            if (items[i].Score < TextScore) continue;
                            results.Add(new OcrLine
                            {
                                Box = MapToOrigin(boxes[i], record, raw.Width, raw.Height),
                                Text = items[i].Text,
                                Score = items[i].Score,
                            });
                        }
                    }
                    finally
                    {
                        foreach (var m in crops) m.Dispose();
                        if (angled != null) foreach (var m in angled) m.Dispose();
                    }
                }
            }
            return results;
        }

        // ---------------------------------------------------------- Preprocessing

        static Mat Prepare(Mat raw, out PreparedImage record)
        {
            // Each step disposes an intermediate image it made itself, but never the caller's raw
            // image, which the caller disposes.
            record = new PreparedImage();
            Mat image = raw;
            var height = image.Height;
            var width = image.Width;

            // Shrinks so the long side is about 2000 and both sides are multiples of 32. The
            // ratios record original/new size for mapping back.
            if (Math.Max(height, width) > MaxSide)
            {
                var ratio = (double)MaxSide / Math.Max(height, width);
                var resizeH = RoundTo32((int)(height * ratio));
                var resizeW = RoundTo32((int)(width * ratio));
                var resized = ImageOps.ResizeLinear(image, resizeW, resizeH);
                if (!ReferenceEquals(image, raw)) image.Dispose();
                image = resized;
                record.RatioH = (double)height / resizeH;
                record.RatioW = (double)width / resizeW;
            }

            height = image.Height;
            width = image.Width;
            // Enlarges when the short side is under 30. This overwrites the ratios recorded by the
            // previous step.
            if (Math.Min(height, width) < MinSide)
            {
                var ratio = (double)MinSide / Math.Min(height, width);
                var resizeH = RoundTo32((int)(height * ratio));
                var resizeW = RoundTo32((int)(width * ratio));
                var resized = ImageOps.ResizeLinear(image, resizeW, resizeH);
                if (!ReferenceEquals(image, raw)) image.Dispose();
                image = resized;
                record.RatioH = (double)height / resizeH;
                record.RatioW = (double)width / resizeW;
            }

            height = image.Height;
            width = image.Width;
            var tooWide = (double)width / height > WidthHeightRatio;
            if (height <= LetterboxMinHeight || tooWide)
            {
                // The target height is twice max(width/8, 30), and half the gap is added top and
                // bottom. For example, 30x400 (h x w) becomes 100 high with 35 rows on each side.
                // A 100x1000 image becomes 250 high with 75 rows on each side.
                var diff = (int)(Math.Abs(Math.Max((int)(width / WidthHeightRatio), LetterboxMinHeight) * 2 - height) / 2.0);
                var padded = ImageOps.PadTopBottom(image, diff, diff);
                if (!ReferenceEquals(image, raw)) image.Dispose();
                image = padded;
                record.PadTop = diff;
            }
            return image;
        }

        /// <summary>
        /// Rounds to the nearest multiple of 32, so values under 16 become 0; ResizeForDet rejects
        /// that.
        /// </summary>
        static int RoundTo32(int value) => (int)(Numeric.RoundEven(value / 32.0) * 32);

        static Mat ResizeForDet(Mat img, out int resizeH, out int resizeW)
        {
            // Upscales so the short side reaches 736 and never downscales. For example, a 500x900
            // image: ratio 1.472, height 736, width 1324.8 truncated to 1324, which rounds to
            // 1312.
            var minSide = Math.Min(img.Height, img.Width);
            var detRatio = minSide < LimitSideLen ? (double)LimitSideLen / minSide : 1.0;
            resizeH = RoundTo32((int)(img.Height * detRatio));
            resizeW = RoundTo32((int)(img.Width * detRatio));
            if (resizeH <= 0 || resizeW <= 0) throw new InvalidOperationException("检测输入尺寸无效。");
            return ImageOps.ResizeLinear(img, resizeW, resizeH);
        }

        // ------------------------------------------------------------ Stage 1: DET

        List<PointD[]> Detect(Mat img, int resizeH, int resizeW, int prepH, int prepW)
        {
            var tensor = new float[1, 3, resizeH, resizeW];
            ImageOps.WriteNormalized(img, resizeH, resizeW, tensor, 0);
            var input = CreateTensor(tensor);
            using (var outputs = _det.Run(new[] { NamedOnnxValue.CreateFromTensor(_detInputName, input) }))
            {
                // The detector must return one probability per input pixel; any other output
                // length throws.
                var arr = outputs[0].AsTensor<float>().ToArray();
                int ph = resizeH, pw = resizeW;
                if (arr.Length != ph * pw) throw new InvalidOperationException("检测模型输出尺寸与输入尺寸不一致。");
                var boxes = new List<PointD[]>();
                DbPostprocess(arr, ph, pw, prepH, prepW, boxes);
                return FilterTagDetRes(boxes, prepH, prepW);
            }
        }

        /// <summary>
        /// Thresholds the map at 0.3 and dilates the mask. Each 8-connected region is then passed
        /// to ProcessComponent, with points in map coordinates.
        /// </summary>
        static void DbPostprocess(float[] pred, int ph, int pw, int destH, int destW, List<PointD[]> boxes)
        {
            var n = ph * pw;
            var bitmap = new bool[n];
            for (var i = 0; i < n; i++) bitmap[i] = pred[i] > DetThresh;

            // Dilate (2x2): out |= left | top | top-left.
            var dilated = new bool[n];
            for (var y = 0; y < ph; y++)
            {
                var row = y * pw;
                var up = row - pw;
                for (var x = 0; x < pw; x++)
                {
                    var v = bitmap[row + x];
                    if (!v && x > 0) v = bitmap[row + x - 1];
                    if (!v && y > 0) v = bitmap[up + x];
                    if (!v && y > 0 && x > 0) v = bitmap[up + x - 1];
                    dilated[row + x] = v;
                }
            }

            // The breadth-first search marks each pixel visited when it is queued, so no pixel
            // joins two components or is queued twice.
            var visited = new bool[n];
            var queue = new Queue<int>();
            var component = new List<PointD>();
            for (var sy = 0; sy < ph; sy++)
            for (var sx = 0; sx < pw; sx++)
            {
                var start = sy * pw + sx;
                if (!dilated[start] || visited[start]) continue;
                component.Clear();
                visited[start] = true;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var v = queue.Dequeue();
                    var y = v / pw;
                    var x = v % pw;
                    component.Add(new PointD(x, y));
                    for (var dy = -1; dy <= 1; dy++) for (var dx = -1; dx <= 1; dx++)
                    {
                        if (dx == 0 && dy == 0) continue;
                        var nx = x + dx; var ny = y + dy;
                        if (nx < 0 || ny < 0 || nx >= pw || ny >= ph) continue;
                        var ni = ny * pw + nx;
                        if (dilated[ni] && !visited[ni]) { visited[ni] = true; queue.Enqueue(ni); }
                    }
                }
                ProcessComponent(component, pred, ph, pw, destH, destW, boxes);
            }
        }

        /// <summary>
        /// Fits a rotated rectangle to the component's hull and rejects thin or low-scoring
        /// regions. It then grows the box and fits again, and scales the corners from map size to
        /// prepared-image size.
        /// </summary>
        static void ProcessComponent(List<PointD> comp, float[] pred, int ph, int pw,
            int destH, int destW, List<PointD[]> boxes)
        {
            var hull = Geometry.ConvexHull(comp);
            if (hull.Count < 3) return;
            PointD[] rect; double rawW, rawH;
            if (!Geometry.TryMinAreaRect(hull, out rect, out rawW, out rawH)) return;
            double rawSide;
            var quad = Geometry.GetMiniBoxes(rect, rawW, rawH, out rawSide);
            // A short side under 3 map pixels is discarded before scoring.
            if (rawSide < 3) return;
            if (Geometry.BoxScoreFast(pred, ph, pw, quad) < BoxThresh) return;

            // Grows the quad by UnclipRatio, re-hulls the offset outline and fits a new rectangle.
            // The grown box must have a short side of at least 5.
            var offset = Geometry.Unclip(quad, UnclipRatio);
            var grown = Geometry.ConvexHull(offset);
            PointD[] rect2; double w2, h2;
            if (!Geometry.TryMinAreaRect(grown, out rect2, out w2, out h2)) return;
            double side;
            var finalQuad = Geometry.GetMiniBoxes(rect2, w2, h2, out side);
            if (side < 5) return;

            // Scales each map coordinate to the prepared image. For example, x 368 on a 736-wide
            // map with destW 500 becomes 250, clamped to 0..destW.
            var r = new PointD[4];
            for (var i = 0; i < 4; i++)
            {
                r[i] = new PointD(
                    Numeric.Clamp(Numeric.RoundEven(finalQuad[i].X / pw * destW), 0, destW),
                    Numeric.Clamp(Numeric.RoundEven(finalQuad[i].Y / ph * destH), 0, destH));
            }
            boxes.Add(r);
        }

        /// <summary>
        /// Orders each box clockwise and clips it inside the image with truncation to whole pixels.
        /// Boxes whose first edge or side edge is 3 pixels or less are dropped.
        /// </summary>
        static List<PointD[]> FilterTagDetRes(List<PointD[]> boxes, int imgH, int imgW)
        {
            var result = new List<PointD[]>();
            foreach (var raw in boxes)
            {
                var ordered = Geometry.OrderPointsClockwise(raw);
                var clipped = new PointD[4];
                for (var i = 0; i < 4; i++)
                {
                    clipped[i] = new PointD(
                        (int)Math.Min(Math.Max(ordered[i].X, 0), imgW - 1),
                        (int)Math.Min(Math.Max(ordered[i].Y, 0), imgH - 1));
                }
                var width = (int)Geometry.Distance(clipped[0], clipped[1]);
                var height = (int)Geometry.Distance(clipped[0], clipped[3]);
                if (width > 3 && height > 3) result.Add(clipped);
            }
            return result;
        }

        // -------------------------------------------------- Stage 2/3: crop + batching

        static Mat RotateCrop(Mat img, PointD[] points)
        {
            // The crop size takes the longer of the two opposite edges, so a skewed quad is not
            // cut short.
            var cropW = (int)Math.Max(Geometry.Distance(points[0], points[1]), Geometry.Distance(points[2], points[3]));
            var cropH = (int)Math.Max(Geometry.Distance(points[0], points[3]), Geometry.Distance(points[1], points[2]));
            if (cropW <= 0 || cropH <= 0) throw new InvalidOperationException("裁剪尺寸无效。");
            var warp = ImageOps.WarpCubic(img, points, cropW, cropH);
            // Tall crops are turned a quarter turn. For example, a 20-wide, 60-high crop has ratio
            // 3.0 and is rotated.
            if (warp.Height * 1.0 / warp.Width >= 1.5)
            {
                var rotated = ImageOps.Rot90CounterClockwise(warp);
                warp.Dispose();
                return rotated;
            }
            return warp;
        }

        /// <summary>
        /// Returns a list parallel to crops, where entries classified as class 1 above 0.9 are
        /// replaced by a 180-degree rotation.
        /// </summary>
        List<Mat> Classify(List<Mat> crops)
        {
            var n = crops.Count;
            var result = new List<Mat>(crops);
            if (n == 0) return result;
            var ratios = new double[n];
            for (var i = 0; i < n; i++) ratios[i] = crops[i].Width * 1.0 / crops[i].Height;
            // Sorting by aspect ratio groups crops of similar shape into each batch; results are
            // written back by original index.
            var order = Enumerable.Range(0, n).OrderBy(i => ratios[i]).ToArray();

            for (var start = 0; start < n; start += ClsBatch)
            {
                var end = Math.Min(n, start + ClsBatch);
                var batch = end - start;
                var tensor = new float[batch, 3, ClsHeight, ClsWidth];
                for (var i = 0; i < batch; i++)
                {
                    var crop = crops[order[start + i]];
                    var ratio = crop.Width * 1.0 / crop.Height;
                    // Keeps aspect at height 48, capped at 192 wide. For example, a 100x40 crop
                    // has ratio 2.5 and becomes 120 wide.
                    var target = (int)Math.Ceiling(ClsHeight * ratio);
                    if (target > ClsWidth) target = ClsWidth;
                    if (target <= 0) target = 1;
                    using (var resized = ImageOps.ResizeLinear(crop, target, ClsHeight))
                        ImageOps.WriteNormalized(resized, ClsHeight, ClsWidth, tensor, i);
                }
                var input = CreateTensor(tensor);
                using (var outputs = _cls.Run(new[] { NamedOnnxValue.CreateFromTensor(_clsInputName, input) }))
                {
                    var probs = outputs[0].AsTensor<float>().ToArray();
                    for (var i = 0; i < batch; i++)
                    {
                        // The classifier output holds two probabilities per crop. Ties pick class
                        // 0, so a crop is rotated only when class 1 wins and exceeds 0.9.
                        var best = probs[i * 2 + 1] > probs[i * 2] ? 1 : 0;
                        var bestProb = probs[i * 2 + best];
                        if (best == 1 && !(bestProb <= ClsThresh))
                        {
                            var index = order[start + i];
                            var rotated = ImageOps.Rotate180(crops[index]);
                            result[index].Dispose();
                            result[index] = rotated;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns results in the same order as the input crops, whatever order the batches ran in.
        /// </summary>
        List<RecItem> Recognize(List<Mat> crops)
        {
            var n = crops.Count;
            var items = new RecItem[n];
            if (n == 0) return new List<RecItem>();
            var ratios = new double[n];
            for (var i = 0; i < n; i++) ratios[i] = crops[i].Width * 1.0 / crops[i].Height;
            var order = Enumerable.Range(0, n).OrderBy(i => ratios[i]).ToArray();

            for (var start = 0; start < n; start += RecBatch)
            {
                var end = Math.Min(n, start + RecBatch);
                var batch = end - start;
                // The batch width is 48 times the largest aspect ratio in the batch, but never
                // below the base ratio 320/48. For example, a largest ratio of 10 gives a width of
                // 480.
                var maxRatio = (double)RecBaseWidth / RecHeight;
                for (var i = 0; i < batch; i++)
                {
                    var r = ratios[order[start + i]];
                    if (r > maxRatio) maxRatio = r;
                }
                var padWidth = (int)(RecHeight * maxRatio);
                if (padWidth <= 0) padWidth = 1;
                var tensor = new float[batch, 3, RecHeight, padWidth];
                for (var i = 0; i < batch; i++)
                {
                    var crop = crops[order[start + i]];
                    var ratio = crop.Width * 1.0 / crop.Height;
                    var target = (int)Math.Ceiling(RecHeight * ratio);
                    // Each crop keeps its aspect at height 48, capped at the batch width.
                    var fit = target > padWidth ? padWidth : target;
                    if (fit <= 0) fit = 1;
                    using (var resized = ImageOps.ResizeLinear(crop, fit, RecHeight))
                        ImageOps.WriteNormalized(resized, RecHeight, padWidth, tensor, i);
                }
                var input = CreateTensor(tensor);
                using (var outputs = _rec.Run(new[] { NamedOnnxValue.CreateFromTensor(_recInputName, input) }))
                {
                    var probs = outputs[0].AsTensor<float>().ToArray();
                    var classes = _chars.Length;
                    // The output must split into batch x timesteps x classes. The timestep count
                    // is derived from the length rather than read from a shape.
                    if (probs.Length % (batch * classes) != 0) throw new InvalidOperationException("识别模型输出尺寸与字典不一致。");
                    var timesteps = probs.Length / (batch * classes);
                    for (var i = 0; i < batch; i++)
                        items[order[start + i]] = DecodeCtc(probs, i * timesteps * classes, timesteps, classes);
                }
            }
            return items.ToList();
        }

        /// <summary>
        /// Greedy CTC decoding takes the top class per timestep, collapses repeats and drops
        /// blanks. The score is the mean top probability of the kept steps.
        /// </summary>
        RecItem DecodeCtc(float[] probs, int offset, int timesteps, int classes)
        {
            var text = new StringBuilder();
            var scoreSum = 0.0;
            var kept = 0;
            var previous = -1;
            for (var step = 0; step < timesteps; step++)
            {
                var start = offset + step * classes;
                // Strict ">" keeps the lowest class on ties, like NumPy argmax.
                var best = 0;
                var bestScore = probs[start];
                for (var c = 1; c < classes; c++)
                {
                    var s = probs[start + c];
                    if (s > bestScore) { bestScore = s; best = c; }
                }
                // A repeat is collapsed only when adjacent. For example, top classes 0,5,5,0,5,7
                // keep 5, 5, 7, because the blank between them resets previous.
                if (best == previous) continue;
                previous = best;
                if (best == 0) continue;
                // The last class is emitted as a space, matching the table built in the
                // constructor.
                if (best == _chars.Length - 1) text.Append(' '); else text.Append(_chars[best]);
                scoreSum += bestScore;
                kept++;
            }
            // With no kept characters the text is empty and the score is 0.
            return new RecItem { Text = text.ToString(), Score = kept == 0 ? 0 : scoreSum / kept };
        }

        // --------------------------------------------------------- Coordinate mapping

        static PointD[] MapToOrigin(PointD[] box, PreparedImage prepared, int rawW, int rawH)
        {
            // Removes the top padding, scales by the recorded ratios and clamps into the raw
            // image. For example, PadTop 35 and RatioH 1 map y 35 to 0.
            var result = new PointD[4];
            for (var i = 0; i < 4; i++)
            {
                var x = (box[i].X - 0) * prepared.RatioW;
                var y = (box[i].Y - prepared.PadTop) * prepared.RatioH;
                if (x < 0) x = 0;
                if (y < 0) y = 0;
                if (x > rawW) x = rawW;
                if (y > rawH) y = rawH;
                result[i] = new PointD(x, y);
            }
            return result;
        }
    }
}
