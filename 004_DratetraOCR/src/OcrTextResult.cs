/*
 * Holds plain OCR output: trimmed non-empty lines, an optional average score and the elapsed
 * milliseconds.
 */
using System.Collections.Generic;

namespace Dratetra.OCR
{
    public sealed class OcrTextResult
    {
        public List<string> Lines { get; } = new List<string>();
        public double? AverageScore { get; set; }
        public long ElapsedMs { get; set; }
    }
}
