/*
 * Builds single-line JSON strings for four daemon-side report events (heartbeat, update,
 * pdf-update, blocked-suspect) using string interpolation. Each line carries a local-time "t", the
 * escaped install id and one value drawn from TrackedEvent.NextSeq, then its event-specific
 * fields. Every string value passes through Esc, which escapes only what would break a JSON string
 * literal.
 */
using System;
using System.Text;

namespace Dratetra.Core.Services;

/// <summary>守护侧 4 类上报事件的 JSON 行构造(纯逻辑)。与 <see cref="TrackedEvent"/>
/// 同结构:t/id/seq/type。seq 复用统一全局自增(<see cref="TrackedEvent.NextSeq"/>)。
/// 守护不持有 fingerprint(它只有 install_id),故无 fp 字段。</summary>
public static class DaemonEventLines
{
    /// <summary>存活心跳:type:heartbeat。</summary>
    public static string Heartbeat(string installId, DateTime now) =>
        $"{{\"t\":\"{now:yyyy-MM-dd HH:mm:ss}\",\"id\":\"{Esc(installId)}\",\"seq\":{TrackedEvent.NextSeq()},\"type\":\"heartbeat\"}}";

    /// <summary>PPT 升级结果:type:update。outcome ∈ ok / rejected / fail:&lt;why短词&gt;。</summary>
    public static string UpdateOutcome(string installId, string latest, string outcome, DateTime now) =>
        $"{{\"t\":\"{now:yyyy-MM-dd HH:mm:ss}\",\"id\":\"{Esc(installId)}\",\"seq\":{TrackedEvent.NextSeq()},\"type\":\"update\",\"latest\":\"{Esc(latest)}\",\"outcome\":\"{Esc(outcome)}\"}}";

    /// <summary>PDF 升级结果:type:pdf-update(latest/outcome 同 update 格式)。</summary>
    public static string PdfUpdateOutcome(string installId, string latest, string outcome, DateTime now) =>
        $"{{\"t\":\"{now:yyyy-MM-dd HH:mm:ss}\",\"id\":\"{Esc(installId)}\",\"seq\":{TrackedEvent.NextSeq()},\"type\":\"pdf-update\",\"latest\":\"{Esc(latest)}\",\"outcome\":\"{Esc(outcome)}\"}}";

    /// <summary>Office 被判为 blocked-suspect(detail: kill_ok/kill_nosig/kill_fail:&lt;短词&gt;),上报给服务端。</summary>
    public static string SentinelSuspect(string installId, string detail, DateTime now) =>
        $"{{\"t\":\"{now:yyyy-MM-dd HH:mm:ss}\",\"id\":\"{Esc(installId)}\",\"seq\":{TrackedEvent.NextSeq()},\"type\":\"blocked-suspect\",\"detail\":\"{Esc(detail ?? "")}\"}}";

    /// <summary>最小 JSON 转义(值可能含 " \ 换行/控制字符,得转,不引第二 JSON 库)。</summary>
    internal static string Esc(string s)
    {
        // A null input becomes "" and an empty one is returned as is, so a null install id or
        // outcome serialises as an empty string instead of throwing.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // The extra 8 characters of capacity leave room for a few escapes before the builder has
        // to grow.
        var sb = new StringBuilder(s.Length + 8);
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }
}
