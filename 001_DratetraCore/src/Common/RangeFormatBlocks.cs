/*
 * Compresses a matrix of number formats into at most maxBlocks rectangles, each sharing one
 * format. TryBuild fails on a null or empty matrix or a non-positive limit. Split halves any mixed
 * rectangle, by columns until it is one column wide and then by rows. Splitting stops as soon as a
 * block would exceed the limit. Null formats count as "General", and block coordinates are
 * zero-based.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Common;

/// <summary>
/// Blocks made by TryBuild always carry a non-null Format.
/// </summary>
public readonly struct FormatBlock
{
    public FormatBlock(int row, int col, int rows, int cols, string? format)
    {
        Row = row;
        Col = col;
        Rows = rows;
        Cols = cols;
        Format = format;
    }

    public int Row { get; }
    public int Col { get; }
    public int Rows { get; }
    public int Cols { get; }
    public string? Format { get; }
}

public static class RangeFormatBlocks
{
    public static bool TryBuild(string?[,]? formats, int maxBlocks, out FormatBlock[]? blocks)
    {
        blocks = null;
        if (formats is null || maxBlocks <= 0) return false;
        var rows = formats.GetLength(0);
        var cols = formats.GetLength(1);
        if (rows == 0 || cols == 0) return false;

        var output = new List<FormatBlock>();
        if (!Split(formats, formats.GetLowerBound(0), formats.GetLowerBound(1),
            0, 0, rows, cols, maxBlocks, output)) return false;
        blocks = output.ToArray();
        return true;
    }

    /// <summary>
    /// Adjacent blocks of equal format are not merged. For example, 1×3 ["@","@","0"] gives three
    /// 1×1 blocks.
    /// </summary>
    private static bool Split(string?[,] formats, int baseRow, int baseCol,
        int row, int col, int rows, int cols, int maxBlocks, List<FormatBlock> blocks)
    {
        var reference = formats[baseRow + row, baseCol + col] ?? "General";
        bool uniform = true;
        for (int r = row; r < row + rows && uniform; r++)
            for (int c = col; c < col + cols; c++)
                if (!string.Equals(formats[baseRow + r, baseCol + c] ?? "General",
                    reference, StringComparison.Ordinal))
                {
                    uniform = false;
                    break;
                }

        if (uniform)
        {
            // The limit is checked only when a block is added; on failure the partial list is
            // dropped by TryBuild.
            if (blocks.Count >= maxBlocks) return false;
            blocks.Add(new FormatBlock(row, col, rows, cols, reference));
            return true;
        }
        if (cols > 1)
        {
            var left = cols / 2;
            return Split(formats, baseRow, baseCol, row, col, rows, left, maxBlocks, blocks)
                && Split(formats, baseRow, baseCol, row, col + left, rows, cols - left, maxBlocks, blocks);
        }

        // Reached only with cols == 1 and rows > 1, because a 1×1 rectangle is always uniform, so
        // both halves are non-empty.
        var topRows = rows / 2;
        return Split(formats, baseRow, baseCol, row, col, topRows, cols, maxBlocks, blocks)
            && Split(formats, baseRow, baseCol, row + topRows, col, rows - topRows, cols, maxBlocks, blocks);
    }
}
