/*
 * Translates a Chinese format keyword into an Excel number-format code, returning either the code
 * with an empty error or an empty code with an error message.
 */
namespace Dratetra.Core.Recipe;

public static class NumFmtMap
{
    public static (string Format, string Error) TryMap(string? arg)
    {
        string fmt = ((arg ?? "").Trim()) switch
        {
            "百分比" => "0.00%",
            "千分位" => "#,##0.00",
            "两位小数" => "0.00",
            "日期" => "yyyy-mm-dd",
            "文本" => "@",
            "常规" => "General",
            _ => ""
        };

        // The message quotes the argument untrimmed.
        return fmt.Length == 0
            ? ("", "数字格式参数无效「" + arg + "」（支持百分比/千分位/两位小数/日期/文本/常规）")
            : (fmt, "");
    }
}
