/*
 * Spells a non-negative decimal amount in uppercase English words for yuan and fen. ToEnglish
 * checks the range and rounds to whole fen. It then joins the yuan phrase from YuanToWords and the
 * fen phrase from NumberToWords with AND, ending in ONLY. YuanToWords cuts the integer into
 * thousands groups and adds a scale word to each. NumberToWords spells one value from 1 to 999.
 */
using System;
using System.Collections.Generic;
using Dratetra.Core.Common;

namespace Dratetra.Core.Engines;

/// <summary>
/// 金额英文大写引擎（ASCII-safe）。
///
/// <para>单位为 YUAN（元）+ FEN（分），用 " AND " 连接、大写结尾 " ONLY"。
/// 例如 1234.56 → "ONE THOUSAND TWO HUNDRED THIRTY-FOUR YUAN AND FIFTY-SIX FEN ONLY"。</para>
///
/// <para>契约与 <see cref="AmountCnEngine"/> 一致：先按分四舍五入；整数带 " ONLY"，整数+小数
/// 的标准写法为 "... YUAN AND ..."；负数与大于 9,999,999,999,999,999.99 的金额抛 <see cref="DratetraException"/>。
/// 输出全程 ASCII，可写入任何文本框 / WPS 文字域而不丢字符。</para>
/// </summary>
public static class EnglishAmountEngine
{
    /// <summary>支持的最大金额（与人民币大写引擎相同：9,999,999,999,999,999.99）。</summary>
    public const decimal MaxAmount = 9_999_999_999_999_999.99m;

    private static readonly string[] Ones =
    {
        "", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE", "TEN",
        "ELEVEN", "TWELVE", "THIRTEEN", "FOURTEEN", "FIFTEEN", "SIXTEEN", "SEVENTEEN", "EIGHTEEN", "NINETEEN",
    };

    private static readonly string[] Tens =
    {
        "", "", "TWENTY", "THIRTY", "FORTY", "FIFTY", "SIXTY", "SEVENTY", "EIGHTY", "NINETY",
    };

    private static readonly string[] GroupNames = { "", "THOUSAND", "MILLION", "BILLION", "TRILLION", "QUADRILLION" };

    /// <summary>
    /// 把阿拉伯数字金额转为英文大写。
    /// <para>例：1234.56 → "ONE THOUSAND TWO HUNDRED THIRTY-FOUR YUAN AND FIFTY-SIX FEN ONLY"</para>
    /// </summary>
    public static string ToEnglish(decimal amount)
    {
        if (amount < 0m)
            throw new DratetraException("金额不能为负数（英文大写金额只用于非负金额）。");

        if (amount > MaxAmount)
            throw new DratetraException($"金额超出支持范围：最大 {MaxAmount}。");

        // 先按「分」四舍五入，保证后续转换完全确定。
        var cents = decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        // cents is whole, so % 100 gives 0 to 99 fen, and the cast truncates cents / 100 to whole
        // yuan.
        var fen = (long)(cents % 100m);
        var yuan = (long)(cents / 100m);

        if (yuan == 0L && fen == 0L)
            return "ZERO YUAN ONLY";

        // A zero side is left out, so 0.5 gives FIFTY FEN ONLY and 12 gives TWELVE YUAN ONLY. AND
        // appears only when both sides are present.
        var parts = new List<string>();
        if (yuan > 0L)
            parts.Add(YuanToWords(yuan) + " YUAN");
        if (fen > 0L)
            parts.Add(NumberToWords(fen) + " FEN");

        return string.Join(" AND ", parts) + " ONLY";
    }

    /// <summary>把整数元转为英文（不含「YUAN」）。</summary>
    private static string YuanToWords(long yuan)
    {
        if (yuan == 0L)
            return "ZERO";

        var groups = new List<string>();
        var unit = 0;
        // Groups are collected lowest first and then reversed. Zero groups are skipped, so
        // 1,000,005 becomes ONE MILLION FIVE.
        while (yuan > 0L)
        {
            var group = yuan % 1000L;
            if (group > 0L)
            {
                var part = NumberToWords(group);
                // Within MaxAmount, yuan has at most 16 digits, which is six groups, so unit stays
                // inside GroupNames.
                var name = unit < GroupNames.Length ? GroupNames[unit] : string.Empty;
                groups.Add(name.Length == 0 ? part : part + " " + name);
            }
            yuan /= 1000L;
            unit++;
        }

        groups.Reverse();
        return string.Join(" ", groups);
    }

    /// <summary>把 1–999 的组数转为英文，如 234 → "TWO HUNDRED THIRTY-FOUR"。</summary>
    private static string NumberToWords(long number)
    {
        var parts = new List<string>();

        if (number >= 100L)
        {
            parts.Add(Ones[number / 100L] + " HUNDRED");
            number %= 100L;
        }

        if (number > 0L)
        {
            // Values under 20 index Ones directly. Larger values join a Tens word and a hyphenated
            // Ones word, so 234 gives TWO HUNDRED and then THIRTY-FOUR.
            if (number < 20L)
            {
                parts.Add(Ones[number]);
            }
            else
            {
                var tens = Tens[number / 10L];
                var ones = number % 10L;
                parts.Add(ones == 0L ? tens : tens + "-" + Ones[ones]);
            }
        }

        return string.Join(" ", parts);
    }
}
