/*
 * Turns a snapshot of cell values back into writable matrices. It works either whole, through
 * TryBuildWholeRestore, or as runs of one kind, through TryBuildRestorePlan and then
 * BuildRestoreRunMatrix per run. Unlike write planning, null counts here as Text and is written
 * back as an empty string, so the runs cover every cell with no gaps. NormalizeFormats reshapes a
 * raw format array into a zero-based rows×cols string matrix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Dratetra.Core.Common;

public static class RangeRestorePlan
{
    /// <summary>
    /// Uses the same orientation rule as write runs, and every cell falls in exactly one run. ["a",
    /// null, "b"] is a single Text run of length 3. Returns false, with plan null, at the first
    /// unsupported value.
    /// </summary>
    public static bool TryBuildRestorePlan(object?[,] values, out BulkRunWritePlan? plan)
    {
        plan = null;
        int rows = values.GetLength(0), cols = values.GetLength(1);
        int row0 = values.GetLowerBound(0), col0 = values.GetLowerBound(1);
        bool vertical = rows >= cols;
        var runs = new List<BulkRun>();

        if (vertical)
        {
            for (int c = 0; c < cols; c++)
            {
                int r = 0;
                while (r < rows)
                {
                    // An unsupported value that breaks the inner loop is met again here as a run
                    // start, which fails the whole plan.
                    if (!TryRestoreKind(values[r + row0, c + col0], out var kind)) return false;
                    int start = r;
                    r++;
                    while (r < rows)
                    {
                        if (!TryRestoreKind(values[r + row0, c + col0], out var next)
                            || next != kind) break;
                        r++;
                    }
                    runs.Add(new BulkRun(start, c, r - start, 1, kind));
                }
            }
        }
        else
        {
            for (int r = 0; r < rows; r++)
            {
                int c = 0;
                while (c < cols)
                {
                    if (!TryRestoreKind(values[r + row0, c + col0], out var kind)) return false;
                    int start = c;
                    c++;
                    while (c < cols)
                    {
                        if (!TryRestoreKind(values[r + row0, c + col0], out var next)
                            || next != kind) break;
                        c++;
                    }
                    runs.Add(new BulkRun(r, start, 1, c - start, kind));
                }
            }
        }

        plan = new BulkRunWritePlan(vertical, runs);
        return true;
    }

    /// <summary>
    /// Throws when a cell's kind differs from the run's kind; conversions match
    /// TryBuildWholeRestore.
    /// </summary>
    public static object?[,] BuildRestoreRunMatrix(object?[,] values, BulkRun run)
    {
        int row0 = values.GetLowerBound(0), col0 = values.GetLowerBound(1);
        var matrix = new object?[run.Rows, run.Cols];
        for (int r = 0; r < run.Rows; r++)
            for (int c = 0; c < run.Cols; c++)
            {
                var value = values[run.Row + r + row0, run.Col + c + col0];
                if (!TryRestoreKind(value, out var kind) || kind != run.Kind)
                    throw new InvalidOperationException("整块还原段与快照矩阵不一致。");
                matrix[r, c] = value switch
                {
                    DateTime date => date.ToOADate(),
                    string text => text,
                    bool boolean => boolean,
                    null => string.Empty,
                    _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
                };
            }
        return matrix;
    }

    /// <summary>
    /// Every cell is converted as in BuildRestoreRunMatrix. Any unsupported value returns false and
    /// leaves matrix null.
    /// </summary>
    public static bool TryBuildWholeRestore(object?[,] values, out object?[,]? matrix)
    {
        matrix = null;
        int rows = values.GetLength(0), cols = values.GetLength(1);
        int row0 = values.GetLowerBound(0), col0 = values.GetLowerBound(1);
        var output = new object?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var value = values[r + row0, c + col0];
                if (!TryRestoreKind(value, out _)) return false;
                output[r, c] = value switch
                {
                    DateTime date => date.ToOADate(),
                    string text => text,
                    bool boolean => boolean,
                    null => string.Empty,
                    _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
                };
            }
        matrix = output;
        return true;
    }

    /// <summary>
    /// A 1-D array is accepted only as one row of length cols or one column of length rows. A 2-D
    /// array must match rows×cols exactly. Any other rank or size gives null. For example, rows=1,
    /// cols=3 with three entries gives a 1×3 matrix.
    /// </summary>
    public static string?[,]? NormalizeFormats(Array? raw, int rows, int cols)
    {
        if (raw is null || rows <= 0 || cols <= 0) return null;
        if (raw.Rank == 1)
        {
            int count = raw.GetLength(0), lower0 = raw.GetLowerBound(0);
            if (rows == 1 && count == cols)
            {
                var line = new string?[1, cols];
                for (int i = 0; i < cols; i++) line[0, i] = FormatAt(raw, lower0 + i);
                return line;
            }
            if (cols == 1 && count == rows)
            {
                var line = new string?[rows, 1];
                for (int i = 0; i < rows; i++) line[i, 0] = FormatAt(raw, lower0 + i);
                return line;
            }
            return null;
        }
        if (raw.Rank != 2 || raw.GetLength(0) != rows || raw.GetLength(1) != cols) return null;
        int row0 = raw.GetLowerBound(0), col0 = raw.GetLowerBound(1);
        var matrix = new string?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                matrix[r, c] = FormatAt(raw, r + row0, c + col0);
        return matrix;
    }

    /// <summary>
    /// Any non-string entry, including null, reads as "General".
    /// </summary>
    private static string? FormatAt(Array raw, int index)
        => raw.GetValue(index) as string ?? "General";

    private static string? FormatAt(Array raw, int row, int col)
        => raw.GetValue(row, col) as string ?? "General";

    private static bool TryRestoreKind(object? value, out BulkRunKind kind)
    {
        switch (value)
        {
            case null:
            case string:
                kind = BulkRunKind.Text;
                return true;
            case DateTime:
                kind = BulkRunKind.Date;
                return true;
            case bool:
                kind = BulkRunKind.Bool;
                return true;
            default:
                if (CellValues.IsNumeric(value))
                {
                    kind = BulkRunKind.Number;
                    return true;
                }
                kind = BulkRunKind.Text;
                return false;
        }
    }
}
