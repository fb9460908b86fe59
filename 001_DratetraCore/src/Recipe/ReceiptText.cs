/*
 * Builds the text receipts returned after writing, formatting or querying cells. FormatCategory
 * supplies the format labels, and quoted values are truncated to keep receipts short.
 */
using System;
using System.Text;

namespace Dratetra.Core.Recipe;

/// <summary>Canonical receipt bodies for xl write/fmt/query.</summary>
public static class ReceiptText
{
    public const int MaxPreviewCells = 20000;
    public const int MaxPreviewChars = 200_000;

    public static string BuildWriteReceipt(
        string range, string? written, string? readback, string? numberFormat, bool hasFormula)
    {
        string cat = FormatCategory.Classify(numberFormat);
        string w = written ?? "";
        // A written value starting with that prefix is shown whole; any other is quoted and cut to
        // 60 characters plus an ellipsis.
        string body = w.StartsWith("逐格写入") ? written! : "写入「" + Truncate(w, 60) + "」";
        string receipt = "已在 " + range + " " + body + "；读回=" + (string.IsNullOrEmpty(readback) ? "（读取失败）" : "「" + Truncate(readback!, 60) + "」") + "，格式=" + cat;
        // The hint is added only when a formula-looking input was stored with a text format and no
        // formula was detected.
        if (written != null && written.TrimStart().StartsWith("=") && !hasFormula && cat == "文本")
        {
            return receipt + "（格式为文本，公式未计算——可用 numfmt 常规 转格式后重写）";
        }

        return receipt;
    }

    public static string BuildFmtReceipt(
        string range, string what, string? arg, string? readbackFmt)
    {
        // Only numfmt receipts report the read-back format category.
        string cat = what == "numfmt" ? "，读回格式=" + FormatCategory.Classify(readbackFmt) : "";
        return "已把 " + range + " " + what + "「" + arg + "」" + cat;
    }

    /// <summary>
    /// Lists preview cells row by row as "A1=value", joined by " | ", with each value cut to 40
    /// characters. Addresses count from A1 within the preview, not from the target's position.
    /// Before each cell, output stops once MaxPreviewCells cells or MaxPreviewChars characters are
    /// reached, and a trailing note then gives the total versus the shown count.
    /// </summary>
    public static string BuildQueryReceipt(string? target, int rows, int cols, object?[,]? preview)
    {
        string head = "【查询回执】target=" + target + " rows=" + rows + " cols=" + cols;
        if (preview == null)
        {
            return head;
        }

        int r = preview.GetLength(0);
        int c = preview.GetLength(1);
        // long keeps the product of two large dimensions from overflowing int.
        long total = (long)r * c;
        StringBuilder sb = new StringBuilder();
        long emitted = 0;
        bool capped = false;
        for (int i = 0; i < r && !capped; i++)
        {
            if (sb.Length > 0)
            {
                sb.Append('\n');
            }

            for (int j = 0; j < c; j++)
            {
                if (emitted >= MaxPreviewCells || sb.Length >= MaxPreviewChars)
                {
                    capped = true;
                    break;
                }

                if (j > 0)
                {
                    sb.Append(" | ");
                }

                string valueText = Truncate(preview[i, j]?.ToString() ?? "", 40);
                sb.Append(ColumnName(j + 1)).Append(i + 1).Append('=').Append(valueText);
                emitted++;
            }
        }

        // A preview with zero rows or columns returns only the header line.
        if (emitted == 0)
        {
            return head;
        }

        string text = head + "\n" + sb;
        if (capped || emitted < total)
        {
            text += "\n...（共 " + total + " 格，仅示前 " + emitted + " 格；其余请用 range 分段查询）";
        }

        return text;
    }

    public static string AppendPostPreview(string receipt, string range, string preview)
    {
        return receipt + "\n执行后预览（" + range + "）：\n" + preview;
    }

    /// <summary>
    /// Bijective base-26 column letters. Example: 28 gives (27 % 26) = 1 → "B", then index 1 gives
    /// "A", so the result is "AB".
    /// </summary>
    private static string ColumnName(int index)
    {
        string name = "";
        while (index > 0)
        {
            int mod = (index - 1) % 26;
            name = (char)('A' + mod) + name;
            index = (index - 1) / 26;
        }

        return name;
    }

    private static string Truncate(string s, int n)
    {
        if (s == null)
        {
            s = "";
        }

        // The result can be n+1 characters long, because the ellipsis is appended after the cut.
        return s.Length <= n ? s : s.Substring(0, n) + "…";
    }
}
