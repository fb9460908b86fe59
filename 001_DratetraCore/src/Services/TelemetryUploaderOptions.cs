/*
 * Holds uploader settings, defaulting to a 30-minute flush interval, 5000 queued lines and 200
 * lines per batch.
 */
using System;

namespace Dratetra.Core.Services
{
    /// <summary>上传器参数：定时周期、队列保留行数上限、每批行数。</summary>
    public sealed class TelemetryUploaderOptions
    {
        public TimeSpan FlushInterval { get; set; } = TimeSpan.FromMinutes(30);

        public int MaxQueueLines { get; set; } = 5000;

        public int BatchSize { get; set; } = 200;
    }
}
