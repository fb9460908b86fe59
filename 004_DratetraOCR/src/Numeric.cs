/*
 * Clamp returns lo below the range and hi above it, and RoundEven sends exact halves to the even
 * neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
 */
using System;

namespace Dratetra.OCR
{
    internal static class Numeric
    {
        /// <summary>整数钳制到 [lo,hi]。</summary>
        public static int Clamp(int v, int lo, int hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>浮点钳制到 [lo,hi]。</summary>
        public static double Clamp(double v, double lo, double hi) { return v < lo ? lo : (v > hi ? hi : v); }

        /// <summary>四舍五入（银行家舍入，与 NumPy / C# 默认 Round 一致）。</summary>
        public static double RoundEven(double v) { return Math.Round(v, MidpointRounding.ToEven); }
    }
}
