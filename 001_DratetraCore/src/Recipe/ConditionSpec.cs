/*
 * Parses a JSON condition object into an immutable field, operator and value, and tests
 * spreadsheet cells against it. Parse is the only way to build an instance. It validates
 * everything up front and throws FormatException, so Matches can rely on a known operator and,
 * except for empty and not_empty, a non-blank value. Matches compares numerically when both sides
 * convert to double and otherwise compares text ignoring case. RowMatchMask maps the field letter
 * to a column of a header-plus-data array and calls Matches once per data row.
 */
using System.Globalization;
using System.Text.Json;

namespace Dratetra.Core.Recipe;

/// <summary>
/// apply_recipe 的筛选条件解析与匹配。
/// condition 人话写法 = JSON 对象 <c>{"field":"D","op":"==","value":"..."}</c>；
/// field 为列字母（对应数据范围内的列序，A = 范围首列），
/// op 用 C# 风格（==、!=、&gt;、&lt;、&gt;=、&lt;=、contains、empty、not_empty）。
/// 空判定前 trim（null、DBNull、空白串均为空）；其余比较用单元格原文与 value 原文。
/// </summary>
public sealed class ConditionSpec
{
    private ConditionSpec(string field, string op, string value)
    {
        Field = field;
        Op = op;
        Value = value;
    }

    /// <summary>列字母（大写 A..ZZ）。</summary>
    public string Field { get; }

    /// <summary>比较运算符（==、!=、&gt;、&lt;、&gt;=、&lt;=、contains、empty、not_empty）。</summary>
    public string Op { get; }

    /// <summary>比较目标值（原文）。empty/not_empty 不取此值（可为空串）。</summary>
    public string Value { get; }

    /// <summary>
    /// 从 condition JSON 解析。非法 → <see cref="FormatException"/>（承载方映射「非法 condition」）。
    /// </summary>
    public static ConditionSpec Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
            throw new FormatException("condition 为空，无法解析");

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            // JSON syntax errors are rewrapped so callers need to catch only FormatException.
            throw new FormatException($"condition JSON 解析失败：{ex.Message}", ex);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new FormatException("condition 必须是 JSON 对象");
            // The field is validated before op is read, so when both are wrong the field error is
            // reported.
            var field = NormalizeField(RequireString(root, "field"));
            var op = RequireString(root, "op").Trim();
            if (Array.IndexOf(KnownOps, op) < 0)
                throw new FormatException(
                    $"condition 的 op「{op}」非法（支持 ==/!=/>/</>=/<=/contains/empty/not_empty）");
            var value = ReadValue(root);
            // A whitespace-only value counts as missing, e.g. {"field":"D","op":">","value":" "}
            // throws; only empty and not_empty may omit the value.
            if (op is not ("empty" or "not_empty") && value.Trim().Length == 0)
                throw new FormatException($"condition 的 op「{op}」缺少 value（仅 empty/not_empty 可省略）");
            return new ConditionSpec(field, op, value);
        }
    }

    /// <summary>
    /// 判定单格值是否命中本条件。空判定前 trim（null、DBNull、空/空白串等效）；
    /// 双方均可转为数（数字格或可解析为数的文本）时数值比较，否则字符串比较
    /// （contains：大小写不敏感；其余 ==/!=/&gt;/&lt;/&gt;=/&lt;= 按大小写不敏感的 Ordinal 比较）。
    /// </summary>
    public bool Matches(object? cellValue)
    {
        // Emptiness is decided before the operator switch, so empty and not_empty return here and
        // every other operator sees only non-empty cells.
        var empty = IsEmpty(cellValue);
        switch (Op)
        {
            case "empty":
                return empty;
            case "not_empty":
                return !empty;
        }

        // 以下运算符需要非空值
        if (empty) return false;

        var text = CellText(cellValue);
        // contains searches the cell's untrimmed text, ignoring case. A number is searched in its
        // invariant form, so 3.5 contains a dot.
        if (Op == "contains")
            return text.IndexOf(Value, StringComparison.OrdinalIgnoreCase) >= 0;

        // 数值形态优先（"60" 文本看成 60，与 60 数字格匹配）
        if (TryToNumber(cellValue, out var number) && TryToNumber(Value, out var target))
        {
            // Both sides must convert: a cell holding the text 60 equals the value 60, while text
            // that does not parse falls through to the string comparison below.
            return Op switch
            {
                "==" => number == target,
                "!=" => number != target,
                ">" => number > target,
                "<" => number < target,
                ">=" => number >= target,
                "<=" => number <= target,
                _ => false
            };
        }

        // 字符串比较（Ordinal 大小写不敏感）
        var cmp = string.Compare(text, Value, StringComparison.OrdinalIgnoreCase);
        // Text such as 1,000 does not parse as a number, so against a value of 900 it compares as
        // text and counts as less, because 1 sorts before 9.
        return Op switch
        {
            "==" => cmp == 0,
            "!=" => cmp != 0,
            ">" => cmp > 0,
            "<" => cmp < 0,
            ">=" => cmp >= 0,
            "<=" => cmp <= 0,
            _ => false
        };
    }

    // 支持的运算符（C# 风格）；仅 empty/not_empty 可省略 value。
    private static readonly string[] KnownOps =
        { "==", "!=", ">", "<", ">=", "<=", "contains", "empty", "not_empty" };

    /// <summary>
    /// 数据范围（row-major，含表头 row 0）逐数据行比对条件的命中掩码：
    /// <c>mask[i - 1]</c> 对应数据行 i，true = 命中，false = 跳过；表头行不参与条件匹配。
    /// condition.field 映射数据范围内同列序的列（A = 范围首列）——
    /// 映射列越界（field 超出数据列数）→ <see cref="FormatException"/>（非法 condition 同档）。
    /// </summary>
    public static bool[] RowMatchMask(object?[,] values, ConditionSpec spec)
    {
        if (values == null) throw new ArgumentNullException(nameof(values));
        if (spec == null) throw new ArgumentNullException(nameof(spec));
        var rows = values.GetLength(0);
        if (rows == 0) return Array.Empty<bool>();
        // The field is checked against the column count before the header-only exit, so a field
        // past the data's width throws even when there are no data rows; e.g. C on two columns.
        var colIndex = ColumnIndex(spec.Field);
        if (colIndex >= values.GetLength(1))
            throw new FormatException(
                $"condition 的 field「{spec.Field}」超出数据列数（{values.GetLength(1)} 列）");
        if (rows == 1) return Array.Empty<bool>();   // 仅表头无数据行

        // mask[i - 1] belongs to data row i, so for 4 rows (header plus 3) the mask has 3 entries.
        var mask = new bool[rows - 1];
        for (var i = 1; i < rows; i++)
            mask[i - 1] = spec.Matches(values[i, colIndex]);
        return mask;
    }

    /// <summary>
    /// 单格值空判定：null、DBNull、trim 后空或纯空白字符串均为空（""、null、" "、"	"、"  " 等等效）。
    /// </summary>
    private static bool IsEmpty(object? cellValue) =>
        cellValue == null ||
        cellValue is DBNull ||
        (cellValue is string s && s.Trim().Length == 0);

    /// <summary>单格值的文本形态（null/DBNull → 空串；可格式化值按 InvariantCulture）。</summary>
    private static string CellText(object? cellValue)
    {
        if (cellValue == null || cellValue is DBNull) return "";
        if (cellValue is string s) return s;
        // Formattable values use the invariant culture, so 1.5 prints as 1.5 under any current
        // culture.
        if (cellValue is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture) ?? "";
        return cellValue.ToString() ?? "";
    }

    /// <summary>
    /// 列字母 → 数据数组第二维的 **0-based** 列索引（A=0,B=1,…），A = 数据范围首列。
    /// 超出列数的 <c>FormatException</c> 由调用方 <see cref="RowMatchMask"/> 兜底。
    /// </summary>
    private static int ColumnIndex(string field)
    {
        // Bijective base-26 with A = 1, shifted to 0-based at the end: A gives 0, AA gives 26, ZZ
        // gives 701.
        var col = 0;
        foreach (var c in field)
        {
            if (c is < 'A' or > 'Z')
                throw new FormatException($"condition 的 field「{field}」非法（应为 A-ZZ 列字母）");
            col = col * 26 + (c - 'A' + 1);
        }
        // An empty string leaves col at 0 and is rejected here.
        if (col == 0) throw new FormatException("condition 的 field 不能为空");
        return col - 1;
    }

    /// <summary>field 规范化：trim + 大写；必须 A..ZZ 全字母（1-2 位）。</summary>
    private static string NormalizeField(string raw)
    {
        // Input is trimmed and upper-cased, so " d " becomes D; anything longer than two letters,
        // even AAA, is rejected.
        var s = raw.Trim().ToUpperInvariant();
        if (s.Length is < 1 or > 2)
            throw new FormatException($"condition 的 field「{raw}」非法（应为 A-ZZ 列字母）");
        foreach (var c in s)
            if (c is < 'A' or > 'Z')
                throw new FormatException($"condition 的 field「{raw}」非法（应为 A-ZZ 列字母）");
        return s;
    }

    private static string RequireString(JsonElement root, string name)
    {
        // The property must be a JSON string, so {"field":1} or a missing op throws.
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
            throw new FormatException($"condition 缺少字符串字段 {name}");
        return el.GetString() ?? "";
    }

    /// <summary>value 缺省默认空串（empty/not_empty 可不带 value）。</summary>
    private static string ReadValue(JsonElement root)
    {
        // A missing value reads as an empty string, the same as an explicit null.
        if (!root.TryGetProperty("value", out var el)) return "";
        // Numbers keep their raw JSON text, e.g. 60.50 stays "60.50" and is later compared
        // numerically. Booleans become the text true or false. Objects and arrays throw.
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString() ?? "",
            JsonValueKind.Number => el.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null or JsonValueKind.Undefined => "",
            _ => throw new FormatException("condition 的 value 必须是字符串或数字"),
        };
    }

    /// <summary>
    /// 值→double 数值比较用（仅 Matches 内部调用）：数字/纯数字字符串 → 进数值比较，杜绝字符串逐字符
    /// 误判（"9" &gt; "10" 原文比较为真）。双方为数值形态时按数值比较。
    /// </summary>
    private static bool TryToNumber(object? value, out double number)
    {
        number = 0;
        if (value == null || value is DBNull)
            return false;
        // Boxed numeric types are widened to double; decimal and large long or ulong values may
        // round.
        if (value is double dbl) { number = dbl; return true; }
        if (value is float flt) { number = flt; return true; }
        if (value is decimal dec) { number = (double)dec; return true; }
        if (value is int i32) { number = i32; return true; }
        if (value is long i64) { number = i64; return true; }
        if (value is short i16) { number = i16; return true; }
        if (value is byte u8) { number = u8; return true; }
        if (value is sbyte i8) { number = i8; return true; }
        if (value is ushort u16) { number = u16; return true; }
        if (value is uint u32) { number = u32; return true; }
        if (value is ulong u64) { number = u64; return true; }
        // Strings parse with NumberStyles.Float and the invariant culture: signs, decimals and
        // exponents pass, but thousands separators do not.
        if (value is string s)
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        return false;
    }
}
