/*
 * Plans how a matrix of new cell values is written back to a range, either in one whole write or
 * as runs of cells that share a value kind. Each output cell falls back to the original value when
 * it is null. The Can* checks and TryBuildWholeWritePlan report whether a whole write is possible.
 * FillBlankOutputs marks null outputs over blank originals with the BlankFill sentinel, so that
 * TryBuildRunWritePlan can let runs pass over them. BuildRunMatrix then turns each run into its
 * own matrix. Matches compares values read back against what was meant, with a small numeric
 * tolerance. Every method accepts arrays with any lower bounds by adding each array's own offsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dratetra.Core.Common;

public static class RangeBulkPlan
{
    /// <summary>
    /// A sentinel compared only by reference. It stands for "output null, original blank", so run
    /// planning treats it as part of the surrounding run instead of a gap, and BuildRunMatrix
    /// writes it as an empty string.
    /// </summary>
    public static readonly object BlankFill = new object();
    /// <summary>
    /// Fallback format applied when a DateTime goes into a cell whose current format has no date or
    /// time letters.
    /// </summary>
    private const string DefaultDateFormat = "yyyy/m/d";
    /// <summary>
    /// Absolute tolerance used for every double comparison in Matches and Equivalent, not only for
    /// dates.
    /// </summary>
    private const double OaDateTolerance = 1e-9;

    /// <summary>
    /// True only when both matrices have equal row and column counts and every cell of both is null
    /// or a string; their lower bounds may differ.
    /// </summary>
    public static bool CanWrite(object?[,] originals, object?[,] output)
    {
        if (!SameShape(originals, output)) return false;
        return AllStringsOrNull(originals) && AllStringsOrNull(output);
    }

    public static bool CanWriteOutput(object?[,] output)
        => AllStringsOrNull(output);

    /// <summary>
    /// Unlike CanWrite, this checks only the value that would actually land in each cell. An output
    /// "x" over an original 5 passes, while a null output over an original 5 fails.
    /// </summary>
    public static bool CanWriteEffectiveText(object?[,] originals, object?[,] output)
    {
        if (!SameShape(originals, output)) return false;
        int oR = originals.GetLowerBound(0), oC = originals.GetLowerBound(1);
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        for (int r = 0; r < output.GetLength(0); r++)
        for (int c = 0; c < output.GetLength(1); c++)
        {
            var effective = output[r + outRow0, c + outCol0] ?? originals[r + oR, c + oC];
            if (effective is not null and not string) return false;
        }
        return true;
    }

    /// <summary>
    /// Builds a zero-based value matrix and a parallel format matrix for one whole-range write. It
    /// returns false, leaving every out parameter null or false, on a shape mismatch or on any
    /// effective value that is not blank, string, DateTime, bool or numeric. needsFinalFormats is
    /// set when some numeric cell's "@" format was swapped for "General".
    /// </summary>
    public static bool TryBuildWholeWritePlan(object?[,] originals, object?[,] output,
        string?[,] originalFormats, out object?[,]? matrix, out string?[,]? writeFormats,
        out bool needsFinalFormats)
    {
        matrix = null;
        writeFormats = null;
        needsFinalFormats = false;
        int rows = output.GetLength(0), cols = output.GetLength(1);
        if (!SameShape(originals, output)) return false;
        if (originalFormats.GetLength(0) != rows || originalFormats.GetLength(1) != cols) return false;

        int oR = originals.GetLowerBound(0), oC = originals.GetLowerBound(1);
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        int fR = originalFormats.GetLowerBound(0), fC = originalFormats.GetLowerBound(1);
        var outMatrix = new object?[rows, cols];
        var outFormats = new string?[rows, cols];
        bool changesGeneralFormat = false;

        for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++)
        {
            var value = output[r + outRow0, c + outCol0] ?? originals[r + oR, c + oC];
            // A missing format is treated as "General" throughout.
            var originalFormat = originalFormats[r + fR, c + fC] ?? "General";
            object? writeValue;
            string writeFormat;

            // Blank cells are written as empty strings and keep whatever format they had.
            if (IsBlank(value))
            {
                writeValue = "";
                writeFormat = originalFormat;
            }
            else if (value is string)
            {
                writeValue = value;
                // Strings get the text format "@" whatever the cell had before.
                writeFormat = "@";
            }
            else if (value is DateTime date)
            {
                writeValue = date.ToOADate();
                // The existing format is kept only if it contains a date or time token. For
                // example, "General" becomes DefaultDateFormat, while "yyyy-mm-dd" stays.
                writeFormat = LooksLikeDateFormat(originalFormat) ? originalFormat : DefaultDateFormat;
            }
            else if (value is bool)
            {
                writeValue = value;
                writeFormat = originalFormat;
            }
            else if (CellValues.IsNumeric(value))
            {
                writeValue = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // Only a text-formatted cell changes, to "General", so the number is not held as
                // text. A format such as "0.00" is kept as is.
                writeFormat = originalFormat == "@" ? "General" : originalFormat;
                if (writeFormat != originalFormat) changesGeneralFormat = true;
            }
            else return false;

            outMatrix[r, c] = writeValue;
            outFormats[r, c] = writeFormat;
        }

        matrix = outMatrix;
        writeFormats = outFormats;
        needsFinalFormats = changesGeneralFormat;
        return true;
    }

    /// <summary>
    /// Returns null when originals is null or has a different shape. Otherwise it returns a
    /// zero-based copy of output in which each null over a blank original becomes BlankFill. A null
    /// over a non-blank original stays null, so run planning treats it as a gap and that cell is
    /// not part of any run.
    /// </summary>
    public static object?[,]? FillBlankOutputs(object?[,] output, object?[,]? originals)
    {
        if (originals == null) return null;
        int rows = output.GetLength(0), cols = output.GetLength(1);
        if (originals.GetLength(0) != rows || originals.GetLength(1) != cols) return null;
        int oR = originals.GetLowerBound(0), oC = originals.GetLowerBound(1);
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        var filled = new object?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                var value = output[r + outRow0, c + outCol0];
                filled[r, c] = value ?? (IsBlank(originals[r + oR, c + oC]) ? BlankFill : null);
            }
        return filled;
    }

    /// <summary>
    /// Only null and the zero-length string count as blank; whitespace is not blank.
    /// </summary>
    public static bool IsBlank(object? value)
        => value is null || (value is string text && text.Length == 0);

    /// <summary>
    /// No shape check is made, so originals must be at least as large as output or indexing throws.
    /// A cell that is null in both matrices becomes an empty string.
    /// </summary>
    public static object?[,] BuildWriteMatrix(object?[,] originals, object?[,] output)
    {
        int oR = originals.GetLowerBound(0), oC = originals.GetLowerBound(1);
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        int rows = output.GetLength(0), cols = output.GetLength(1);
        var m = new object?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                m[r, c] = output[r + outRow0, c + outCol0] ?? originals[r + oR, c + oC] ?? string.Empty;
        return m;
    }

    /// <summary>
    /// Splits output into maximal single-line runs of one kind. Each run lies down a column when
    /// rows &gt;= cols, and along a row otherwise. Null cells and leading BlankFill cells are
    /// skipped, BlankFill inside a run is absorbed, and a null or a change of kind ends the run.
    /// Example column ["a", BlankFill, "b", null, 3]: this gives a Text run of rows 0–2 and a
    /// Number run of row 4. A run may end with BlankFill cells. Returns false, with plan null, on
    /// any unsupported value.
    /// </summary>
    public static bool TryBuildRunWritePlan(object?[,] output, out BulkRunWritePlan? plan)
    {
        plan = null;
        int rows = output.GetLength(0), cols = output.GetLength(1);
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        // A square matrix counts as vertical; a 1×5 matrix is scanned as a single row.
        bool vertical = rows >= cols;
        var runs = new List<BulkRun>();
        if (vertical)
        {
            for (int c = 0; c < cols; c++)
            {
                int r = 0;
                while (r < rows)
                {
                    var value = output[r + outRow0, c + outCol0];
                    // Skipping the sentinel here means no run ever starts with BlankFill.
                    if (value is null || IsBlankFill(value)) { r++; continue; }
                    if (!TryRunKind(value, out var kind)) return false;
                    int start = r;
                    r++;
                    while (r < rows)
                    {
                        var next = output[r + outRow0, c + outCol0];
                        if (next is null) break;
                        // BlankFill extends the current run without a kind check.
                        if (IsBlankFill(next)) { r++; continue; }
                        if (!TryRunKind(next, out var nextKind) || nextKind != kind) break;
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
                    var value = output[r + outRow0, c + outCol0];
                    if (value is null || IsBlankFill(value)) { c++; continue; }
                    if (!TryRunKind(value, out var kind)) return false;
                    int start = c;
                    c++;
                    while (c < cols)
                    {
                        var next = output[r + outRow0, c + outCol0];
                        if (next is null) break;
                        if (IsBlankFill(next)) { c++; continue; }
                        if (!TryRunKind(next, out var nextKind) || nextKind != kind) break;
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
    /// Materialises one run as a zero-based matrix of the run's size. BlankFill becomes "",
    /// DateTime becomes its OLE Automation serial, and other numerics become double. A null or
    /// mismatched kind throws, which means the plan does not belong to this output.
    /// </summary>
    public static object?[,] BuildRunMatrix(object?[,] output, BulkRun run)
    {
        int outRow0 = output.GetLowerBound(0), outCol0 = output.GetLowerBound(1);
        var matrix = new object?[run.Rows, run.Cols];
        for (int r = 0; r < run.Rows; r++)
            for (int c = 0; c < run.Cols; c++)
            {
                var value = output[run.Row + r + outRow0, run.Col + c + outCol0];
                if (IsBlankFill(value))
                {
                    matrix[r, c] = string.Empty;
                    continue;
                }
                if (value is null || !TryRunKind(value, out var kind) || kind != run.Kind)
                    throw new InvalidOperationException("整块段写计划与输出矩阵不一致。");
                matrix[r, c] = value switch
                {
                    DateTime date => date.ToOADate(),
                    string text => text,
                    bool condition => condition,
                    _ => Convert.ToDouble(value, CultureInfo.InvariantCulture)
                };
            }
        return matrix;
    }

    /// <summary>
    /// Returns whether any cell of the run is "@"; all is true only if every examined cell is "@".
    /// formats is indexed directly by run coordinates, so it is read as zero-based, and the part of
    /// the run beyond formats is clipped. A run wholly outside formats returns false, with all
    /// true.
    /// </summary>
    public static bool HasAnyTextFormat(string?[,] formats, BulkRun run, out bool all)
    {
        bool any = false;
        all = true;
        int maxR = Math.Min(run.Row + run.Rows, formats.GetLength(0));
        int maxC = Math.Min(run.Col + run.Cols, formats.GetLength(1));
        for (int r = run.Row; r < maxR; r++)
            for (int c = run.Col; c < maxC; c++)
            {
                if (formats[r, c] == "@") any = true;
                else all = false;
            }
        return any;
    }

    /// <summary>
    /// Restoring through BuildRestoreMatrix requires every cell to be null or a string.
    /// </summary>
    public static bool CanRestore(object?[,] values) => AllStringsOrNull(values);

    /// <summary>
    /// Zero-based copy of the snapshot in which nulls become empty strings.
    /// </summary>
    public static object?[,] BuildRestoreMatrix(object?[,] values)
    {
        int vR = values.GetLowerBound(0), vC = values.GetLowerBound(1);
        int rows = values.GetLength(0), cols = values.GetLength(1);
        var m = new object?[rows, cols];
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                m[r, c] = values[r + vR, c + vC] ?? string.Empty;
        return m;
    }

    /// <summary>
    /// Compares expected against the top-left region of actual, which may be larger but not
    /// smaller. Null expected cells are not checked. An expected DateTime needs a double within
    /// OaDateTolerance of its serial; every other cell goes through Equivalent.
    /// </summary>
    public static bool Matches(object?[,] actual, object?[,] expected)
    {
        int rows = expected.GetLength(0), cols = expected.GetLength(1);
        int eR = expected.GetLowerBound(0), eC = expected.GetLowerBound(1);
        int aR = actual.GetLowerBound(0), aC = actual.GetLowerBound(1);
        if (rows > actual.GetLength(0) || cols > actual.GetLength(1)) return false;
        for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++)
        {
            var e = expected[r + eR, c + eC];
            if (e is null) continue;
            var a = actual[r + aR, c + aC];
            if (e is DateTime expectedDate)
            {
                if (a is double d
                    && !(Math.Abs(d - expectedDate.ToOADate()) > OaDateTolerance))
                    continue;
                return false;
            }
            if (!Equivalent(a, e)) return false;
        }
        return true;
    }

    /// <summary>
    /// Finds y, d, h, m or s in any case outside quoted literals and bracketed sections, skipping
    /// the character after \, _ or *. "General" and "0\"d\"" give false; "yyyy-mm-dd" gives true.
    /// </summary>
    private static bool LooksLikeDateFormat(string format)
    {
        if (string.IsNullOrEmpty(format)) return false;
        bool inQuote = false;
        bool inBracket = false;
        for (int i = 0; i < format.Length; i++)
        {
            char ch = format[i];
            if (ch == '"') { inQuote = !inQuote; continue; }
            if (inQuote) continue;
            if (ch == '[') { inBracket = true; continue; }
            if (ch == ']') { inBracket = false; continue; }
            if (inBracket) continue;
            if (ch == '\\' || ch == '_' || ch == '*') { i++; continue; }
            switch (char.ToLowerInvariant(ch))
            {
                case 'y':
                case 'd':
                case 'h':
                case 'm':
                case 's':
                    return true;
            }
        }
        return false;
    }

    private static bool SameShape(object?[,] a, object?[,] b)
        => a.GetLength(0) == b.GetLength(0) && a.GetLength(1) == b.GetLength(1);

    private static bool IsBlankFill(object? value)
        => ReferenceEquals(value, BlankFill);

    /// <summary>
    /// Kind is set to Text as a placeholder when the value is unsupported and false is returned.
    /// </summary>
    private static bool TryRunKind(object? value, out BulkRunKind kind)
    {
        switch (value)
        {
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

    /// <summary>
    /// An empty matrix passes.
    /// </summary>
    private static bool AllStringsOrNull(object?[,] values)
    {
        int vR = values.GetLowerBound(0), vC = values.GetLowerBound(1);
        for (int r = 0; r < values.GetLength(0); r++)
            for (int c = 0; c < values.GetLength(1); c++)
            {
                var v = values[r + vR, c + vC];
                if (v is not null and not string) return false;
            }
        return true;
    }

    /// <summary>
    /// A blank value matches only another blank, and two strings must match ordinally. A string
    /// against a non-string is compared numerically, so "1.5" equals 1.5. Bools never equal
    /// strings, because TryToDouble rejects bools. Values that no rule above settles fall back to
    /// object.Equals.
    /// </summary>
    private static bool Equivalent(object? actual, object expected)
    {
        if (IsBlank(actual) || IsBlank(expected))
            return IsBlank(actual) && IsBlank(expected);
        if (actual is string a && expected is string b) return string.Equals(a, b, StringComparison.Ordinal);
        if (actual is string s && expected is not string)
            return TryToDouble(s, out var sd) && TryToDouble(expected, out var ed) && Math.Abs(sd - ed) <= OaDateTolerance;
        if (actual is not string && expected is string es)
            return TryToDouble(es, out var nb) && TryToDouble(actual, out var na) && Math.Abs(nb - na) <= OaDateTolerance;
        if (TryToDouble(actual, out var d1) && TryToDouble(expected, out var d2))
            return Math.Abs(d1 - d2) <= OaDateTolerance;
        return Equals(actual, expected);
    }

    private static bool TryToDouble(object? v, out double d)
    {
        d = 0;
        if (v is null or bool or DateTime) return false;
        try { d = Convert.ToDouble(v, CultureInfo.InvariantCulture); return true; }
        catch { return false; }
    }

}

/// <summary>
/// A rectangle in zero-based output coordinates, tagged with one value kind. Runs built by the
/// planners are always one column or one row wide; the constructor validates nothing.
/// </summary>
public readonly struct BulkRun
{
    public BulkRun(int row, int col, int rows, int cols, BulkRunKind kind)
    {
        Row = row;
        Col = col;
        Rows = rows;
        Cols = cols;
        Kind = kind;
    }

    public int Row { get; }
    public int Col { get; }
    public int Rows { get; }
    public int Cols { get; }
    public BulkRunKind Kind { get; }
}

/// <summary>
/// Runs are listed in scan order, column by column when Vertical is true and row by row otherwise.
/// </summary>
public sealed class BulkRunWritePlan
{
    public BulkRunWritePlan(bool vertical, IReadOnlyList<BulkRun> runs)
    {
        Vertical = vertical;
        Runs = runs;
    }

    public bool Vertical { get; }
    public IReadOnlyList<BulkRun> Runs { get; }
}
