/*
 * Maps an Excel number-format string to a coarse category label, testing in a fixed order so the
 * first match wins.
 */
namespace Dratetra.Core.Recipe;

public static class FormatCategory
{
    public static string Classify(string? numberFormat)
    {
        string fmt = numberFormat ?? "";
        if (fmt.Length == 0 || fmt == "General")
        {
            return "常规";
        }

        if (fmt == "@")
        {
            return "文本";
        }

        if (fmt.Contains("%"))
        {
            return "百分比";
        }

        // Any lowercase y, m or d counts as a date. "0.00%" has already returned as a percent,
        // while "yyyy-mm-dd" lands here.
        if (fmt.IndexOfAny(new[] { 'y', 'm', 'd' }) >= 0)
        {
            return "日期";
        }

        return "自定义";
    }

    public static string Describe(string? numberFormat, bool hasFormula)
    {
        string cat = Classify(numberFormat);
        return hasFormula ? cat + "+公式" : cat;
    }
}
