/*
 * Mutable double point used for both positions and direction vectors, with component-wise addition
 * and subtraction, scaling and Euclidean length, so (3,4) has Length 5.
 */
using System;

namespace Dratetra.OCR
{
    /// <summary>二维点（内部专用值类型，避免引入 System.Drawing 依赖）。</summary>
    internal struct PointD
    {
        public double X;
        public double Y;

        public PointD(double x, double y) { X = x; Y = y; }

        public static PointD operator +(PointD a, PointD b) { return new PointD(a.X + b.X, a.Y + b.Y); }
        public static PointD operator -(PointD a, PointD b) { return new PointD(a.X - b.X, a.Y - b.Y); }
        /// <summary>
        /// Only the point-times-scalar order is defined; writing scalar times point does not
        /// compile.
        /// </summary>
        public static PointD operator *(PointD a, double k) { return new PointD(a.X * k, a.Y * k); }

        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
    }
}
