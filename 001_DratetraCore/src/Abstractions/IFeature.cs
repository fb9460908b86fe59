/*
 * Contract for a runnable feature: id, name, group, a readiness flag and a cancellable async entry
 * point that returns a FeatureResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Common;

namespace Dratetra.Core.Abstractions
{
    /// <summary>功能契约：标识、分组、就绪状态与执行入口。</summary>
    public interface IFeature
    {
        string Id { get; }

        string Name { get; }

        string Group { get; }

        bool IsReady { get; }

        Task<FeatureResult> ExecuteAsync(object? context, CancellationToken ct);
    }
}
