/*
 * Checks proposed sheet names and returns the first error message, or null when all pass. Both
 * lists must be non-null, non-empty and of equal length; old names serve only that check. Each new
 * name is trimmed, then rejected if empty, over MaxLength or holding an invalid character.
 * Duplicates are found case-insensitively among the trimmed names, and the earlier spelling is
 * reported: ["Data","data"] names "Data".
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Common;

/// <summary>
/// 批量重命名的纯校验：长度/非法字符/重名，以及列表一致性。
/// </summary>
public static class SheetRenameValidator
{
    private const string MismatchMessage = "工作表列表与当前工作簿不一致，请刷新后重试。";
    private const string InvalidCharsDisplay = ": \\ / ? * [ ]";

    /// <summary>
    /// Must stay the same set as InvalidCharsDisplay.
    /// </summary>
    private static readonly char[] InvalidChars = { ':', '\\', '/', '?', '*', '[', ']' };

    public static string? Validate(string[]? oldNames, string[]? newNames)
    {
        if (oldNames is null || newNames is null) return MismatchMessage;
        if (oldNames.Length != newNames.Length || oldNames.Length == 0)
            return MismatchMessage;

        var cleaned = new string[newNames.Length];
        for (int i = 0; i < newNames.Length; i++)
        {
            var n = (newNames[i] ?? "").Trim();
            if (n.Length == 0) return "工作表名称不能为空。";
            if (n.Length > SheetNameSanitizer.MaxLength)
                return "工作表名称「" + n + "」超过 " + SheetNameSanitizer.MaxLength + " 个字符。";
            foreach (char c in InvalidChars)
                if (n.IndexOf(c) >= 0)
                    return "工作表名称「" + n + "」含有不允许的字符（" + InvalidCharsDisplay + "）。";
            cleaned[i] = n;
        }

        var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < cleaned.Length; i++)
        {
            var key = cleaned[i];
            if (seen.TryGetValue(key, out var first))
                return "重命名后会出现重名工作表「" + first + "」。";
            seen[key] = key;
        }
        return null; // valid
    }
}
