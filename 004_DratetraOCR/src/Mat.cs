/*
 * Holds a fixed-size image as one byte array with three bytes per pixel. The size fields are
 * readonly, but the array contents stay writable.
 */
using System;

namespace Dratetra.OCR
{
    /// <summary>
    /// 轻量图像缓冲（仅承载 Bgr24 字节缓冲，便于 ONNX 预处理）。
    /// </summary>
    internal sealed class Mat : IDisposable
    {
        public readonly int Width;
        public readonly int Height;
        public readonly byte[] Bgr;

        public Mat(int width, int height)
        {
            if (width <= 0) throw new ArgumentOutOfRangeException("width");
            if (height <= 0) throw new ArgumentOutOfRangeException("height");
            Width = width;
            Height = height;
            // checked makes an oversized product throw OverflowException instead of wrapping to a
            // wrong length.
            Bgr = new byte[checked(width * height * 3)];
        }

        public void Dispose()
        {
            // 保持接口语义；当前无非托管资源需要显式释放。
        }
    }
}
