/*
 * Measures a 2-D grid of cell values to derive minimum column widths and two formatting flags.
 * Each value is turned into display text and its widest line is scored with a per-character width,
 * where wide characters count double. Compute is the entry point and the private methods are its
 * helpers.
 */
using System;
using System.Globalization;

namespace Dratetra.Core.Recipe;

public sealed class AutoPolishPlan
{
    public const string DefaultFontName = "宋体";
    public const double DefaultFontSize = 11.0;
    public const double HeaderFillColor = 15386293;
    public const int ColWidthPadding = 2;
    public const double RowHeightPadding = 6.0;
    public const double BaseRowHeight = 27.0;
    public const double BaseColWidth = 8.375;

    public const int AlignCenter = -4108;
    public const int BorderLineStyle = 1;
    public const int BorderWeight = 2;
    public const double BorderColor = 0.0;

    public bool HeaderBold;
    public bool AutoRowHeight;
    /// <summary>
    /// Indexed by column, one entry per grid column after Compute.
    /// </summary>
    public int[] MinColWidths = Array.Empty<int>();

    /// <summary>
    /// A null grid gives an empty width array with both flags false. Otherwise every cell is
    /// scanned: a newline anywhere sets AutoRowHeight, and HeaderBold is set whenever there are at
    /// least two rows.
    /// </summary>
    public static AutoPolishPlan Compute(object?[,]? values)
    {
        if (values == null)
        {
            return new AutoPolishPlan { MinColWidths = Array.Empty<int>() };
        }

        int rows = values.GetLength(0);
        int cols = values.GetLength(1);
        int[] widths = new int[cols];
        bool autoRowHeight = false;

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                string text = ToDisplayText(values[r, c]);
                if (text.IndexOf('\n') >= 0)
                {
                    autoRowHeight = true;
                }

                int w = MaxLineWidth(text);
                if (w > widths[c])
                {
                    widths[c] = w;
                }
            }
        }

        return new AutoPolishPlan
        {
            MinColWidths = widths,
            HeaderBold = rows >= 2,
            AutoRowHeight = autoRowHeight,
        };
    }

    private static string ToDisplayText(object? value)
    {
        if (value == null || value is DBNull)
        {
            return "";
        }

        if (value is string s)
        {
            return s;
        }

        if (value is bool b)
        {
            return b ? "TRUE" : "FALSE";
        }

        // Other values are rendered with invariant culture, so 1.5 becomes "1.5" whatever the
        // machine's locale.
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Returns the widest newline-separated line. Example: "ab\n中文" scores 2, then 4, giving 4.
    /// </summary>
    private static int MaxLineWidth(string text)
    {
        int max = 0;
        int line = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (ch == '\n')
            {
                if (line > max)
                {
                    max = line;
                }

                line = 0;
            }
            else
            {
                line += CharWidth(ch);
            }
        }

        return line > max ? line : max;
    }

    private static int CharWidth(char ch)
    {
        // Tab is tested before the control-character rule, which would otherwise give it zero.
        if (ch == '\t')
        {
            return 4;
        }

        // DEL is caught here, so only characters above 127 reach the width of 2.
        if (ch < ' ' || ch == 127)
        {
            return 0;
        }

        return ch >= 127 ? 2 : 1;
    }
}
