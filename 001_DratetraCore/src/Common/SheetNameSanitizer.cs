/*
 * Turns any text into a sheet name. Invalid characters become '_', the text is trimmed and then
 * cut to 31 characters, and an empty result becomes "表". The overload appends "(2)", "(3)" and so
 * on until exists returns false, shortening the base so the whole stays within MaxLength. A taken
 * 31-character name becomes its first 28 characters plus "(2)".
 */
using System;

namespace Dratetra.Core.Common;

public static class SheetNameSanitizer
{
    public const int MaxLength = 31;

    private static readonly char[] InvalidChars = { ':', '\\', '/', '?', '*', '[', ']' };

    public static string Sanitize(string? raw)
    {
        var name = raw ?? "";
        foreach (var c in InvalidChars)
            name = name.Replace(c, '_');
        name = name.Trim();
        if (name.Length > MaxLength)
            name = name.Substring(0, MaxLength);
        return name.Length == 0 ? "表" : name;
    }

    public static string Sanitize(string? raw, Func<string, bool> exists)
    {
        var baseName = Sanitize(raw);
        if (!exists(baseName)) return baseName;

        int suffix = 2;
        for (; ; suffix++)
        {
            var tail = $"({suffix})";
            var candidate = baseName.Length + tail.Length > MaxLength
                ? baseName.Substring(0, MaxLength - tail.Length) + tail
                : baseName + tail;
            if (!exists(candidate)) return candidate;
        }
    }
}
