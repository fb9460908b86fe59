/*
 * Compares two grids of cell strings over the larger of both shapes and lists each position whose
 * trimmed text differs, alongside both grid sizes.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Snapshot;

public static class SnapshotDiff
{
    public record CellChange(int Row, int Col, string? Before, string? After);
    public record DiffResult(int BeforeRows, int BeforeCols, int AfterRows, int AfterCols, List<CellChange> Changes)
    {
        public bool ShapeChanged => BeforeRows != AfterRows || BeforeCols != AfterCols;
    }

    public static DiffResult Diff(string[,] before, string[,] after)
    {
        var changes = new List<CellChange>();
        int maxR = Math.Max(before.GetLength(0), after.GetLength(0));
        int maxC = Math.Max(before.GetLength(1), after.GetLength(1));
        for (int r = 0; r < maxR; r++)
        for (int c = 0; c < maxC; c++)
        {
            // Cells outside a grid count as null, so padding a grid with blank cells adds no
            // changes but still sets ShapeChanged.
            var b = r < before.GetLength(0) && c < before.GetLength(1) ? before[r, c] : null;
            var a = r < after.GetLength(0) && c < after.GetLength(1) ? after[r, c] : null;
            var nb = Norm(b); var na = Norm(a);
            // Blank and missing cells compare equal after Norm, and so do " =A1 " and "=A1".
            if (!string.Equals(nb, na, StringComparison.Ordinal))
                changes.Add(new CellChange(r, c, nb, na));
        }
        return new DiffResult(before.GetLength(0), before.GetLength(1), after.GetLength(0), after.GetLength(1), changes);
    }

    // Trim only — preserve exact internal formula formatting.
    private static string? Norm(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();
}
