/*
 * Compares two equal-shaped matrices cell by cell, with any lower bounds, treating "" and null
 * alike. Other values use object.Equals, so a boxed int 1 differs from a double 1.0.
 */
using System.Text.Json;

namespace Dratetra.Core.Common;

public static class RangeMatrix
{
    public static bool Equivalent(object?[,] left, object?[,] right)
    {
        if (left.GetLength(0) != right.GetLength(0)
            || left.GetLength(1) != right.GetLength(1)) return false;
        int leftRow0 = left.GetLowerBound(0), leftCol0 = left.GetLowerBound(1);
        int rightRow0 = right.GetLowerBound(0), rightCol0 = right.GetLowerBound(1);
        for (int row = 0; row < left.GetLength(0); row++)
            for (int col = 0; col < left.GetLength(1); col++)
                if (!Equals(Canonical(left[row + leftRow0, col + leftCol0]),
                    Canonical(right[row + rightRow0, col + rightCol0])))
                    return false;
        return true;
    }

    private static object? Canonical(object? value)
        => value is string s && s.Length == 0 ? null : value;
}
