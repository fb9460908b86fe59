/*
 * Turns an image file into a BGR Mat and supplies the pixel operations used after loading: resize,
 * padding, perspective crop, rotation and tensor writing. LoadBgr checks the path and file size,
 * then opens the file through bitmap types resolved by reflection. It redraws the image onto a
 * 32-bit ARGB canvas whose long side is at most 4200 px, copies the locked pixels out, flattens
 * transparency onto white and then applies the EXIF orientation. Every failure inside LoadBgr
 * surfaces as DratetraException, with reflection wrappers removed first. The geometric helpers
 * each allocate a new Mat and only read their source.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Dratetra.Core.Common;

namespace Dratetra.OCR
{
    /// <summary>
    /// 文档图像预处理基础原语（零第三方依赖）。
    /// </summary>
    internal static class ImageOps
    {
        /// <summary>
        /// 40 × 1024 × 1024 = 41,943,040 bytes, checked against the on-disk length before any
        /// decoding, so oversized files are rejected without being opened as images.
        /// </summary>
        private const long MaxFileBytes = 40L * 1024 * 1024;
        /// <summary>
        /// Upper bound for the longer side of the decoded canvas; larger images are scaled down
        /// proportionally. Orientation is applied after decoding and only swaps or mirrors axes, so
        /// the limit holds for the final Mat as well.
        /// </summary>
        private const int MaxDecodeSide = 4200;

        /// <summary>
        /// EXIF tag number for orientation, matched against each property item's Id in
        /// ReadOrientation.
        /// </summary>
        private const int ExifOrientationId = 274;

        /// <summary>读取文件为 BGR 矩阵（GDI+ 动态加载，自动应用 EXIF 方向并压平到白底）。</summary>
        public static Mat LoadBgr(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new DratetraException("找不到图片文件。");
            }

            // The length is read in its own try, so an I/O or permission error at this stage gets
            // the "cannot read" message instead of going through the decode error translation
            // below.
            long fileLength;
            try
            {
                fileLength = new FileInfo(path).Length;
            }
            catch (Exception ex)
            {
                throw new DratetraException("无法读取图片文件。", ex);
            }

            if (fileLength > MaxFileBytes)
            {
                throw new DratetraException("图片文件超过 40MB，请换一张小一点的图片再试。");
            }

            // The resolved type set is shared by every helper below, and all drawing calls go
            // through reflection on these types.
            var types = Gdi.Types;
            // These are declared outside the try so the finally block can dispose whatever was
            // created before a failure; DisposeQuietly ignores the ones still null.
            FileStream stream = null;
            object bitmap = null;
            object canvas = null;
            object graphics = null;
            try
            {
                stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The stream stays open until after the bitmap is disposed in finally, because a
                // bitmap built from a stream reads from it during its lifetime.
                bitmap = OpenBitmap(types, stream);

                int originalWidth = GetInt(types.Image, bitmap, "Width");
                int originalHeight = GetInt(types.Image, bitmap, "Height");
                if (originalWidth <= 0 || originalHeight <= 0)
                {
                    throw new DratetraException("图片尺寸无效。");
                }

                // Orientation is read from the source image, because the freshly created canvas
                // carries no property items.
                int orientation = ReadOrientation(types, bitmap);
                ComputeDecodeSize(originalWidth, originalHeight, out int targetWidth, out int targetHeight);
                // When no scaling is needed, the canvas matches the source size and
                // ConfigureGraphics picks nearest-neighbor with no pixel offset, so values are
                // copied rather than interpolated.
                bool resize = targetWidth != originalWidth || targetHeight != originalHeight;

                // Redrawing onto a new Format32bppArgb bitmap gives LoadBgr one known byte layout
                // (B, G, R, A per pixel) whatever the file's own pixel format is. The downscale
                // happens in the same step.
                canvas = Activator.CreateInstance(
                    types.Bitmap,
                    targetWidth, targetHeight, Gdi.EnumValue(types.PixelFormat, "Format32bppArgb"));

                graphics = CreateGraphics(types, canvas);
                ConfigureGraphics(types, graphics, resize);
                DrawImage(types, graphics, bitmap, targetWidth, targetHeight);

                int stride;
                // The stride can exceed targetWidth × 4 because of row padding, so it is passed on
                // to FromBgra rather than recomputed.
                byte[] bgra = LockAndCopy(types, canvas, targetWidth, targetHeight, out stride);

                Mat mat = FromBgra(bgra, targetWidth, targetHeight, stride);
                // ApplyOrientation returns null for orientation 1, and then the unrotated mat is
                // returned as is. Otherwise the new copy replaces it and the intermediate is
                // disposed.
                Mat oriented = ApplyOrientation(mat, orientation);
                if (oriented != null)
                {
                    mat.Dispose();
                    mat = oriented;
                }

                return mat;
            }
            catch (DratetraException)
            {
                // Errors that already carry a user-facing message pass through unchanged. Anything
                // else, including exceptions wrapped by a reflective Invoke, is unwrapped and
                // given a message by Translate.
                throw;
            }
            catch (Exception ex)
            {
                throw Translate(Unwrap(ex));
            }
            finally
            {
                // Disposal runs in reverse order of creation: graphics before the canvas it draws
                // on, then the source bitmap, and the stream last.
                DisposeQuietly(graphics);
                DisposeQuietly(canvas);
                DisposeQuietly(bitmap);
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
        }

        /// <summary>决定解码目标尺寸（最长边 ≤ 4200，等比例）。</summary>
        private static void ComputeDecodeSize(int width, int height, out int targetWidth, out int targetHeight)
        {
            // Example: 8400 × 6300 gives ratio 4200 / 8400 = 0.5 and a 4200 × 3150 target.
            // Math.Max(1, …) keeps very thin images valid: 10000 × 1 would otherwise round to 4200
            // × 0.
            targetWidth = width;
            targetHeight = height;
            int longSide = Math.Max(width, height);
            if (longSide <= MaxDecodeSide)
            {
                return;
            }

            double ratio = (double)MaxDecodeSide / longSide;
            targetWidth = Math.Max(1, (int)Math.Round(width * ratio));
            targetHeight = Math.Max(1, (int)Math.Round(height * ratio));
        }

        private static object OpenBitmap(Gdi.TypeSet types, Stream stream)
        {
            // Looks up the constructor taking a single Stream. A missing member is reported as an
            // incomplete component, like every other failed lookup in this class.
            ConstructorInfo ctor = types.Bitmap.GetConstructor(new[] { typeof(Stream) });
            if (ctor == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            return ctor.Invoke(new object[] { stream });
        }

        private static object CreateGraphics(Gdi.TypeSet types, object image)
        {
            // FromImage(Image) gives a drawing surface bound to the canvas, which is passed as the
            // Image parameter type.
            MethodInfo fromImage = types.Graphics.GetMethod("FromImage", new[] { types.Image });
            if (fromImage == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            return fromImage.Invoke(null, new[] { image });
        }

        private static void ConfigureGraphics(Gdi.TypeSet types, object graphics, bool resize)
        {
            // SourceCopy writes source pixels, alpha included, straight onto the canvas instead of
            // blending them with its empty transparent contents, so FromBgra sees the image's real
            // alpha.
            SetEnumProperty(types.Graphics, graphics, "CompositingMode", types.CompositingMode, "SourceCopy");
            // Bicubic interpolation with a high-quality pixel offset is used only when the size
            // changes.
            SetEnumProperty(types.Graphics, graphics, "InterpolationMode", types.InterpolationMode,
                resize ? "HighQualityBicubic" : "NearestNeighbor");
            SetEnumProperty(types.Graphics, graphics, "PixelOffsetMode", types.PixelOffsetMode,
                resize ? "HighQuality" : "None");
        }

        private static void SetEnumProperty(Type type, object instance, string property, Type enumType, string value)
        {
            PropertyInfo prop = type.GetProperty(property);
            if (prop == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            prop.SetValue(instance, Gdi.EnumValue(enumType, value), null);
        }

        private static void DrawImage(Gdi.TypeSet types, object graphics, object image, int width, int height)
        {
            // The DrawImage(Image, Rectangle) overload scales the whole source into the 0, 0,
            // width, height rectangle; this is where the downscale happens.
            MethodInfo draw = types.Graphics.GetMethod("DrawImage", new[] { types.Image, types.Rectangle });
            if (draw == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            draw.Invoke(graphics, new[] { image, CreateRectangle(types, width, height) });
        }

        private static object CreateRectangle(Gdi.TypeSet types, int width, int height)
        {
            ConstructorInfo ctor = types.Rectangle.GetConstructor(new[] { typeof(int), typeof(int), typeof(int), typeof(int) });
            if (ctor == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            // The rectangle is always anchored at 0, 0 and covers the full target size.
            return ctor.Invoke(new object[] { 0, 0, width, height });
        }

        private static int GetInt(Type type, object instance, string property)
        {
            PropertyInfo prop = type.GetProperty(property);
            if (prop == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            // Convert.ToInt32 unboxes the property value; this is used for the image's Width and
            // Height.
            return Convert.ToInt32(prop.GetValue(instance, null));
        }

        private static byte[] LockAndCopy(Gdi.TypeSet types, object bitmap, int width, int height, out int stride)
        {
            // The lock is taken ReadOnly in Format32bppArgb, matching the canvas format, so the
            // bytes need no conversion.
            MethodInfo lockBits = types.Bitmap.GetMethod("LockBits", new[] { types.Rectangle, types.ImageLockMode, types.PixelFormat });
            if (lockBits == null)
            {
                throw new DratetraException("图片读取组件不完整。");
            }

            object data = lockBits.Invoke(
                bitmap,
                new[]
                {
                    CreateRectangle(types, width, height),
                    Gdi.EnumValue(types.ImageLockMode, "ReadOnly"),
                    Gdi.EnumValue(types.PixelFormat, "Format32bppArgb")
                });

            try
            {
                PropertyInfo strideProp = types.BitmapData.GetProperty("Stride");
                PropertyInfo scanProp = types.BitmapData.GetProperty("Scan0");
                if (strideProp == null || scanProp == null)
                {
                    throw new DratetraException("图片读取组件不完整。");
                }

                // Math.Abs reduces a negative stride to its magnitude. The buffer is then filled
                // forward from Scan0 as height rows of stride bytes.
                stride = Math.Abs((int)strideProp.GetValue(data, null));
                IntPtr scan0 = (IntPtr)scanProp.GetValue(data, null);

                // checked makes an overflowing stride × height throw OverflowException, which
                // LoadBgr reports with Translate's generic read-failure message. For the largest
                // canvas the buffer is 16800 × 4200 = 70,560,000 bytes.
                byte[] buffer = new byte[checked(stride * height)];
                Marshal.Copy(scan0, buffer, 0, buffer.Length);
                return buffer;
            }
            finally
            {
                // UnlockBits runs whether or not the copy succeeded. Its own errors are swallowed
                // so they cannot replace the returned buffer or the exception already in flight.
                try
                {
                    MethodInfo unlock = types.Bitmap.GetMethod("UnlockBits", new[] { types.BitmapData });
                    if (unlock != null)
                    {
                        unlock.Invoke(bitmap, new object[] { data });
                    }
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>读取 EXIF 方向（标签 274），无则返回 1。</summary>
        private static int ReadOrientation(Gdi.TypeSet types, object image)
        {
            try
            {
                // Any failure while reading metadata falls through to the default of 1, so
                // orientation never blocks loading.
                PropertyInfo prop = types.Image.GetProperty("PropertyItems");
                Array items = prop == null ? null : prop.GetValue(image, null) as Array;
                if (items == null)
                {
                    return 1;
                }

                // The method returns at the first item whose Id is 274; any later ones are
                // ignored.
                foreach (object item in items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    Type itemType = item.GetType();
                    PropertyInfo idProp = itemType.GetProperty("Id");
                    if (idProp == null || (int)idProp.GetValue(item, null) != ExifOrientationId)
                    {
                        continue;
                    }

                    PropertyInfo valueProp = itemType.GetProperty("Value");
                    byte[] raw = valueProp == null ? null : valueProp.GetValue(item, null) as byte[];
                    if (raw == null || raw.Length < 2)
                    {
                        return 1;
                    }

                    // The first two bytes are combined as a little-endian 16-bit value, so bytes
                    // 06 00 give 6. Any value outside 1–8 is treated as 1, which means no
                    // transform.
                    int orientation = raw[0] | (raw[1] << 8);
                    return orientation >= 1 && orientation <= 8 ? orientation : 1;
                }
            }
            catch
            {
                // ignored
            }

            return 1;
        }

        /// <summary>BGRA 字节数组 → BGR 矩阵，按白底压平 Alpha。</summary>
        private static Mat FromBgra(byte[] bgra, int width, int height, int stride)
        {
            // The index math here and in CopyPixel treats Bgr as packed rows of width × 3 bytes,
            // with no padding.
            Mat mat = new Mat(width, height);
            // The first pass copies the colour bytes and only records whether any pixel has alpha
            // below 255. Fully opaque images skip the second pass.
            bool opaque = true;
            int dstStride = width * 3;

            for (int y = 0; y < height; y++)
            {
                int srcRow = y * stride;
                int dstRow = y * dstStride;
                for (int x = 0; x < width; x++)
                {
                    // Source pixels are 4 bytes each and start at row offset y × stride.
                    // Destination pixels are 3 bytes, packed.
                    int s = srcRow + (x * 4);
                    int d = dstRow + (x * 3);

                    byte b = bgra[s];
                    byte g = bgra[s + 1];
                    byte r = bgra[s + 2];
                    byte a = bgra[s + 3];
                    if (a != 255)
                    {
                        opaque = false;
                    }

                    mat.Bgr[d] = b;
                    mat.Bgr[d + 1] = g;
                    mat.Bgr[d + 2] = r;
                }
            }

            if (opaque)
            {
                return mat;
            }

            // The second pass overwrites only the pixels that are not fully opaque, blending each
            // channel over white.
            for (int y = 0; y < height; y++)
            {
                int srcRow = y * stride;
                int dstRow = y * dstStride;
                for (int x = 0; x < width; x++)
                {
                    int s = srcRow + (x * 4);
                    int d = dstRow + (x * 3);
                    byte a = bgra[s + 3];
                    if (a == 255)
                    {
                        continue;
                    }

                    mat.Bgr[d] = CompositeOnWhite(bgra[s], a);
                    mat.Bgr[d + 1] = CompositeOnWhite(bgra[s + 1], a);
                    mat.Bgr[d + 2] = CompositeOnWhite(bgra[s + 2], a);
                }
            }

            return mat;
        }

        private static byte CompositeOnWhite(byte value, byte alpha)
        {
            // This is a rounded integer blend over white. Example: v = 0, a = 128 gives (0 +
            // 255·127 + 127) / 255 = 32512 / 255 = 127. With a = 0 the result is 255 for any v, so
            // fully transparent pixels become white. The largest case, v = a = 255, gives 255,
            // which still fits a byte.
            return (byte)((value * alpha + 255 * (255 - alpha) + 127) / 255);
        }

        /// <summary>EXIF 方向 1–8 的实现；1 为无操作。</summary>
        private static Mat ApplyOrientation(Mat source, int orientation)
        {
            // Mirrors handle 2 and 4, the 180° turn handles 3, transpose and transverse handle 5
            // and 7, and quarter turns handle 6 (clockwise) and 8 (counter-clockwise). Returning
            // null rather than the source tells LoadBgr that no new Mat was made, so the original
            // must not be disposed.
            switch (orientation)
            {
                case 2:
                    return FlipHorizontal(source);
                case 3:
                    return Rotate180(source);
                case 4:
                    return FlipVertical(source);
                case 5:
                    return Transpose(source);
                case 6:
                    return Rotate90Clockwise(source);
                case 7:
                    return Transverse(source);
                case 8:
                    return Rot90CounterClockwise(source);
                default:
                    return null;
            }
        }

        /// <summary>水平镜像：dst(W-1-i, j) = src(i, j)（EXIF 方向 2）。</summary>
        private static Mat FlipHorizontal(Mat src)
        {
            Mat dst = new Mat(src.Width, src.Height);
            for (int j = 0; j < dst.Height; j++)
            {
                for (int i = 0; i < dst.Width; i++)
                {
                    // Each row is read right to left, and the size is unchanged.
                    CopyPixel(src, src.Width - 1 - i, j, dst, i, j);
                }
            }

            return dst;
        }

        /// <summary>垂直镜像：dst(i, H-1-j) = src(i, j)（EXIF 方向 4）。</summary>
        private static Mat FlipVertical(Mat src)
        {
            Mat dst = new Mat(src.Width, src.Height);
            for (int j = 0; j < dst.Height; j++)
            {
                for (int i = 0; i < dst.Width; i++)
                {
                    // Rows are read bottom to top, and the size is unchanged.
                    CopyPixel(src, i, src.Height - 1 - j, dst, i, j);
                }
            }

            return dst;
        }

        /// <summary>转置：dst(j, i) = src(i, j)（EXIF 方向 5）。</summary>
        private static Mat Transpose(Mat src)
        {
            // Width and height swap. Destination (i, j) reads source (j, i), so the top-left pixel
            // stays in place.
            Mat dst = new Mat(src.Height, src.Width);
            for (int j = 0; j < dst.Height; j++)
            {
                for (int i = 0; i < dst.Width; i++)
                {
                    CopyPixel(src, j, i, dst, i, j);
                }
            }

            return dst;
        }

        /// <summary>顺时针 90°：dst(W-1-j, i) = src(i, j)。</summary>
        private static Mat Rotate90Clockwise(Mat src)
        {
            Mat dst = new Mat(src.Height, src.Width);
            for (int j = 0; j < dst.Height; j++)
            {
                for (int i = 0; i < dst.Width; i++)
                {
                    // Example with a 3-wide, 2-high source, giving a 2 × 3 destination: dst(0, 0)
                    // reads src(0, 1), the bottom-left source pixel, which is where a clockwise
                    // turn puts it.
                    CopyPixel(src, j, src.Height - 1 - i, dst, i, j);
                }
            }

            return dst;
        }

        /// <summary>反转置：dst(W-1-j, H-1-i) = src(i, j)。</summary>
        private static Mat Transverse(Mat src)
        {
            Mat dst = new Mat(src.Height, src.Width);
            for (int j = 0; j < dst.Height; j++)
            {
                for (int i = 0; i < dst.Width; i++)
                {
                    // Destination (0, 0) reads the bottom-right source pixel, so the image is
                    // mirrored across the other diagonal.
                    CopyPixel(src, src.Width - 1 - j, src.Height - 1 - i, dst, i, j);
                }
            }

            return dst;
        }

        private static Exception Unwrap(Exception ex)
        {
            // The loop handles reflection wrappers nested inside one another. It stops at the
            // first exception that is not a wrapper, or at a wrapper with no inner exception.
            while (ex is TargetInvocationException && ex.InnerException != null)
            {
                ex = ex.InnerException;
            }

            return ex;
        }

        private static Exception Translate(Exception ex)
        {
            // OutOfMemoryException is tested first. ArgumentException and ExternalException map to
            // the unsupported-format message, and everything else keeps its own message after a
            // generic prefix.
            if (ex is OutOfMemoryException)
            {
                return new DratetraException("图片过大，内存不足，无法解码。", ex);
            }

            if (ex is ArgumentException || ex is ExternalException)
            {
                return new DratetraException("无法识别图片格式（支持 JPG、PNG、BMP、GIF、TIFF）。", ex);
            }

            return new DratetraException("读取图片失败：" + ex.Message, ex);
        }

        /// <summary>
        /// Reflection-created objects arrive typed as object; only IDisposable ones are disposed.
        /// Errors are swallowed so that cleanup in finally cannot mask the exception being
        /// propagated.
        /// </summary>
        private static void DisposeQuietly(object instance)
        {
            try
            {
                if (instance is IDisposable disposable)
                {
                    disposable.Dispose();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>双线性缩放（越界处取最近的边缘像素）。</summary>
        public static Mat ResizeLinear(Mat src, int dstWidth, int dstHeight)
        {
            // Only the target size is validated; every pixel of the new destination is then
            // written.
            if (dstWidth <= 0 || dstHeight <= 0)
            {
                throw new ArgumentException("缩放尺寸无效。");
            }

            Mat dst = new Mat(dstWidth, dstHeight);
            // Destination pixel centres map to source coordinates as srcX = (dx + 0.5)·fx − 0.5.
            // Example, 100 → 50 wide: fx = 2, so dx = 0 gives srcX = 0.5, halfway between source
            // columns 0 and 1.
            double fx = src.Width / (double)dstWidth;
            double fy = src.Height / (double)dstHeight;
            int srcW = src.Width;
            int srcH = src.Height;

            byte[] srcData = src.Bgr;
            byte[] dstData = dst.Bgr;

            // Each iteration handles one destination row and writes only that row's bytes, so the
            // parallel rows share no writable state.
            System.Threading.Tasks.Parallel.For(0, dstHeight, dy =>
            {
                double srcY = ((dy + 0.5) * fy) - 0.5;
                int y0 = (int)Math.Floor(srcY);
                double wy = srcY - y0;
                int ya = Numeric.Clamp(y0, 0, srcH - 1);
                int yb = Numeric.Clamp(y0 + 1, 0, srcH - 1);
                int rowA = ya * srcW;
                int rowB = yb * srcW;
                int dBase = dy * dstWidth;

                for (int dx = 0; dx < dstWidth; dx++)
                {
                    double srcX = ((dx + 0.5) * fx) - 0.5;
                    int x0 = (int)Math.Floor(srcX);
                    double wx = srcX - x0;
                    // Clamping repeats the edge pixels. Upscaling 2 → 4 wide gives fx = 0.5, and
                    // dx = 0 gives srcX = −0.25 and x0 = −1, so both taps clamp to column 0.
                    int xa = Numeric.Clamp(x0, 0, srcW - 1);
                    int xb = Numeric.Clamp(x0 + 1, 0, srcW - 1);

                    int d = (dBase + dx) * 3;
                    int p00 = (rowA + xa) * 3;
                    int p01 = (rowA + xb) * 3;
                    int p10 = (rowB + xa) * 3;
                    int p11 = (rowB + xb) * 3;

                    for (int c = 0; c < 3; c++)
                    {
                        double top = (srcData[p00 + c] * (1 - wx)) + (srcData[p01 + c] * wx);
                        double bottom = (srcData[p10 + c] * (1 - wx)) + (srcData[p11 + c] * wx);
                        double value = (top * (1 - wy)) + (bottom * wy);
                        // The interpolated value is rounded and clamped to 0–255 before it is
                        // narrowed to a byte.
                        dstData[d + c] = (byte)Numeric.Clamp(Math.Round(value), 0, 255);
                    }
                }
            });

            return dst;
        }

        /// <summary>上下补黑。</summary>
        public static Mat PadTopBottom(Mat src, int top, int bottom)
        {
            // The output gains top + bottom rows. The source bytes are copied as one block
            // starting at row top, so the rows above and below keep whatever values the new Mat
            // starts with. Both Mats have the same width, so one contiguous copy places every
            // source row correctly.
            Mat dst = new Mat(src.Width, src.Height + top + bottom);
            Array.Copy(src.Bgr, 0, dst.Bgr, top * src.Width * 3, src.Bgr.Length);
            return dst;
        }

        /// <summary>
        /// 三次卷积透视裁剪。目标坐标逆映射到源坐标后做双三次插值。
        /// </summary>
        public static Mat WarpCubic(Mat src, PointD[] quad, int dstWidth, int dstHeight)
        {
            // The destination corners lie at dstWidth and dstHeight rather than at the last pixel
            // index. Sampling then uses integer pixel coordinates dx and dy, not pixel centres.
            Mat dst = new Mat(dstWidth, dstHeight);

            // 目标矩形四角（顺序与 quad 一致：TL, TR, BR, BL）
            PointD[] dstQuad = new[]
            {
                new PointD(0, 0),
                new PointD(dstWidth, 0),
                new PointD(dstWidth, dstHeight),
                new PointD(0, dstHeight)
            };

            // 求 dst→src 的透视矩阵
            double[] h = SolveHomography(dstQuad, quad);
            // The homography is solved with the destination rectangle as the source points, so it
            // maps each output pixel back into the photo and pulls its value from there. Null
            // means elimination found no usable pivot.
            if (h == null)
            {
                throw new InvalidOperationException("透视变换求解失败。");
            }

            int srcW = src.Width;
            int srcH = src.Height;
            byte[] srcData = src.Bgr;
            byte[] dstData = dst.Bgr;

            System.Threading.Tasks.Parallel.For(0, dstHeight, dy =>
            {
                int dBase = dy * dstWidth;
                for (int dx = 0; dx < dstWidth; dx++)
                {
                    // With h8 fixed at 1, w is the shared projective denominator. Where w is 0 the
                    // division yields NaN or infinity, and that pixel is painted black below.
                    double w = (h[6] * dx) + (h[7] * dy) + 1.0;
                    double srcXd = ((h[0] * dx) + (h[1] * dy) + h[2]) / w;
                    double srcYd = ((h[3] * dx) + (h[4] * dy) + h[5]) / w;

                    int d = (dBase + dx) * 3;
                    if (double.IsNaN(srcXd) || double.IsNaN(srcYd) || double.IsInfinity(srcXd) || double.IsInfinity(srcYd))
                    {
                        dstData[d] = 0;
                        dstData[d + 1] = 0;
                        dstData[d + 2] = 0;
                        continue;
                    }

                    int x0 = (int)Math.Floor(srcXd);
                    int y0 = (int)Math.Floor(srcYd);
                    // Here fx and fy are the fractional offsets inside the source cell, unlike the
                    // scale factors of the same names in ResizeLinear.
                    double fx = srcXd - x0;
                    double fy = srcYd - y0;

                    // Keys 立方核，a=-0.75
                    double[] wx = CubicWeights(fx);
                    double[] wy = CubicWeights(fy);

                    // The 4×4 neighbourhood spans columns x0−1..x0+2 and rows y0−1..y0+2. It is
                    // clamped to the image, so points near or beyond the border repeat the edge
                    // pixels instead of reading out of range.
                    int[] xIdx = new int[4];
                    int[] yIdx = new int[4];
                    for (int k = 0; k < 4; k++)
                    {
                        xIdx[k] = Numeric.Clamp(x0 - 1 + k, 0, srcW - 1);
                        yIdx[k] = Numeric.Clamp(y0 - 1 + k, 0, srcH - 1);
                    }

                    for (int c = 0; c < 3; c++)
                    {
                        double sum = 0;
                        for (int j = 0; j < 4; j++)
                        {
                            int row = yIdx[j] * srcW;
                            double rowSum = 0;
                            for (int i = 0; i < 4; i++)
                            {
                                rowSum += srcData[(row + xIdx[i]) * 3 + c] * wx[i];
                            }
                            sum += rowSum * wy[j];
                        }

                        // Cubic weights can be negative, so the sum can overshoot 0–255 near sharp
                        // edges. Clamping keeps it in byte range.
                        dstData[d + c] = (byte)Numeric.Clamp(Math.Round(sum), 0, 255);
                    }
                }
            });

            return dst;
        }

        /// <summary>一维 Keys 立方权重。</summary>
        private static double[] CubicWeights(double t)
        {
            // These are the weights for the taps at offsets −1, 0, +1 and +2 from x0, for a
            // fractional position t in [0, 1). Example: t = 0 gives 0, 1, 0, 0, so an exact pixel
            // position returns that pixel. t = 0.5 gives −0.09375, 0.59375, 0.59375, −0.09375,
            // which sum to 1.
            double t2 = t * t;
            double t3 = t2 * t;

            return new[]
            {
                -0.75 * (t3 - (2 * t2) + t),
                (1.25 * t3) - (2.25 * t2) + 1,
                (-1.25 * t3) + (1.5 * t2) - (-0.75 * t),
                0.75 * (t3 - t2)
            };
        }

        /// <summary>
        /// 4 对点约束的单应性矩阵（h33 归一化为 1）。使用高斯消元（零依赖）。
        /// </summary>
        private static double[] SolveHomography(PointD[] src, PointD[] dst)
        {
            // Each pair (x, y) → (u, v) gives two rows from u·(h6·x + h7·y + 1) = h0·x + h1·y +
            // h2, and the same for v with h3–h5. Column 8 is the right-hand side, leaving eight
            // unknowns, h0 to h7.
            double[,] a = new double[8, 9];

            for (int i = 0; i < 4; i++)
            {
                double x = src[i].X;
                double y = src[i].Y;
                double u = dst[i].X;
                double v = dst[i].Y;

                a[i * 2, 0] = x;
                a[i * 2, 1] = y;
                a[i * 2, 2] = 1;
                a[i * 2, 6] = -x * u;
                a[i * 2, 7] = -y * u;
                a[i * 2, 8] = u;

                a[(i * 2) + 1, 3] = x;
                a[(i * 2) + 1, 4] = y;
                a[(i * 2) + 1, 5] = 1;
                a[(i * 2) + 1, 6] = -x * v;
                a[(i * 2) + 1, 7] = -y * v;
                a[(i * 2) + 1, 8] = v;
            }

            // 高斯–若尔当消元
            for (int col = 0; col < 8; col++)
            {
                // 部分选主元
                int pivot = col;
                for (int r = col + 1; r < 8; r++)
                {
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                    {
                        pivot = r;
                    }
                }

                // If even the largest remaining magnitude is below 1e-12, the system is treated as
                // singular and null is returned instead of dividing by a near-zero value.
                if (Math.Abs(a[pivot, col]) < 1e-12)
                {
                    return null;
                }

                if (pivot != col)
                {
                    // Swapping and the row updates start at column col, because every earlier
                    // column in these rows is already zero from the previous steps.
                    for (int c = col; c < 9; c++)
                    {
                        double tmp = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = tmp;
                    }
                }

                double diag = a[col, col];
                for (int c = col; c < 9; c++)
                {
                    a[col, c] /= diag;
                }

                // Every other row, above and below, is cleared in this column. After the last
                // column the left 8×8 block is the identity and column 8 holds h0–h7 directly, so
                // no back-substitution is needed.
                for (int r = 0; r < 8; r++)
                {
                    if (r == col)
                    {
                        continue;
                    }

                    double factor = a[r, col];
                    if (factor == 0)
                    {
                        continue;
                    }

                    for (int c = col; c < 9; c++)
                    {
                        a[r, c] -= factor * a[col, c];
                    }
                }
            }

            double[] h = new double[9];
            for (int k = 0; k < 8; k++)
            {
                h[k] = a[k, 8];
            }

            // This is the fixed scale term; WarpCubic uses the literal 1.0 in its place.
            h[8] = 1.0;
            return h;
        }

        /// <summary>将矩阵左旋 90°: dst(j, W-1-i) = src(i,j)</summary>
        public static Mat Rot90CounterClockwise(Mat src)
        {
            Mat dst = new Mat(src.Height, src.Width);
            for (int y = 0; y < dst.Height; y++)
            {
                for (int x = 0; x < dst.Width; x++)
                {
                    // Width and height swap, and destination (0, 0) reads the top-right source
                    // pixel.
                    CopyPixel(src, src.Width - 1 - y, x, dst, x, y);
                }
            }

            return dst;
        }

        /// <summary>用于旋转180度矫正: dst(W-1-x,H-1-y) = src(x,y)</summary>
        public static Mat Rotate180(Mat src)
        {
            Mat dst = new Mat(src.Width, src.Height);
            for (int y = 0; y < dst.Height; y++)
            {
                for (int x = 0; x < dst.Width; x++)
                {
                    // Size is unchanged, and the bottom-right source pixel lands at the top-left.
                    CopyPixel(src, src.Width - 1 - x, src.Height - 1 - y, dst, x, y);
                }
            }

            return dst;
        }

        private static void CopyPixel(Mat src, int sx, int sy, Mat dst, int dx, int dy)
        {
            // Both Mats are addressed as packed rows of Width × 3 bytes. The callers' loops keep
            // the coordinates inside each Mat's own size.
            int sIdx = (sy * src.Width + sx) * 3;
            int dIdx = (dy * dst.Width + dx) * 3;
            dst.Bgr[dIdx] = src.Bgr[sIdx];
            dst.Bgr[dIdx + 1] = src.Bgr[sIdx + 1];
            dst.Bgr[dIdx + 2] = src.Bgr[sIdx + 2];
        }

        /// <summary>
        /// 写入归一化后的 NCHW 张量样本（x/127.5−1）。
        /// </summary>
        public static void WriteNormalized(Mat img, int targetHeight, int targetWidth, float[,,,] data, int sampleIndex)
        {
            int h = img.Height;
            int w = img.Width;
            byte[] bgr = img.Bgr;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int p = (y * w + x) * 3;
                    // Each byte maps to v/127.5 − 1, so 0 → −1, 255 → 1 and 128 → about 0.0039.
                    // Planes 0–2 keep the Mat's B, G, R order. Only the image's own h × w area is
                    // written, so the image must not exceed the tensor's spatial size.
                    data[sampleIndex, 0, y, x] = (float)((bgr[p] / 255.0 - 0.5) / 0.5);
                    data[sampleIndex, 1, y, x] = (float)((bgr[p + 1] / 255.0 - 0.5) / 0.5);
                    data[sampleIndex, 2, y, x] = (float)((bgr[p + 2] / 255.0 - 0.5) / 0.5);
                }
            }
        }

        /// <summary>
        /// 写入归一化后的本样本对应的扁平 NCHW 一维张量片段。
        /// </summary>
        public static void WriteNormalized(Mat img, int targetHeight, int targetWidth, float[] data, int sampleOffset)
        {
            // sampleOffset is a sample index, not an element offset; each sample spans 3 planes of
            // targetHeight × targetWidth. Example: a 48 × 320 target gives 15360 per plane, so
            // sample 2 starts at 92160 and its G plane at 107520.
            int sampleSize = targetHeight * targetWidth;
            int baseOffset = sampleOffset * 3 * sampleSize;

            int h = img.Height;
            int w = img.Width;
            byte[] bgr = img.Bgr;

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Rows are addressed with targetWidth, so an image narrower than the target
                    // fills only the left part of each row and the rest keeps its existing values.
                    // The image must fit within targetHeight × targetWidth.
                    int i = y * targetWidth + x;
                    int p = (y * w + x) * 3;

                    data[baseOffset + i] = (float)((bgr[p] / 255.0 - 0.5) / 0.5);
                    data[baseOffset + sampleSize + i] = (float)((bgr[p + 1] / 255.0 - 0.5) / 0.5);
                    data[baseOffset + (2 * sampleSize) + i] = (float)((bgr[p + 2] / 255.0 - 0.5) / 0.5);
                }
            }
        }
    }
}
