/*
 * Estimates tax withheld on salary. Calculate checks both inputs, then subtracts the deduction and
 * Threshold to get the taxable amount. It picks a bracket by that amount, applies rate times
 * taxable minus the quick deduction, and rounds to two decimals.
 */
using System;
using Dratetra.Core.Common;

namespace Dratetra.Core.Engines;

/// <summary>
/// 个人所得税（工资薪金）预扣预缴测算引擎。
///
/// <para>计算公式（元）：</para>
/// <list type="bullet">
///   <item><description>应纳税所得额 = 税前收入 − 专项扣除 − 免征额。</description></item>
///   <item><description>应纳税额 = 应纳税所得额 × 适用税率 − 速算扣除数。</description></item>
/// </list>
///
/// <para>使用 7 档超额累进税率：</para>
/// <code>
///   应纳税所得额（元）        税率(%)  速算扣除数
///   不超过 3,000             3        0
///   3,000 – 12,000           10       210
///   12,000 – 25,000          20       1,410
///   25,000 – 35,000          25       2,660
///   35,000 – 55,000          30       4,410
///   55,000 – 80,000          35       7,160
///   超过 80,000              45       15,160
/// </code>
/// </summary>
public static class IitEngine
{
    /// <summary>税法规定的基本免征额（元）。</summary>
    public const decimal Threshold = 5_000m;

    /// <summary>
    /// 计算预扣税额，结果保留两位小数、按四舍五入处理，金额为元。
    /// </summary>
    /// <param name="gross">税前收入（元），须不小于零。</param>
    /// <param name="insurance">专项扣除（元），须不小于零。</param>
    /// <returns>预扣税额（元）。应纳税所得额不大于 0 时返回 0。</returns>
    public static decimal Calculate(decimal gross, decimal insurance)
    {
        if (gross < 0m)
            throw new DratetraException("税前收入不能为负数。");
        if (insurance < 0m)
            throw new DratetraException("专项扣除不能为负数。");

        var taxable = gross - insurance - Threshold;
        // Zero or negative taxable income returns 0 before any bracket is chosen.
        if (taxable <= 0m)
            return 0m;

        (decimal Rate, decimal QuickDeduct) tier;
        // Upper bounds are inclusive. The quick deductions keep adjacent tiers continuous: at
        // 3,000, both 3% and 10% − 210 give 90.
        if (taxable <= 3_000m)
            tier = (0.03m, 0m);
        else if (taxable <= 12_000m)
            tier = (0.10m, 210m);
        else if (taxable <= 25_000m)
            tier = (0.20m, 1_410m);
        else if (taxable <= 35_000m)
            tier = (0.25m, 2_660m);
        else if (taxable <= 55_000m)
            tier = (0.30m, 4_410m);
        else if (taxable <= 80_000m)
            tier = (0.35m, 7_160m);
        else
            tier = (0.45m, 15_160m);

        // Gross 20,000 with insurance 2,000 leaves 13,000 taxable, so the tax is 13,000 × 0.20 −
        // 1,410 = 1,190.00.
        var tax = taxable * tier.Rate - tier.QuickDeduct;
        return decimal.Round(tax, 2, MidpointRounding.AwayFromZero);
    }
}
