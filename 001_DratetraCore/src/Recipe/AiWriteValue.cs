/*
 * Turns the value text an AI sends for a write into a plan for the target range. TryBuildWriteGrid
 * is the classifying path. A bracketed value is scanned by ParseArrayText and goes to
 * TryBuildTwoDim when every element is itself an array, and to BuildFlat otherwise; tab-separated
 * and plain text also go to BuildFlat. The result is Scalar, Grid or Mismatch with a message.
 * SplitWriteParts and BuildWriteGrid form a separate shape check that keeps elements as raw
 * strings, while TryBuildWriteGrid's grid cells pass through ClassifyCellValue so numeric text
 * becomes double. The class holds no state.
 */
using System.Globalization;
using System.Text;

namespace Dratetra.Core.Recipe;

/// <summary>
/// AI 写入 value 的解析与分类工具（@value 解释器）：把 AI 端的 value 文本转成写入计划。
/// 外壳平台无关、可在 Windows TUnit 覆盖。
/// </summary>
public static class AiWriteValue
{
    /// <summary>
    /// 按 @value 规则拆分值：多值（含 TAB 或以 <c>[</c> 开头且能解析出至少 1 个元素的 JSON 数组文本）
    /// 按元素拆分；单值 → 单元素数组。空字符串 → <c>[""]</c>（缩格式/清空）。
    /// </summary>
    public static string[] SplitWriteParts(string value)
    {
        var text = value ?? "";
        var trimmed = text.Trim();
        // Bracket detection uses the trimmed text, but the tab fallback below splits the untrimmed
        // text.
        if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            var arr = ParseArrayText(trimmed);
            // An array with no elements, such as [], falls through and comes back as one part
            // holding the literal text.
            if (arr.Count > 0)
            {
                // 二维数组时元素是 JSON 数组文本，需要再拆一层：各行元素按行依次展开
                var first = arr[0];
                // Only the first element decides the two-dimensional case. Rows are flattened
                // row-major, so [["a","b"],["c"]] yields a, b, c, and elements that are not arrays
                // are dropped.
                if (first.StartsWith("[") && first.EndsWith("]"))
                {
                    var inner = new List<string>();
                    foreach (var row in arr)
                        if (row.StartsWith("[") && row.EndsWith("]")) inner.AddRange(ParseArrayText(row));
                    if (inner.Count > 0) return inner.ToArray();
                }
                return arr.ToArray();
            }
        }
        // Text ending in a tab yields an empty last part, e.g. a, b and an empty string.
        if (text.Contains("\t"))
            return text.Split('\t');
        return new[] { text };
    }

    /// <summary>
    /// 按构型把元素数组摆成写入网格：1×N 横向（元素数 ≤ cols）或 N×1 纵向（元素数 ≤ rows）；否则返回 null（承载方用 MISMATCH）。
    /// 形状判定用。
    /// </summary>
    public static object?[,]? BuildWriteGrid(string[] parts, int rows, int cols)
    {
        // Zero or one part returns null, the same result as a shape mismatch.
        if (parts.Length <= 1) return null;
        // 横向 1×N（元素数 ≤ cols）
        if (rows == 1 && parts.Length <= cols)
        {
            // The horizontal test runs first, and the grid may be shorter than the selection: 3
            // parts for a 1×5 range give a 1×3 grid. Parts stay raw strings, unlike in BuildFlat.
            var g = new object?[1, parts.Length];
            for (var i = 0; i < parts.Length; i++) g[0, i] = parts[i];
            return g;
        }
        // 纵向 N×1（元素数 ≤ rows）
        if (cols == 1 && parts.Length <= rows)
        {
            var g = new object?[parts.Length, 1];
            for (var i = 0; i < parts.Length; i++) g[i, 0] = parts[i];
            return g;
        }
        return null;  // 2D→2D / 横纵混合 / 元素数不匹配 → 承载方 MISMATCH
    }

    /// <summary>
    /// 把 AI 的 <c>write[].value</c> 转成写入网格并分类（按 value 语法）。
    /// 外壳平台无关（纯输出 + 规则），可在 Windows TUnit 覆盖。
    /// </summary>
    public static WriteGridKind TryBuildWriteGrid(string value, int rows, int cols,
        out object?[,]? grid, out string scalar, out string mismatch)
    {
        grid = null;
        scalar = "";
        mismatch = "";
        var text = value ?? "";
        var trimmed = text.Trim();

        // 二维 `[[..], [..]]`
        if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[^1] == ']')
        {
            var items = ParseArrayText(trimmed);
            if (items.Count == 0)
            {
                mismatch = "value 是空数组，无可写内容——请修正 value";
                return WriteGridKind.Mismatch;
            }
            // Every element must be bracketed. One plain element sends the whole array down the
            // flat path, so ["1","[2]"] writes the text [2] as a cell.
            var allArray = true;
            foreach (var it in items)
            {
                var s = it.Trim();
                if (!s.StartsWith("[") || !s.EndsWith("]"))
                {
                    allArray = false;
                    break;
                }
            }
            if (allArray) return TryBuildTwoDim(items, rows, cols, out grid, out mismatch);
            // 非全嵌套 → 作一维产物
            return BuildFlat(items.ToArray(), rows, cols, out grid, out scalar, out mismatch);
        }

        // 制表符 / 一维元素
        var parts = text.Contains("\t") ? text.Split('\t') : new[] { text };
        // Text with neither brackets nor tabs becomes one part, which BuildFlat reports as Scalar.
        return BuildFlat(parts, rows, cols, out grid, out scalar, out mismatch);
    }

    private static WriteGridKind TryBuildTwoDim(List<string> rowTexts, int rows, int cols,
        out object?[,]? grid, out string mismatch)
    {
        grid = null;
        mismatch = "";
        var resultRows = new List<List<string>>();
        foreach (var t in rowTexts)
        {
            var inner = ParseArrayText(t);
            if (inner.Count == 0)
            {
                mismatch = "value 二维数组含空行，无法确定列数——请修正 value";
                return WriteGridKind.Mismatch;
            }
            resultRows.Add(inner);
        }
        var resRows = resultRows.Count;
        // The first row fixes the column count; [[1,2],[3]] fails on row 2 with 1 item against 2.
        var resCols = resultRows[0].Count;
        for (var i = 1; i < resRows; i++)
            if (resultRows[i].Count != resCols)
            {
                mismatch = $"value 二维数组行长度不一致（第 {i + 1} 行 {resultRows[i].Count} 项，首行 {resCols} 项）——请修正 value";
                return WriteGridKind.Mismatch;
            }
        // A grid smaller than the selection is accepted, e.g. 2×2 values for a 3×4 selection; only
        // overflow in either dimension is a mismatch.
        if (resRows > rows || resCols > cols)
        {
            mismatch = $"value 共 {resRows} 行×{resCols} 列，超出选区（{rows} 行×{cols} 列）——请修正 range 或 value";
            return WriteGridKind.Mismatch;
        }
        var g = new object?[resRows, resCols];
        for (var r = 0; r < resRows; r++)
            for (var c = 0; c < resCols; c++)
                g[r, c] = ClassifyCellValue(resultRows[r][c]);
        grid = g;
        return WriteGridKind.Grid;
    }

    /// <summary>
    /// value 元素 → 本地类型（AI 输出全是 JSON 字符串，不转则数字以文本写入）：trim 后可解析为数字
    /// （Invariant）、短于 16 字符且非「以 0 起头的多字符文本」（邮编/工号/电话保留文本）→ double；其余 → string。
    /// 空串 → 空 string（"" = 缩格式/清空哨兵，非 null）。
    /// </summary>
    public static object ClassifyCellValue(string s)
    {
        var t = s.Trim();
        // Anything of 16 or more characters stays text, as beyond about 15 significant digits a
        // double loses precision. A multi-character value starting with "0", such as "007", also
        // stays text. A lone "0" becomes a number, and so does a decimal such as "0.5".
        if (t.Length > 0 && t.Length < 16 && (t.Length <= 1 || t[0] != '0' || t[1] == '.')
            && double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return d;
        // Non-numeric input is returned untrimmed, so " abc " keeps its spaces, while " 12 "
        // becomes 12. NumberStyles.Float also accepts a sign and an exponent, so 1e3 becomes 1000.
        return s;
    }

    /// <summary>一维 value → 整列/整行/标量；无法作答 → mismatch。</summary>
    private static WriteGridKind BuildFlat(string[] parts, int rows, int cols,
        out object?[,]? grid, out string scalar, out string mismatch)
    {
        grid = null;
        scalar = "";
        mismatch = "";
        // Both callers pass at least one part, so parts[0] exists; the scalar stays raw text and
        // is not run through ClassifyCellValue.
        if (parts.Length <= 1)
        {
            scalar = parts[0];
            return WriteGridKind.Scalar;
        }
        // 1×N 横向（元素数 ≤ cols）
        if (rows == 1 && parts.Length <= cols)
        {
            // As in BuildWriteGrid, the horizontal shape is tried first and the grid may be
            // shorter than the range.
            var g = new object?[1, parts.Length];
            for (var i = 0; i < parts.Length; i++) g[0, i] = ClassifyCellValue(parts[i]);
            grid = g;
            return WriteGridKind.Grid;
        }
        // N×1 纵向（元素数 ≤ rows）
        if (cols == 1 && parts.Length <= rows)
        {
            var g = new object?[parts.Length, 1];
            for (var i = 0; i < parts.Length; i++) g[i, 0] = ClassifyCellValue(parts[i]);
            grid = g;
            return WriteGridKind.Grid;
        }
        // Any other combination fails, e.g. 4 parts for a 2×2 selection or 3 parts for a 1×2 row.
        mismatch = $"value 含 {parts.Length} 项，与选区形状（{rows} 行×{cols} 列）不匹配——请修正 range 或 value";
        return WriteGridKind.Mismatch;
    }

    /// <summary>JSON 转义还原：\" \\ \/ \n \r \t \b \f 与 \uXXXX；其他转义保留反斜杠后的字符。</summary>
    public static string JsonUnescape(string s)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                // A u escape is decoded only when four hex digits follow inside the string; i + 5
                // < Length holds exactly when the last of those digits exists.
                var next = s[i + 1];
                // \uXXXX 形态
                if (next == 'u' && i + 5 < s.Length && int.TryParse(s.Substring(i + 2, 4),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var code))
                {
                    // Each escape becomes one UTF-16 unit, so a surrogate pair needs two
                    // consecutive escapes.
                    sb.Append((char)code);
                    // i lands on the last hex digit and the loop increment moves past it.
                    i += 5;
                    continue;
                }
                // An unknown escape keeps the character after the backslash, e.g. a backslash
                // followed by q becomes q.
                sb.Append(next switch
                {
                    '"' => '"',
                    '\\' => '\\',
                    '/' => '/',
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    'b' => '\b',
                    'f' => '\f',
                    _ => next
                });
                i++;
            }
            else
            {
                sb.Append(s[i]);
            }
        }
        return sb.ToString();
    }

    /// <summary>纯文本 JSON 数组扫描器——解析 <c>["a","[1,2]","[[\"x\"]]"]</c> strings 数组。
    /// 不依赖 System.Text.Json 的 JsonSerializer。
    /// 嵌套数组元素保持原文。</summary>
    private static List<string> ParseArrayText(string text)
    {
        var results = new List<string>();
        // Assumes the caller has checked the outer brackets; only the text between them is
        // scanned.
        var content = text[1..^1];
        var i = 0;
        while (i < content.Length)
        {
            // Commas and whitespace are both skipped as separators, so empty slots vanish:
            // ["a",,"b"] gives two elements.
            while (i < content.Length && (content[i] == ' ' || content[i] == '\t' || content[i] == '\r' || content[i] == '\n' || content[i] == ','))
                i++;
            if (i >= content.Length) break;
            if (content[i] == '"')
            {
                i++;
                var sb = new StringBuilder();
                while (i < content.Length)
                {
                    var c = content[i];
                    if (c == '\\' && i + 1 < content.Length)
                    {
                        var next = content[i + 1];
                        // Only n, t and r are translated; any other escaped character, such as a
                        // quote or a backslash, is kept as itself.
                        sb.Append(next switch { 'n' => '\n', 't' => '\t', 'r' => '\r', _ => next });
                        i += 2;
                    }
                    else if (c == '"') { i++; break; }
                    else { sb.Append(c); i++; }
                }
                results.Add(sb.ToString());
            }
            else if (content[i] == '[')
            {
                // A nested array is copied as raw text. Strings and escapes are tracked so that
                // brackets inside quotes do not change the depth, e.g. ["]",1] is kept whole.
                var depth = 0;
                var inStr = false;
                var j = i;
                for (; j < content.Length; j++)
                {
                    var c = content[j];
                    if (inStr)
                    {
                        if (c == '\\') j++;
                        else if (c == '"') inStr = false;
                    }
                    else if (c == '"') inStr = true;
                    else if (c == '[') depth++;
                    else if (c == ']')
                    {
                        depth--;
                        if (depth == 0) { j++; break; }
                    }
                }
                results.Add(content.Substring(i, j - i).Trim());
                i = j;
            }
            else
            {
                // Unquoted tokens such as numbers or true run to the next comma and are trimmed,
                // so [1, 2] gives "1" and "2".
                var k = content.IndexOf(',', i);
                if (k < 0) k = content.Length;
                results.Add(content.Substring(i, k - i).Trim());
                i = k;
            }
        }
        return results;
    }

}
