/*
 * Geometry for turning detected regions into text boxes: convex hull, minimum-area rectangle,
 * corner ordering, mean-probability scoring, polygon expansion and reading-order sorting. The
 * methods chain through their signatures: a hull from ConvexHull feeds TryMinAreaRect, whose
 * corners and sizes feed GetMiniBoxes, and the resulting four-point boxes suit BoxScoreFast,
 * Unclip, OrderPointsClockwise and SortBoxes. Every method is static and works only on its
 * arguments, with no shared state. Corner orders treat Y as growing downward, so the smaller Y is
 * the top.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dratetra.OCR
{
    /// <summary>
    /// 最小几何学（凸包 / 最小外接矩形 / 顶点排序 / 多边形扩张 / 面积）。
    /// </summary>
    internal static class Geometry
    {
        /// <summary>欧氏距离。</summary>
        public static double Distance(PointD a, PointD b) { return (a - b).Length; }

        /// <summary>凸包（Andrew monotone chain），逆时针。</summary>
        public static List<PointD> ConvexHull(IReadOnlyList<PointD> points)
        {
            // The monotone chain needs points sorted by X, then by Y. Inputs of two points or
            // fewer come back sorted and unchanged, duplicates included.
            List<PointD> pts = points.OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
            if (pts.Count <= 2) return pts;
            List<PointD> lower = new List<PointD>();
            for (int i = 0; i < pts.Count; i++)
            {
                PointD p = pts[i];
                // Popping while the turn is not strictly left drops clockwise turns, collinear
                // points and duplicates. For (0,0),(1,0),(2,0) the cross is 0, so (1,0) is
                // removed.
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2], lower[lower.Count - 1], p) <= 0)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            List<PointD> upper = new List<PointD>();
            // The upper chain applies the same rule while scanning from right to left.
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                PointD p = pts[i];
                while (upper.Count >= 2 && Cross(upper[upper.Count - 2], upper[upper.Count - 1], p) <= 0)
                    upper.RemoveAt(upper.Count - 1);
                upper.Add(p);
            }
            // The last point of each chain is the first point of the other, so both are removed to
            // avoid repeating them in the joined hull.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return lower;
        }

        /// <summary>
        /// Z-component of (a-o)×(b-o): positive when o→a→b turns counterclockwise. For o=(0,0),
        /// a=(1,0), b=(0,1) it is 1.
        /// </summary>
        private static double Cross(PointD o, PointD a, PointD b)
        {
            return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        }

        /// <summary>
        /// 最小面积外接矩形（Rotating Calipers 思想：枚举凸包边为基准方向）。
        /// 返回角点与宽高（宽沿基准边方向）。
        /// </summary>
        public static bool TryMinAreaRect(List<PointD> hull, out PointD[] corners, out double width, out double height)
        {
            corners = null; width = 0; height = 0;
            // Fewer than three points returns false, leaving corners null and both sizes 0.
            if (hull == null || hull.Count < 3) return false;
            double bestArea = double.MaxValue;
            for (int i = 0; i < hull.Count; i++)
            {
                PointD p0 = hull[i];
                PointD p1 = hull[(i + 1) % hull.Count];
                double ex = p1.X - p0.X;
                double ey = p1.Y - p0.Y;
                double len = Math.Sqrt(ex * ex + ey * ey);
                // Zero-length edges from repeated points give no direction and are skipped.
                if (len < 1e-12) continue;
                double ux = ex / len, uy = ey / len;
                double minU = double.MaxValue, maxU = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                for (int j = 0; j < hull.Count; j++)
                {
                    PointD p = hull[j];
                    // Project each point onto the edge direction (u) and onto its perpendicular,
                    // rotated +90° (v). The extents along these axes give the rectangle for this
                    // edge.
                    double u = p.X * ux + p.Y * uy;
                    double v = -p.X * uy + p.Y * ux;
                    if (u < minU) minU = u;
                    if (u > maxU) maxU = u;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }
                double w = maxU - minU, h = maxV - minV;
                double area = w * h;
                // The tolerance keeps the earlier edge when areas tie. For the square
                // (0,0),(2,0),(2,2),(0,2), the first edge gives u and v both in 0..2, area 4, and
                // corners equal to the square.
                if (area < bestArea - 1e-9)
                {
                    bestArea = area;
                    width = w; height = h;
                    corners = new PointD[]
                    {
                        FromUV(minU, minV, ux, uy),
                        FromUV(maxU, minV, ux, uy),
                        FromUV(maxU, maxV, ux, uy),
                        FromUV(minU, maxV, ux, uy),
                    };
                }
            }
            // Still false if every edge was degenerate.
            return corners != null;
        }

        private static PointD FromUV(double u, double v, double ux, double uy)
        {
            // Inverse of the projection in TryMinAreaRect: it rotates (u,v) back to x,y using the
            // same unit direction.
            return new PointD(u * ux - v * uy, u * uy + v * ux);
        }

        /// <summary>
        /// 由最小外接矩形得到 4 顶点并返回 shortSide（短边长度）。
        /// </summary>
        public static PointD[] GetMiniBoxes(PointD[] rectCorners, double rectWidth, double rectHeight, out double shortSide)
        {
            // Expects four corners. Of the two with the smallest X, the one with the larger Y
            // becomes the fourth output; on equal Y the second in X order becomes the first. The
            // right pair is split the same way, giving top-left, top-right, bottom-right,
            // bottom-left.
            PointD[] byX = rectCorners.OrderBy(p => p.X).ToArray();
            int idx1, idx2, idx3, idx4;
            if (byX[1].Y > byX[0].Y) { idx1 = 0; idx4 = 1; } else { idx1 = 1; idx4 = 0; }
            if (byX[3].Y > byX[2].Y) { idx2 = 2; idx3 = 3; } else { idx2 = 3; idx3 = 2; }
            PointD[] box = { byX[idx1], byX[idx2], byX[idx3], byX[idx4] };
            shortSide = Math.Min(rectWidth, rectHeight);
            return box;
        }

        /// <summary>
        /// 检测框的"快速评分"：框内像素概率的平均值。
        /// </summary>
        public static double BoxScoreFast(float[] probMap, int height, int width, PointD[] box)
        {
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;
            for (int i = 0; i < box.Length; i++)
            {
                if (box[i].X < minX) minX = box[i].X;
                if (box[i].X > maxX) maxX = box[i].X;
                if (box[i].Y < minY) minY = box[i].Y;
                if (box[i].Y > maxY) maxY = box[i].Y;
            }
            // Floor/ceil then clamp to the probMap so partly outside boxes only sample valid
            // pixels; the probMap is row-major, height*width.
            int xmin = Numeric.Clamp((int)Math.Floor(minX), 0, width - 1);
            int xmax = Numeric.Clamp((int)Math.Ceiling(maxX), 0, width - 1);
            int ymin = Numeric.Clamp((int)Math.Floor(minY), 0, height - 1);
            int ymax = Numeric.Clamp((int)Math.Ceiling(maxY), 0, height - 1);
            int wBox = xmax - xmin + 1;
            int hBox = ymax - ymin + 1;
            if (wBox <= 0 || hBox <= 0) return 0.0;

            PointD[] croppedBox = new PointD[box.Length];
            for (int i = 0; i < box.Length; i++)
                croppedBox[i] = new PointD((int)(box[i].X - xmin), (int)(box[i].Y - ymin));

            double sum = 0;
            int count = 0;
            for (int y = 0; y < hBox; y++)
            {
                int rowOff = (ymin + y) * width;
                for (int x = 0; x < wBox; x++)
                {
                    // Each pixel is tested at its integer crop offset but read at absolute row
                    // ymin+y and column xmin+x. The result is the mean over covered pixels, or 0
                    // if none are covered.
                    if (InsideConvex(croppedBox, x, y))
                    {
                        sum += probMap[rowOff + xmin + x];
                        count++;
                    }
                }
            }
            return count == 0 ? 0.0 : sum / count;
        }

        /// <summary>点是否在凸多边形内（叉积同号法，边上的点算在内）。</summary>
        private static bool InsideConvex(PointD[] poly, double px, double py)
        {
            bool hasNeg = false, hasPos = false;
            for (int i = 0; i < poly.Length; i++)
            {
                PointD a = poly[i];
                PointD b = poly[(i + 1) % poly.Length];
                // Cross of edge a→b with the point. Mixed signs mean outside, so the test works
                // for either winding. A zero value sets no flag, so points on an edge count as
                // inside.
                double c = (b.X - a.X) * (py - a.Y) - (b.Y - a.Y) * (px - a.X);
                if (c > 0) hasPos = true;
                else if (c < 0) hasNeg = true;
                if (hasNeg && hasPos) return false;
            }
            return true;
        }

        /// <summary>
        /// 扩张多边形：
        /// distance = S * unclipRatio / L（S 鞋带面积，L 闭合周长）；
        /// 沿两条主轴方向各向外推 distance，得到扩张后的矩形。
        /// </summary>
        public static PointD[] Unclip(PointD[] box, double unclipRatio)
        {
            // Taking the absolute value lets either winding give the same distance.
            double s = Math.Abs(Shoelace(box));
            double L = 0;
            for (int i = 0; i < box.Length; i++)
                L += Distance(box[(i + 1) % box.Length], box[i]);
            if (L < 1e-12) return box;
            // For a 100×20 rectangle with ratio 1.5: S=2000 and L=240, so d=12.5. The half-extents
            // then become 62.5 and 22.5, giving a 125×45 output.
            double d = s * unclipRatio / L;

            // Each axis is the average of two opposite sides, so box[0..3] must go around the
            // quadrilateral in order.
            PointD e1 = (box[1] - box[0] + (box[2] - box[3])) * 0.5;
            PointD e2 = (box[3] - box[0] + (box[2] - box[1])) * 0.5;
            double l1 = e1.Length, l2 = e2.Length;
            // A degenerate axis returns the input array itself, not an expanded copy.
            if (l1 < 1e-12 || l2 < 1e-12) return box;
            PointD unit1 = e1 * (1.0 / l1);
            PointD unit2 = e2 * (1.0 / l2);

            PointD center = (box[0] + box[1] + box[2] + box[3]) * 0.25;
            double ext1 = l1 * 0.5 + d, ext2 = l2 * 0.5 + d;
            // The output is centred on the mean of the first four corners and spans both axes. It
            // is a rectangle only when the two axes are perpendicular.
            PointD pLeftTop = center - unit1 * ext1 - unit2 * ext2;
            PointD pRightTop = center + unit1 * ext1 - unit2 * ext2;
            PointD pRightBottom = center + unit1 * ext1 + unit2 * ext2;
            PointD pLeftBottom = center - unit1 * ext1 + unit2 * ext2;
            return new PointD[] { pLeftTop, pRightTop, pRightBottom, pLeftBottom };
        }

        /// <summary>鞋带公式（有向面积，逆时针为正）。</summary>
        private static double Shoelace(PointD[] pts)
        {
            double a = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                PointD p = pts[i];
                PointD q = pts[(i + 1) % pts.Length];
                // Signed area term. For the unit square (0,0),(1,0),(1,1),(0,1) the terms sum to
                // 2, so the area is 1.
                a += p.X * q.Y - q.X * p.Y;
            }
            return a * 0.5;
        }

        /// <summary>按左上 → 右上 → 右下 → 左下顺时针排序。</summary>
        public static PointD[] OrderPointsClockwise(PointD[] pts)
        {
            PointD[] byX = pts.OrderBy(p => p.X).ToArray();
            // The two smallest X values form the left pair, and sorting by Y puts the upper point
            // first. The result is clockwise on screen.
            PointD[] left = byX.Take(2).OrderBy(p => p.Y).ToArray();
            PointD[] right = byX.Skip(2).OrderBy(p => p.Y).ToArray();
            return new PointD[] { left[0], right[0], right[1], left[1] };
        }

        /// <summary>按"先 y 再 x"排序（便于从上到下、从左到右）。</summary>
        public static List<PointD[]> SortBoxes(IEnumerable<PointD[]> boxes)
        {
            // Sorted by the first corner only. The pass below then reorders near-equal rows by X.
            List<PointD[]> list = boxes.OrderBy(b => b[0].Y).ThenBy(b => b[0].X).ToList();
            for (int i = 0; i < list.Count - 1; i++)
            {
                // Insertion-style: moves box j+1 left past each neighbour whose first-corner Y is
                // within 10 and whose X is larger, and stops at the first pair that fails. A at
                // (200,100) followed by B at (50,105) becomes B, A.
                for (int j = i; j >= 0; j--)
                {
                    if (Math.Abs(list[j + 1][0].Y - list[j][0].Y) < 10
                        && list[j + 1][0].X < list[j][0].X)
                    {
                        PointD[] tmp = list[j]; list[j] = list[j + 1]; list[j + 1] = tmp;
                    }
                    else break;
                }
            }
            return list;
        }
    }
}
