/*
 * No-op services: Track discards every event, and CheckAsync completes synchronously, reporting no
 * update with a fixed up-to-date message.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>遥测：stub 忽略。</summary>
public sealed class NoopTelemetryService : ITelemetryService
{
    public void Track(TrackedEvent evt) { }
}

/// <summary>更新检查结果。</summary>
public sealed record UpdateCheckResult(bool HasUpdate, string Message);

/// <summary>更新：stub 返回无更新。</summary>
public sealed class NoopUpdateService : IUpdateService
{
    public Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
        => Task.FromResult(new UpdateCheckResult(false, "当前已是最新版本。"));
}
