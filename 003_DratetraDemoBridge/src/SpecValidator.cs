/*
 * Turns a loosely typed dictionary of parsed JSON into a checked Spec and builds the output file
 * name for it. Validate first checks that pick is in PickFormat and that a title is present. It
 * then passes each optional section to its own validator. The validators share Get, AsStr and
 * AsNumber to enforce type, count and length limits, and any violation stops validation with a
 * SpecException. BuildOutputName runs the title through SanitizeTitle again and takes the file
 * extension from PickFormat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dratetra.DemoBridge;

/// <summary>
/// 校验技能传入的稿单，并构建目标文件名。
/// 只保证不坏掉，文字内容由技能模型起草。
/// </summary>
internal static class SpecValidator
{
    /// <summary>
    /// Keys are compared ordinally, so "PPT" or "Sale" is rejected. Validate uses only the keys,
    /// while BuildOutputName uses the values as file extensions.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> PickFormat = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ppt"] = "pptx", ["sale"] = "pptx", ["compare"] = "pptx", ["diagnose"] = "pptx",
        ["staffperf"] = "pptx",
        ["emp"] = "pptx",
        ["loss"] = "xlsx", ["order"] = "xlsx", ["supplier"] = "xlsx", ["sheet"] = "xlsx",
        ["quality"] = "xlsx",
        ["aging"] = "xlsx",
        ["staffdoc"] = "docx",
        ["aftersale"] = "docx",
        ["pdf"] = "pdf",
        ["stale"] = "pdf",
    };

    /// <summary>
    /// Removes the characters Windows forbids in file names, plus the control characters 0x00-0x1F.
    /// </summary>
    private static readonly Regex InvalidFilenameChars = new(@"[\\/:*?""<>|\x00-\x1f]", RegexOptions.Compiled);
    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// Steps run in this order: remove forbidden characters, drop "..", collapse runs of whitespace
    /// to one space, trim, then cut to 40 characters. For example, "  Q3 / 报告..  " becomes "Q3 报告".
    /// Because the ".." removal is a single pass, "..." shrinks to "." instead of vanishing.
    /// </summary>
    public static string SanitizeTitle(object? title)
    {
        if (title is not string t)
        {
            throw new SpecException("title 必须是字符串");
        }
        var clean = InvalidFilenameChars.Replace(t, "");
        clean = clean.Replace("..", "");
        clean = Whitespace.Replace(clean, " ").Trim();
        // A title made only of forbidden characters or whitespace ends up empty here and is
        // rejected.
        if (clean.Length == 0)
        {
            throw new SpecException("title 不能为空");
        }
        // Validate allows titles of up to 60 characters, so longer ones are silently cut to 40
        // here.
        return clean.Length > 40 ? clean.Substring(0, 40) : clean;
    }

    /// <summary>
    /// Checks run in a fixed order: pick, then title, then sections in the order of the
    /// initializer. The first failure therefore decides the message. Absent optional sections come
    /// back as empty lists or null (trend, table), never as errors.
    /// </summary>
    public static Spec Validate(object? spec)
    {
        if (spec is not IDictionary<string, object?> d)
        {
            throw new SpecException("稿单必须是 JSON 对象");
        }
        var pick = Get(d, "pick");
        if (pick is not string pickStr || !PickFormat.ContainsKey(pickStr))
        {
            // PyStr renders a missing pick as "None" and a number as its digits, so the message
            // shows what was actually sent.
            throw new SpecException("不支持的目标类型：" + PyStr(pick));
        }
        if (Get(d, "title") is not string titleRaw || string.IsNullOrWhiteSpace(titleRaw))
        {
            throw new SpecException("title 不能为空");
        }
        // The 60-character limit applies to the raw text, before sanitizing removes anything.
        if (titleRaw.Length > 60)
        {
            throw new SpecException("title 超过 60 字符");
        }

        return new Spec
        {
            Pick = pickStr,
            Title = SanitizeTitle(titleRaw),
            Subtitle = AsStr(Get(d, "subtitle"), "subtitle", 200),
            Meta = AsStr(Get(d, "meta"), "meta", 200),
            Closing = AsStr(Get(d, "closing"), "closing", 200),
            Kpis = ValidateKpis(Get(d, "kpis")),
            Trend = ValidateTrend(Get(d, "trend")),
            Mix = ValidateMix(Get(d, "mix")),
            Table = ValidateTable(Get(d, "table")),
            Insights = ValidateInsights(Get(d, "insights")),
            Sources = ValidateSources(Get(d, "sources")),
        };
    }

    public static string BuildOutputName(Spec spec, DateTime? now = null)
    {
        // Precision is one minute. Two builds of the same title and pick in the same minute
        // produce the same name, such as "Sales_yyyyMMdd_HHmm_sale.pptx".
        var stamp = (now ?? DateTime.Now).ToString("yyyyMMdd_HHmm",
            System.Globalization.CultureInfo.InvariantCulture);
        // Falls back to pptx for a Pick that did not come through Validate.
        var ext = PickFormat.TryGetValue(spec.Pick, out var e) ? e : "pptx";
        // The title is sanitized again, so a Spec built without Validate still yields a usable
        // file name.
        return SanitizeTitle(spec.Title) + "_" + stamp + "_" + spec.Pick + "." + ext;
    }

    /// <summary>
    /// A missing key and an explicit JSON null both come back as null, so optional fields treat
    /// them the same way.
    /// </summary>
    private static object? Get(IDictionary<string, object?> d, string key)
        => d != null && d.TryGetValue(key, out var v) ? v : null;

    /// <summary>
    /// Null becomes "" unless the field is required. Any non-string, including a number, is
    /// rejected rather than converted. Trimming happens before both the required check and the
    /// length check, so "   " fails a required field and surrounding spaces do not count toward
    /// maxLen.
    /// </summary>
    private static string AsStr(object? value, string name, int maxLen, bool required = false)
    {
        if (value == null)
        {
            return required ? throw new SpecException(name + " 不能为空") : "";
        }
        if (value is not string s)
        {
            throw new SpecException(name + " 必须是字符串");
        }
        s = s.Trim();
        if (required && s.Length == 0)
        {
            throw new SpecException(name + " 不能为空");
        }
        if (s.Length > maxLen)
        {
            throw new SpecException(name + " 超过 " + maxLen + " 字符");
        }
        return s;
    }

    /// <summary>
    /// Only boxed primitive numbers pass. A numeric string such as "12" is rejected, and so are
    /// unlisted types such as uint, ulong or sbyte.
    /// </summary>
    private static double AsNumber(object? value, string name)
    {
        if (value is not (int or long or short or byte or double or float or decimal)
            || value is bool)
        {
            throw new SpecException(name + " 必须是数字");
        }
        return Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Missing kpis yields an empty list. There can be at most 4 items; label (12) and value (20)
    /// are required and delta (12) is optional.
    /// </summary>
    private static List<Kpi> ValidateKpis(object? raw)
    {
        var kpis = new List<Kpi>();
        if (raw == null)
        {
            return kpis;
        }
        if (raw is not System.Collections.IList list)
        {
            throw new SpecException("kpis 必须是数组");
        }
        if (list.Count > 4)
        {
            throw new SpecException("kpis 最多 4 项");
        }
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is not IDictionary<string, object?> item)
            {
                throw new SpecException($"kpis[{i}] 必须是对象");
            }
            kpis.Add(new Kpi
            {
                Label = AsStr(Get(item, "label"), $"kpis[{i}].label", 12, required: true),
                Value = AsStr(Get(item, "value"), $"kpis[{i}].value", 20, required: true),
                Delta = AsStr(Get(item, "delta"), $"kpis[{i}].delta", 12),
            });
        }
        return kpis;
    }

    /// <summary>
    /// Requires 2-12 labels with exactly as many values. Each label and value pair is checked by
    /// index, so the error names the first bad position.
    /// </summary>
    private static Trend? ValidateTrend(object? raw)
    {
        if (raw == null)
        {
            return null;
        }
        if (raw is not IDictionary<string, object?> d)
        {
            throw new SpecException("trend 必须是对象");
        }
        var labelsRaw = Get(d, "labels");
        var valuesRaw = Get(d, "values");
        if (labelsRaw is not System.Collections.IList labels || valuesRaw is not System.Collections.IList values)
        {
            throw new SpecException("trend 的 labels/values 必须是数组");
        }
        if (labels.Count < 2 || labels.Count > 12)
        {
            throw new SpecException("trend 的 labels 需要 2-12 项");
        }
        if (values.Count != labels.Count)
        {
            throw new SpecException("trend 的 labels 与 values 长度不一致");
        }
        var trend = new Trend
        {
            Unit = AsStr(Get(d, "unit"), "trend.unit", 8),
            Caption = AsStr(Get(d, "caption"), "trend.caption", 30),
        };
        // A unit that is missing, null or only whitespace defaults to "元".
        if (trend.Unit.Length == 0)
        {
            trend.Unit = "元";
        }
        for (int i = 0; i < labels.Count; i++)
        {
            trend.Labels.Add(AsStr(labels[i], $"trend.labels[{i}]", 10, required: true));
            trend.Values.Add(AsNumber(values[i], $"trend.values[{i}]"));
        }
        return trend;
    }

    /// <summary>
    /// Requires 2-8 items, each with a value from 0 to 100 inclusive. The values are not required
    /// to add up to 100. Each item's value is checked before its label.
    /// </summary>
    private static List<MixItem> ValidateMix(object? raw)
    {
        var mix = new List<MixItem>();
        if (raw == null)
        {
            return mix;
        }
        if (raw is not System.Collections.IList items)
        {
            throw new SpecException("mix 必须是数组");
        }
        if (items.Count < 2 || items.Count > 8)
        {
            throw new SpecException("mix 需要 2-8 项");
        }
        for (int i = 0; i < items.Count; i++)
        {
            if (items[i] is not IDictionary<string, object?> it)
            {
                throw new SpecException($"mix[{i}] 必须是对象");
            }
            var value = AsNumber(Get(it, "value"), $"mix[{i}].value");
            if (value is < 0 or > 100)
            {
                throw new SpecException($"mix[{i}].value 必须在 0-100");
            }
            mix.Add(new MixItem
            {
                Label = AsStr(Get(it, "label"), $"mix[{i}].label", 12, required: true),
                Value = value,
            });
        }
        return mix;
    }

    /// <summary>
    /// Requires 2-6 column names of up to 12 characters each, and up to 50 rows whose length must
    /// equal the column count. A cell may be of any type: PyStr converts it, so 8.0 becomes "8.0",
    /// true becomes "True" and null becomes "None". The text is then limited to 40 characters.
    /// </summary>
    private static TableData? ValidateTable(object? raw)
    {
        if (raw == null)
        {
            return null;
        }
        if (raw is not IDictionary<string, object?> d)
        {
            throw new SpecException("table 必须是对象");
        }
        if (Get(d, "columns") is not System.Collections.IList columns
            || columns.Count < 2 || columns.Count > 6)
        {
            throw new SpecException("table.columns 需要 2-6 列");
        }
        var table = new TableData();
        for (int i = 0; i < columns.Count; i++)
        {
            table.Columns.Add(AsStr(columns[i], $"table.columns[{i}]", 12, required: true));
        }
        // Only a missing rows key becomes an empty array. An explicit null fails the IList test
        // below and throws.
        var rowsRaw = d.TryGetValue("rows", out var r) ? r : Array.Empty<object?>();
        if (rowsRaw is not System.Collections.IList rows || rows.Count > 50)
        {
            throw new SpecException("table.rows 必须是不超过 50 行的数组");
        }
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i] is not System.Collections.IList row || row.Count != table.Columns.Count)
            {
                throw new SpecException($"table.rows[{i}] 列数与 columns 不一致");
            }
            var cells = new List<string>(row.Count);
            for (int j = 0; j < row.Count; j++)
            {
                cells.Add(AsStr(PyStr(row[j]), $"table.rows[{i}][{j}]", 40));
            }
            table.Rows.Add(cells);
        }
        return table;
    }

    /// <summary>
    /// Allows up to 5 insights, each a required non-empty string of up to 120 characters.
    /// </summary>
    private static List<string> ValidateInsights(object? raw)
    {
        var insights = new List<string>();
        if (raw == null)
        {
            return insights;
        }
        if (raw is not System.Collections.IList list)
        {
            throw new SpecException("insights 必须是数组");
        }
        if (list.Count > 5)
        {
            throw new SpecException("insights 最多 5 条");
        }
        for (int i = 0; i < list.Count; i++)
        {
            insights.Add(AsStr(list[i], $"insights[{i}]", 120, required: true));
        }
        return insights;
    }

    /// <summary>
    /// Allows up to 8 sources. name is required (20 characters), while unit (8) and note (20) are
    /// optional.
    /// </summary>
    private static List<SourceItem> ValidateSources(object? raw)
    {
        var sources = new List<SourceItem>();
        if (raw == null)
        {
            return sources;
        }
        if (raw is not System.Collections.IList list)
        {
            throw new SpecException("sources 必须是数组");
        }
        if (list.Count > 8)
        {
            throw new SpecException("sources 最多 8 项");
        }
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] is not IDictionary<string, object?> it)
            {
                throw new SpecException($"sources[{i}] 必须是对象");
            }
            // A missing qty defaults to 0, but an explicit null fails the integer check. A
            // whole-valued double such as 3.0 is also rejected, because only integer types are
            // accepted.
            var qtyRaw = it.TryGetValue("qty", out var q) ? q : 0;
            if (qtyRaw is not (int or long or short or byte) || qtyRaw is bool
                || Convert.ToInt64(qtyRaw, System.Globalization.CultureInfo.InvariantCulture) < 0)
            {
                throw new SpecException($"sources[{i}].qty 必须是非负整数");
            }
            sources.Add(new SourceItem
            {
                Name = AsStr(Get(it, "name"), $"sources[{i}].name", 20, required: true),
                Qty = Convert.ToInt64(qtyRaw, System.Globalization.CultureInfo.InvariantCulture),
                Unit = AsStr(Get(it, "unit"), $"sources[{i}].unit", 8),
                Note = AsStr(Get(it, "note"), $"sources[{i}].note", 20),
            });
        }
        return sources;
    }

    /// <summary>
    /// Python str() 等价转换（用于表格单元格等混合类型值）。
    /// </summary>
    internal static string PyStr(object? value)
        => value switch
        {
            null => "None",
            string s => s,
            bool b => b ? "True" : "False",
            int or long or short or byte => Convert.ToInt64(value,
                System.Globalization.CultureInfo.InvariantCulture).ToString(
                System.Globalization.CultureInfo.InvariantCulture),
            double or float => PyFloat(Convert.ToDouble(value,
                System.Globalization.CultureInfo.InvariantCulture)),
            decimal m => m.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };

    /// <summary>
    /// The "R" format round-trips the value. ".0" is added only when there is no decimal point or
    /// exponent: 8 gives "8.0", 1.5 stays "1.5", and 1E+20 is left unchanged.
    /// </summary>
    private static string PyFloat(double d)
    {
        // 与 Python repr 一致：保留一位小数后缀（8.0 而非 8）
        var s = d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        return s.Contains('.') || s.Contains('E') || s.Contains('e') ? s : s + ".0";
    }
}
