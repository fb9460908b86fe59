/*
 * Writes each tracked event through a JSONL writer whose files use the 'ops-' prefix, stamping
 * sequence, install id and version first. It then forwards 'op' events as feature usage and asks
 * for an immediate telemetry flush on failures, at most once per 30 seconds.
 */
using System;
using Dratetra.Core.Diagnostics;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>埋点实现：委托 Core 的 JsonlEventWriter（文件名前缀 ops-）。
    /// 每条事件写入前补上序列号、InstallId 与版本号。</summary>
    internal sealed class JsonlTelemetryService : ITelemetryService
    {
        private readonly JsonlEventWriter _writer;

        public JsonlTelemetryService(string logsDir)
        {
            _writer = new JsonlEventWriter(logsDir, "ops-");
        }

        public void Track(TrackedEvent evt)
        {
            if (evt == null) return;
            // Stamped here and overwriting anything the caller set; the config is loaded again for
            // every event.
            evt.Seq = TrackedEvent.NextSeq();
            evt.InstallId = AppConfig.Load().InstallId;
            evt.Version = VersionInfo.ProductVersion;
            _writer.Append(evt);
            // 仅 op 事件顺手记录一条功能使用。
            if (evt.Type == "op")
                PerceptionService.EmitFeature(evt.Op, evt.Mode, evt.Result, evt.DurationMs);
            // 失败事件（err 或 result=fail）立即 flush 遥测。节流 30 秒一次。
            if ((evt.Type == "err" || evt.Result == "fail")
                && (DateTime.UtcNow - _lastErrorFlushUtc) > TimeSpan.FromSeconds(30))
            {
                // The timestamp is set before the flush. Example: errors at 0s, 10s and 31s
                // trigger flushes at 0s and 31s only.
                _lastErrorFlushUtc = DateTime.UtcNow;
                AppAssembly.FlushTelemetryNow();
            }
        }

        /// <summary>
        /// Static, so one throttle is shared by all instances; MinValue lets the first failure
        /// flush immediately.
        /// </summary>
        private static DateTime _lastErrorFlushUtc = DateTime.MinValue;
    }
}
