/*
 * Converts a raw range value into a zero-based 2-D matrix. Null gives an all-null
 * rowCount×columnCount matrix. A zero-based object 2-D array is returned as the same instance, and
 * one with other lower bounds is copied. A 1-D array becomes a row or column when one count is 1,
 * and is otherwise laid out row-major. For example, six items with 2×3 fill row 0 with items 0–2
 * and row 1 with items 3–5; extra items are dropped and missing ones stay null. Any other value
 * becomes a 1×1 matrix.
 */
using System;

namespace Dratetra.Core.Common;

/// <summary>
/// COM/测试绑定层可能把单值范围返回为标量、把行/列范围返回为一维数组。
/// 这里保留一维数组的形状语义。
/// </summary>
public static class SelectionGrid
{
    public static object?[,] Normalize(object? raw, int rowCount, int columnCount)
    {
        if (raw is null)
            return new object?[rowCount, columnCount];

        if (raw is object?[,] matrix)
        {
            int rowOffset = matrix.GetLowerBound(0), columnOffset = matrix.GetLowerBound(1);
            // The caller receives raw itself, so changes to the result also change raw.
            if (rowOffset == 0 && columnOffset == 0) return matrix;
            var normalized = new object?[matrix.GetLength(0), matrix.GetLength(1)];
            for (int r = 0; r < normalized.GetLength(0); r++)
                for (int c = 0; c < normalized.GetLength(1); c++)
                    normalized[r, c] = matrix[rowOffset + r, columnOffset + c];
            return normalized;
        }

        if (raw is Array { Rank: 1 } linear)
        {
            int offset = linear.GetLowerBound(0);
            int count = linear.GetLength(0);
            if (rowCount == 1)
            {
                var row = new object?[1, count];
                for (int c = 0; c < count; c++) row[0, c] = linear.GetValue(offset + c);
                return row;
            }
            if (columnCount == 1)
            {
                var column = new object?[count, 1];
                for (int r = 0; r < count; r++) column[r, 0] = linear.GetValue(offset + r);
                return column;
            }
            var grid = new object?[rowCount, columnCount];
            for (int i = 0; i < count && i < rowCount * columnCount; i++)
                grid[i / columnCount, i % columnCount] = linear.GetValue(offset + i);
            return grid;
        }

        return new object?[,] { { raw } };
    }
}
