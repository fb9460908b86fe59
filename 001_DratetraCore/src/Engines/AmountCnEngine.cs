/*
 * Converts non-negative decimal amounts to and from Chinese uppercase money notation. ToCn rounds
 * to whole fen and splits yuan from fen. BuildIntegerPart then walks four-digit groups, each
 * rendered by BuildGroup, and BuildFractionPart writes jiao and fen. FromCn strips an optional 人民币
 * prefix and one trailing 整 or 正, then splits the text at the first 元. It adds ParseIntegerSegment
 * of the part before 元 to ParseFractionPart of the rest. Both directions share the static digit
 * and unit tables.
 */
using System;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace Dratetra.Core.Engines;

/// <summary>
/// 金额大小写引擎——财务类文档必备。
///
/// <para>数值与人民币大写金额可双向转换，精确到「分」：</para>
/// <code>
///   ToCn(1234.5m) == "壹仟贰佰叁拾肆元伍角"
///   FromCn("壹仟贰佰叁拾肆元伍角整") == 1234.50m
/// </code>
///
/// <para>契约要点：</para>
/// <list type="bullet">
///   <item><description>金额先按「分」四舍五入，因此一切转换都是精确的。</description></item>
///   <item><description>整数而无角分时带「整」/「正」；存在角分时不带。</description></item>
///   <item><description>整数部分的「零」遵循大写金额记账规则：相邻的不同「零」只读一个。</description></item>
///   <item><description>负数、超过 <see cref="MaxAmount"/> 的金额一律抛 <see cref="DratetraException"/>。</description></item>
/// </list>
/// </summary>
public sealed class AmountCnEngine : IEngine
{
    /// <summary>支持的最大金额（万亿级别之上）。</summary>
    public const decimal MaxAmount = 9_999_999_999_999_999.99m;

    /// <summary>整数部分按四位一组读取，四位对应「万/亿/万亿」三级进制。</summary>
    private const long GroupBase = 10000L;

    /// <summary>
    /// Indexed by digit value. DigitOf searches this same table by first character, so these
    /// entries are also exactly what parsing accepts as digits.
    /// </summary>
    private static readonly string[] DigitsCn = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
    /// <summary>
    /// GroupMultipliers and GroupNames run in parallel from the highest group to the lowest:
    /// element i of each describes the same group. They must keep the same length and order.
    /// </summary>
    private static readonly long[] GroupMultipliers = { 1_000_000_000_000L, 100_000_000L, 10000L, 1L };
    private static readonly string[] GroupNames = { "万亿", "亿", "万", "" };
    /// <summary>
    /// Indexed by digit position within a group, with 0 for thousands. The trailing '\0' is never
    /// written, because BuildGroup appends a unit only for positions 0 to 2.
    /// </summary>
    private static readonly char[] UnitsCn = { '仟', '佰', '拾', '\0' };

    public string EngineId => "engine.amount-cn";

    /// <summary>把阿拉伯数字金额转为人民币大写。例如 <c>1234.5 → 壹仟贰佰叁拾肆元伍角</c>。</summary>
    public string ToCn(decimal amount)
    {
        if (amount < 0m)
            throw new DratetraException("金额不能为负数（大写金额只用于非负金额）。");

        if (amount > MaxAmount)
            throw new DratetraException($"金额超出支持范围：最大 {MaxAmount}。");

        // 先按「分」四舍五入，保证后续全流程完全确定。
        var cents = decimal.Round(amount * 100m, 0, MidpointRounding.AwayFromZero);
        // cents is whole here, so % 100 gives 0 to 99 fen, and the cast truncates cents / 100 to
        // whole yuan. For 1234.5, cents is 123450, fen is 50 and yuan is 1234.
        var fen = (long)(cents % 100m);
        var yuan = (long)(cents / 100m);

        // Only exact zero gets a fixed text. Otherwise an empty integer part lets a fraction-only
        // amount such as 0.05 come out as 伍分, with no 元.
        if (yuan == 0L && fen == 0L)
            return "零元整";

        var integer = BuildIntegerPart(yuan);
        if (integer.Length > 0)
            integer += "元";

        // hasInteger decides whether a lone fen digit needs a leading 零. An empty fraction means
        // zero fen, so the result ends in 整.
        var fraction = BuildFractionPart(fen, integer.Length > 0);
        if (fraction.Length == 0)
            return integer + "整";

        return integer + fraction;
    }

    /// <summary>把人民币大写金额还原为数值。支持与 <see cref="ToCn"/> 相同的全部格式。</summary>
    public decimal FromCn(string cnAmount)
    {
        if (cnAmount is null)
            throw new ArgumentNullException(nameof(cnAmount));

        var text = cnAmount.Trim();
        if (text.Length == 0)
            throw new DratetraException("大写金额不能为空。");

        // The prefix and the suffix are each stripped once. A doubled 整 therefore leaves one
        // behind, which later fails as an unrecognised character.
        if (text.StartsWith("人民币", StringComparison.Ordinal))
            text = text.Substring(3);
        if (text.EndsWith("整", StringComparison.Ordinal) || text.EndsWith("正", StringComparison.Ordinal))
            text = text.Substring(0, text.Length - 1);
        if (text.Length == 0)
            throw new DratetraException($"「{cnAmount}」不是合法的大写金额。");

        // At least one of 元, 角 or 分 must be present, so a bare 伍佰 is rejected here.
        var yuanIndex = text.IndexOf('元');
        var jiaoIndex = text.IndexOf('角');
        var fenIndex = text.IndexOf('分');
        if (yuanIndex < 0 && jiaoIndex < 0 && fenIndex < 0)
            throw new DratetraException($"「{cnAmount}」缺少元/角/分单位，不是合法的大写金额。");

        // Without 元 the whole text is read as jiao and fen, so 伍角 gives 0.5. The original input is
        // passed on only for error messages.
        var integerText = yuanIndex >= 0 ? text.Substring(0, yuanIndex) : string.Empty;
        var fractionText = yuanIndex >= 0 ? text.Substring(yuanIndex + 1) : text;

        decimal value = 0m;
        if (integerText.Length > 0)
            value += ParseIntegerSegment(integerText);

        value += ParseFractionPart(fractionText, cnAmount);
        return value;
    }

    // ---------------- 构造大写文本 ----------------

    private static string BuildIntegerPart(long yuan)
    {
        var sb = new System.Text.StringBuilder();
        var emitted = false;       // 是否已经输出过高位
        var pendingZero = false;

        // Groups are taken from 万亿 downward. For 100,020,003, yuan / multiplier % 10000 yields 0,
        // 1, 2 and 3, giving 壹亿零贰万零叁.
        for (var i = 0; i < GroupMultipliers.Length; i++)
        {
            var multiplier = GroupMultipliers[i];
            var group = (int)(yuan / multiplier % GroupBase);

            // Zero groups before the first non-zero group add nothing. After it, a zero group only
            // records that a 零 is owed.
            if (group == 0)
            {
                if (emitted) pendingZero = true;
                continue;
            }

            // A zero group and a following short group share one Append, so they produce a single
            // 零. For example, 1,000,000,005 becomes 壹拾亿零伍.
            if (emitted)
            {
                // 「万/亿」之前必须凑满高位才免「零」——因此紧跟高位时需补「零」。
                if (pendingZero || group < 1000)
                    sb.Append('零');
            }

            sb.Append(BuildGroup(group)).Append(GroupNames[i]);
            emitted = true;
            pendingZero = false;
        }

        return sb.ToString();
    }

    /// <summary>把 1–9999 的一组数字转为大写，组内自动补「零」并省略单位中的重复「零」。</summary>
    private static string BuildGroup(int value)
    {
        var sb = new System.Text.StringBuilder();
        var pendingZero = false;

        for (var i = 0; i < 4; i++)
        {
            // Each pass reads the thousands digit, then shifts the value one place left within
            // four digits, so 1005 is read as 1, 0, 0, 5 and gives 壹仟零伍. Leading and trailing
            // zeros add nothing, and a run of inner zeros adds one 零.
            var digit = value / 1000 % 10;
            value = value * 10 % 10000;

            if (digit == 0)
            {
                pendingZero = true;
                continue;
            }

            if (pendingZero && sb.Length > 0)
                sb.Append('零');
            sb.Append(DigitsCn[digit]);
            if (i < 3)
                sb.Append(UnitsCn[i]);
            pendingZero = false;
        }

        return sb.ToString();
    }

    // ---------------- 角分 ----------------

    private static string BuildFractionPart(long fen, bool hasInteger)
    {
        if (fen == 0L)
            return string.Empty;

        // fen arrives as 0 to 99 total fen, so / 10 and % 10 give the jiao digit and the fen
        // digit.
        var jiao = fen / 10L;
        var fenDigit = fen % 10L;

        var sb = new System.Text.StringBuilder();
        // When jiao is non-zero, a zero fen digit is simply dropped, so 50 gives 伍角.
        if (jiao > 0L)
        {
            sb.Append(DigitsCn[jiao]).Append('角');
            if (fenDigit > 0L)
                sb.Append(DigitsCn[fenDigit]).Append('分');
        }
        else
        {
            // 有整数且只读到「分」时，必须先补一个「零」。
            if (hasInteger)
                sb.Append('零');
            sb.Append(DigitsCn[fenDigit]).Append('分');
        }

        return sb.ToString();
    }

    // ---------------- 解析 ----------------

    private enum PrevKind { None, Digit, Unit, Zero, Terminator }

    /// <summary>
    /// Reads left to right with three accumulators. A digit waits in pending until 仟, 佰 or 拾
    /// multiplies it into group. Then 万, 万亿 or 亿 folds pending and group into total, and the result
    /// is the sum of all three. prev holds the kind of the last token, so malformed sequences can
    /// be rejected.
    /// </summary>
    private static long ParseIntegerSegment(string segment)
    {
        long total = 0;      // 上一个「万/亿」前面的累计值
        long group = 0;      // 当前四位组的累计值
        long pending = 0;    // 尚未遇到单位的数字
        var prev = PrevKind.None;
        var pendingZero = false;

        for (var i = 0; i < segment.Length; i++)
        {
            var ch = segment[i];

            // pendingZero is cleared only by a digit, so two 零 with no digit between them raise an
            // error.
            if (ch == '零')
            {
                if (pendingZero)
                    throw new DratetraException($"大写金额「{segment}」格式不正确：出现连续「零」。");
                pendingZero = true;
                prev = PrevKind.Zero;
                continue;
            }

            var digit = DigitOf(ch);
            if (digit >= 0)
            {
                if (prev == PrevKind.Digit)
                    throw new DratetraException($"大写金额「{segment}」格式不正确：数位相邻（如「壹贰」）。");
                pending = digit;
                prev = PrevKind.Digit;
                pendingZero = false;
                continue;
            }

            switch (ch)
            {
                case '仟':
                case '佰':
                case '拾':
                {
                    // A unit with no digit before it counts as one, so 拾伍 is 15. A unit directly
                    // after another unit, after 零, or after 万 or 亿 is rejected.
                    if (prev is PrevKind.Unit or PrevKind.Zero or PrevKind.Terminator)
                        throw new DratetraException($"大写金额「{segment}」格式不正确：「{ch}」前缺少数字。");
                    var unit = ch switch { '仟' => 1000, '佰' => 100, _ => 10 };
                    group += (pending == 0 ? 1 : pending) * unit;
                    pending = 0;
                    prev = PrevKind.Unit;
                    break;
                }

                case '万':
                {
                    // For 壹万亿, 壹 sets pending to 1, and 万 followed by 亿 gives (0 + 0 + 1) × 10^12.
                    // The i++ then consumes the 亿.
                    if (i + 1 < segment.Length && segment[i + 1] == '亿')
                    {
                        // 「万亿」连写：前面累计的全部数值一并升到万亿级。
                        total = (total + group + (pending == 0 && group == 0 ? 1 : pending)) * 1_000_000_000_000L;
                        group = 0;
                        pending = 0;
                        i++;
                        prev = PrevKind.Terminator;
                    }
                    else
                    {
                        // 「万」×10000。高位可为空（「壹仟万」=1000万）。
                        total += (group + (pending == 0 && group == 0 ? 1 : pending)) * GroupBase;
                        group = 0;
                        pending = 0;
                        prev = PrevKind.Terminator;
                    }
                    break;
                }

                // For 壹万贰仟亿, 万 makes total 10,000 and 贰仟 makes group 2,000. Because total is below
                // 10^8, their sum of 12,000 is scaled to 1.2 × 10^12.
                case '亿':
                {
                    // 已有亿级以上的高位时并入其中；否则把前面的累计值整体升到亿级（如「壹万贰仟亿」）。
                    if (total >= 100_000_000L)
                        total += (group + pending) * 100_000_000L;
                    else
                        total = (total + group + pending) * 100_000_000L;
                    group = 0;
                    pending = 0;
                    prev = PrevKind.Terminator;
                    break;
                }

                default:
                    throw new DratetraException($"大写金额含有无法识别的字符「{ch}」。");
            }
        }

        // A lone 零 accumulates nothing, so 零元 parses as 0.
        if (prev == PrevKind.Zero)
        {
            // 以「零」结尾时，只要已累计出组值或高位即视为格式错误。
            if (total > 0 || group > 0)
                throw new DratetraException($"大写金额「{segment}」格式不正确：以「零」结尾。");
        }

        // pending still holds a trailing ones digit, such as the 伍 in 壹仟零伍, which gives 1005.
        return total + group + pending;
    }

    /// <summary>
    /// The fraction is fully checked before any value is read. Only one 角 and one 分 may appear, 角
    /// may not follow 分, nothing may follow 分, and every other character must be a digit. Each
    /// unit's value then comes from LastDigitBefore.
    /// </summary>
    private static decimal ParseFractionPart(string fraction, string original)
    {
        decimal value = 0m;
        var jiaoIndex = fraction.IndexOf('角');
        var fenIndex = fraction.IndexOf('分');
        var jiaoSeen = false;
        var fenSeen = false;

        // 先校验字符集与单位顺序，再统一取值——避免「肆角壹」这类被误当成合法金额。
        for (var i = 0; i < fraction.Length; i++)
        {
            var ch = fraction[i];
            if (ch == '角')
            {
                if (jiaoSeen || fenSeen)
                    throw new DratetraException($"「{original}」格式不正确：「角」重复或出现在「分」之后。");
                jiaoSeen = true;
            }
            else if (ch == '分')
            {
                if (fenSeen)
                    throw new DratetraException($"「{original}」格式不正确：「分」重复出现。");
                fenSeen = true;
            }
            else
            {
                if (DigitOf(ch) < 0)
                    throw new DratetraException($"大写金额「{original}」含有无法识别的字符「{ch}」。");
                if (fenSeen)
                    throw new DratetraException($"「{original}」格式不正确：「分」之后仍有字符。");
            }
        }

        // Values are read only from before a unit, so without this check a trailing digit would be
        // silently ignored.
        if (fraction.Length > 0 && DigitOf(fraction[fraction.Length - 1]) >= 0)
            throw new DratetraException($"「{original}」格式不正确：末尾数字缺少「角」或「分」单位。");

        if (jiaoSeen)
        {
            // jiaoIndex and fenIndex are first occurrences, and the checks above make them unique.
            // For example, 伍角陆分 gives 5 × 0.1 + 6 × 0.01 = 0.56.
            var digit = LastDigitBefore(fraction, jiaoIndex);
            if (digit < 0) throw new DratetraException($"「{original}」中「角」前缺少数字。");
            value += digit * 0.1m;
        }

        if (fenSeen)
        {
            var digit = LastDigitBefore(fraction, fenIndex);
            if (digit < 0) throw new DratetraException($"「{original}」中「分」前缺少数字。");
            value += digit * 0.01m;
        }

        return value;
    }

    /// <summary>
    /// 找出某个单位前面的数字。<c>-1</c>=前面没有数字；<c>0</c>=前面隔着「零」（有效，但没有这个数量级的数字）。
    /// </summary>
    private static int LastDigitBefore(string text, int position)
    {
        var sawZero = false;
        // Walks left from the unit, skipping 零, and the first non-zero digit wins. So 零伍分 gives 5,
        // and 伍角零分 gives 0. 伍角分 gives -1, because 角 is reached first.
        for (var i = position - 1; i >= 0; i--)
        {
            var digit = DigitOf(text[i]);
            if (digit > 0)
                return digit;
            if (digit == 0)
            {
                sawZero = true;
                continue;
            }
            // 遇到另一个单位则一律认为没有。
            return sawZero ? 0 : -1;
        }
        return sawZero ? 0 : -1;
    }

    /// <summary>
    /// Linear search comparing first characters. It returns 0 to 9, or -1 for anything else,
    /// including unit characters.
    /// </summary>
    private static int DigitOf(char ch)
    {
        for (var d = 0; d < DigitsCn.Length; d++)
        {
            if (DigitsCn[d][0] == ch)
                return d;
        }

        return -1;
    }
}
