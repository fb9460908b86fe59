/*
 * Reads the billing and provider details of an OCR response from JSON into OcrUsage. The
 * OcrJsonHelper accessors fall back to a default whenever a key is missing or holds the wrong JSON
 * kind. Parse runs JsonMini on raw text and passes the tree to FromJson. OcrJsonHelper also
 * flattens values to text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Dratetra.Core.Common;

namespace Dratetra.Core.Ocr
{
    public sealed class OcrUsage
    {
        public string BalanceYuan { get; set; } = "";
        public long QuotedCents { get; set; }
        public long ChargedCents { get; set; }
        public long PriceTokensEquivalent { get; set; }
        public long BalanceCents { get; set; }
        public string Provider { get; set; } = "";
        public string Model { get; set; } = "";
        public string PromptVersion { get; set; } = "";
        public long LatencyMs { get; set; }
        public bool Cached { get; set; }

        public static OcrUsage Parse(string json)
        {
            if (json == null) { throw new ArgumentNullException("json"); }
            return FromJson(JsonMini.Parse(json));
        }

        public static OcrUsage FromJson(JsonValue root)
        {
            if (root == null) { throw new ArgumentNullException("root"); }
            var usage = new OcrUsage();
            // A root that is not an object, such as an array or a number, returns every field at
            // its default rather than throwing.
            if (root.Kind != JsonKind.Object) { return usage; }

            // Numbers are rounded to the nearest integer, with halves going to even, so 2.5
            // becomes 2 and 3.5 becomes 4.
            usage.QuotedCents = OcrJsonHelper.GetLong(root, "quoted_cents");
            usage.ChargedCents = OcrJsonHelper.GetLong(root, "charged_cents");
            usage.PriceTokensEquivalent = OcrJsonHelper.GetLong(root, "price_tokens_equivalent");
            usage.BalanceCents = OcrJsonHelper.GetLong(root, "balance_cents");
            usage.Provider = OcrJsonHelper.GetString(root, "provider", "");
            usage.Model = OcrJsonHelper.GetString(root, "model", "");
            usage.PromptVersion = OcrJsonHelper.GetString(root, "prompt_version", "");
            usage.LatencyMs = OcrJsonHelper.GetLong(root, "latency_ms");
            usage.Cached = OcrJsonHelper.GetBool(root, "cached");

            JsonValue balanceYuan;
            // balance_yuan is accepted either as a string, kept verbatim, or as a number written
            // in invariant culture with at most two decimals, so 7 becomes "7" and 7.5 becomes
            // "7.5". Any other kind leaves it empty.
            if (root.TryGet("balance_yuan", out balanceYuan))
            {
                if (balanceYuan.Kind == JsonKind.String)
                {
                    usage.BalanceYuan = balanceYuan.StringValue;
                }
                else if (balanceYuan.Kind == JsonKind.Number)
                {
                    usage.BalanceYuan = balanceYuan.NumberValue.ToString("0.##", CultureInfo.InvariantCulture);
                }
            }
            return usage;
        }
    }

    internal static class OcrJsonHelper
    {
        public static string GetString(JsonValue obj, string key, string fallback = "")
        {
            JsonValue val;
            // Both the container and the value have their kind checked, so a numeric or null entry
            // returns the fallback instead of being converted.
            return obj.Kind == JsonKind.Object && obj.TryGet(key, out val) && val.Kind == JsonKind.String
                ? val.StringValue : fallback;
        }

        public static double GetDouble(JsonValue obj, string key, double fallback = 0)
        {
            JsonValue val;
            return obj.Kind == JsonKind.Object && obj.TryGet(key, out val) && val.Kind == JsonKind.Number
                ? val.NumberValue : fallback;
        }

        public static int GetInt(JsonValue obj, string key, int fallback = 0)
        {
            JsonValue val;
            return obj.Kind == JsonKind.Object && obj.TryGet(key, out val) && val.Kind == JsonKind.Number
                ? (int)Math.Round(val.NumberValue) : fallback;
        }

        public static long GetLong(JsonValue obj, string key, long fallback = 0)
        {
            JsonValue val;
            // Rounding happens before the cast, so 99.6 gives 100 rather than 99.
            return obj.Kind == JsonKind.Object && obj.TryGet(key, out val) && val.Kind == JsonKind.Number
                ? (long)Math.Round(val.NumberValue) : fallback;
        }

        public static bool GetBool(JsonValue obj, string key, bool fallback = false)
        {
            JsonValue val;
            return obj.Kind == JsonKind.Object && obj.TryGet(key, out val) && val.Kind == JsonKind.Bool
                ? val.BoolValue : fallback;
        }

        public static string ToText(JsonValue value)
        {
            // Arrays are joined with newlines, recursing into nested arrays so each leaf gets its
            // own line: ["a", ["b", 1]] gives a, b and 1 on three lines. Any other kind, such as
            // an object, becomes an empty string.
            switch (value.Kind)
            {
                case JsonKind.String:
                    return value.StringValue;
                case JsonKind.Array:
                {
                    var lines = new List<string>();
                    foreach (var item in value.Array)
                    {
                        lines.Add(ToText(item));
                    }
                    return string.Join("\n", lines);
                }
                case JsonKind.Number:
                    // Invariant culture keeps the decimal separator a dot whatever the user's
                    // locale.
                    return value.NumberValue.ToString(CultureInfo.InvariantCulture);
                case JsonKind.Bool:
                    return value.BoolValue ? "true" : "false";
                default:
                    return "";
            }
        }
    }
}
