/*
 * Parses a short conditional-format rule: an operator written as a symbol or a Chinese word, then
 * a number, then an optional color word. Anything it cannot read gives null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Dratetra.Core.Recipe;

public static class CondFmtRule
{
    public readonly struct Parsed
    {
        public Parsed(string op, double value, string? color)
        {
            Op = op;
            Value = value;
            Color = color;
        }

        public string Op { get; }

        public double Value { get; }

        public string? Color { get; }
    }

    public static Parsed? Parse(string? arg)
    {
        string t = (arg ?? "").Trim();
        if (t.Length == 0)
        {
            return null;
        }

        string op;
        string rest;
        // Two-character operators are tested before their one-character prefixes; otherwise ">=5"
        // would match ">" with rest "=5" and then fail the number match. The longer word forms
        // come first for the same reason.
        if (t.StartsWith(">=")) { op = ">="; rest = t.Substring(2); }
        else if (t.StartsWith("<=")) { op = "<="; rest = t.Substring(2); }
        else if (t.StartsWith(">")) { op = ">"; rest = t.Substring(1); }
        else if (t.StartsWith("<")) { op = "<"; rest = t.Substring(1); }
        else if (t.StartsWith("=")) { op = "="; rest = t.Substring(1); }
        else if (t.StartsWith("大于等于")) { op = ">="; rest = t.Substring(4); }
        else if (t.StartsWith("小于等于")) { op = "<="; rest = t.Substring(4); }
        else if (t.StartsWith("大于")) { op = ">"; rest = t.Substring(2); }
        else if (t.StartsWith("小于")) { op = "<"; rest = t.Substring(2); }
        else if (t.StartsWith("等于")) { op = "="; rest = t.Substring(2); }
        else
        {
            return null;
        }

        // The number must lead the remainder and may carry a minus sign and decimals, but no plus
        // sign or exponent; whatever follows is the color. Example: ">= 60 red" gives op ">=",
        // value 60, color "red".
        Match m = Regex.Match(rest, @"^\s*(-?\d+(?:\.\d+)?)\s*(.*)$");
        if (!m.Success)
        {
            return null;
        }

        if (!double.TryParse(
            m.Groups[1].Value,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out double value))
        {
            return null;
        }

        string color = m.Groups[2].Value.Trim();
        // A blank tail gives a null Color rather than an empty string.
        return new Parsed(op, value, color.Length == 0 ? null : color);
    }
}
