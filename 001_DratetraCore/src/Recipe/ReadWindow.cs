/*
 * Sizes a read window by capping columns first, then fitting as many rows as the total cell budget
 * allows.
 */
using System;

namespace Dratetra.Core.Recipe;

/// <summary>Query read-window sizing.</summary>
public static class ReadWindow
{
    public const int CellBudget = 20_000;
    public const int MaxCols = 30;

    public static (int rows, int cols) Compute(int rows, int cols, int cellBudget = CellBudget, int maxCols = MaxCols)
    {
        if (rows < 1 || cols < 1)
        {
            return (1, 1);
        }

        if (cellBudget < 1)
        {
            cellBudget = 1;
        }

        if (maxCols < 1)
        {
            maxCols = 1;
        }

        // Example: 5000 rows by 50 columns gives 30 columns, then 20000 / 30 = 666 rows, so (666,
        // 30). Any non-positive size returns (1, 1).
        int c = Math.Min(cols, maxCols);
        c = Math.Min(c, cellBudget);
        int r = Math.Min(rows, Math.Max(1, cellBudget / c));
        return (r, c);
    }
}
