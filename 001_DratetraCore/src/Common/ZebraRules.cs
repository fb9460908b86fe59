/*
 * Builds conditional-format formulas that shade every step-th row or column, or a band at the
 * start of each step, counted from the range's first row or column. It can also recognise those
 * two shapes again. First reads that index from the A1 address and rejects any address that does
 * not parse.
 */
using System.Text.RegularExpressions;
using Dratetra.Core.Recipe;

namespace Dratetra.Core.Common;

/// <summary>
/// 隔行/隔列填色的条件格式公式（与 SpotlightRules 同类约定）：
/// 从区域首行（首列）起每 step 行填 1 行：<c>=MOD(ROW()-首行,step)=0</c>；
/// 每 step 行填 band 行：<c>=MOD(ROW()-首行,step)&lt;band</c>。按列时 ROW 换为 COLUMN。
/// IsZebraFormula 只认这两种形态，供“再点一次即清除”的开关判定。
/// </summary>
public static class ZebraRules
{
    private static readonly Regex Pattern = new Regex(
        @"^=MOD\((ROW|COLUMN)\(\)-\d+,\d+\)(=0|<\d+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static string BuildFormula(string a1Range, int step, bool byRow)
        => "=MOD(" + Axis(byRow) + "-" + First(a1Range, byRow) + "," + CheckStep(step) + ")=0";

    public static string BuildBandFormula(string a1Range, int step, int band, bool byRow)
    {
        // Band must lie between 1 and step−1, so step 1 always fails. For example, B3:D10 with
        // step 3 and band 2 by row gives =MOD(ROW()-3,3)<2, shading rows 3–4, 6–7 and so on.
        if (band < 1 || band >= CheckStep(step))
            throw new DratetraException("一次填色的行数/列数必须在 1 到间隔减 1 之间。");
        return "=MOD(" + Axis(byRow) + "-" + First(a1Range, byRow) + "," + step + ")<" + band;
    }

    /// <summary>formulaWithEq 为带等号的公式文本；忽略空白与大小写。</summary>
    public static bool IsZebraFormula(string formulaWithEq, bool byRow)
    {
        if (formulaWithEq == null) return false;
        var m = Pattern.Match(Regex.Replace(formulaWithEq, @"\s+", ""));
        // The axis must match too, so a column pattern is not taken for a row one.
        return m.Success && string.Equals(m.Groups[1].Value, byRow ? "ROW" : "COLUMN", StringComparison.OrdinalIgnoreCase);
    }

    private static string Axis(bool byRow) => byRow ? "ROW()" : "COLUMN()";

    private static int CheckStep(int step)
    {
        if (step < 1) throw new DratetraException("间隔必须至少为 1。");
        return step;
    }

    private static int First(string a1Range, bool byRow)
    {
        int first;
        bool ok = byRow ? A1Range.TryParseRowSpan(a1Range, out first, out _) : A1Range.TryParseColSpan(a1Range, out first, out _);
        if (!ok) throw new DratetraException("区域地址无效：" + a1Range + "。");
        return first;
    }
}
