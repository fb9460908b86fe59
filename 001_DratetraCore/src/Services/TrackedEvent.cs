/*
 * Builds one JSON line for an operations event by hand, writing t, id, seq and type first. An err
 * object is appended only when Error is set. Sequence numbers come from one static counter shared
 * by all instances. Callers take a value with NextSeq and store it in Seq, because ToJson writes
 * Seq as it stands.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Dratetra.Core.Services
{
    /// <summary>一条运营埋点（ops-*.jsonl 的一行）。行首依次为 t/id/seq/type，
    /// 与 <see cref="DaemonEventLines"/> 同结构，TelemetryLineFilter 依此校验。</summary>
    public sealed class TrackedEvent
    {
        // 统一全局自增：以 UTC 毫秒×1000 起步，守护与加载项两个进程、重启前后都单调递增（服务端按 seq 去重）。
        private static long _seq = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

        public string Type { get; set; } = "";

        public string Op { get; set; } = "";

        public string Mode { get; set; } = "";

        public string Result { get; set; } = "";

        public long DurationMs { get; set; }

        public ErrorInfo? Error { get; set; }

        public long Seq { get; set; }

        public string InstallId { get; set; } = "";

        public string Version { get; set; } = "";

        /// <summary>
        /// Interlocked.Increment gives concurrent calls in this process distinct, increasing
        /// values; with a start of 5 ms the seed is 5000 and the first call returns 5001.
        /// </summary>
        public static long NextSeq() => Interlocked.Increment(ref _seq);

        public string ToJson()
        {
            var sb = new StringBuilder(256);
            // t is local time to the second, not UTC, in a fixed invariant format. seq and ms are
            // written as bare numbers, and every other field as an escaped string.
            sb.Append("{\"t\":\"").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .Append("\",\"id\":\"").Append(JsonLite.Esc(InstallId))
              .Append("\",\"seq\":").Append(Seq.ToString(CultureInfo.InvariantCulture))
              .Append(",\"type\":\"").Append(JsonLite.Esc(Type))
              .Append("\",\"op\":\"").Append(JsonLite.Esc(Op))
              .Append("\",\"mode\":\"").Append(JsonLite.Esc(Mode))
              .Append("\",\"result\":\"").Append(JsonLite.Esc(Result))
              .Append("\",\"ms\":").Append(DurationMs.ToString(CultureInfo.InvariantCulture))
              .Append(",\"ver\":\"").Append(JsonLite.Esc(Version)).Append('"');
            // Without an error the line ends after ver; with one, err holds type, msg, stack,
            // inner and trail.
            if (Error != null)
            {
                sb.Append(",\"err\":{\"type\":\"").Append(JsonLite.Esc(Error.Type))
                  .Append("\",\"msg\":\"").Append(JsonLite.Esc(Error.Message))
                  .Append("\",\"stack\":").Append(Array(Error.StackTop))
                  .Append(",\"inner\":\"").Append(JsonLite.Esc(Error.InnerChain))
                  .Append("\",\"trail\":").Append(Array(Error.Trail)).Append('}');
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// A null array is written as [], and each element is escaped and quoted, so {"a","b"}
        /// becomes ["a","b"].
        /// </summary>
        private static string Array(string[]? items)
        {
            var sb = new StringBuilder("[");
            if (items != null)
            {
                for (int i = 0; i < items.Length; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append('"').Append(JsonLite.Esc(items[i])).Append('"');
                }
            }
            return sb.Append(']').ToString();
        }
    }

    /// <summary>埋点中的错误部分。</summary>
    public sealed class ErrorInfo
    {
        public string Type { get; set; } = "";

        public string Message { get; set; } = "";

        public string[]? StackTop { get; set; }

        public string InnerChain { get; set; } = "";

        public string[]? Trail { get; set; }
    }
}
