/*
 * A placeholder feature with a caller-supplied id, name and group. It always reports not ready,
 * and running it returns an Info result saying the named feature is still in progress.
 */
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace Dratetra.Core.Features;

/// <summary>
/// 应用真正上线、但功能尚未完成的『稳定占位』。
///
/// 点击时固定返回『xxx 正在打磨中』，严禁退回成白色字符/空壳。
/// </summary>
public sealed class PlannedFeature : IFeature
{
    public PlannedFeature(string id, string name, string group)
    {
        Id = id;
        Name = name;
        Group = group;
    }

    public string Id { get; }
    public string Name { get; }
    public string Group { get; }

    /// <summary>占位功能恒未就绪——卡片上显示「打磨中」。</summary>
    public bool IsReady => false;

    /// <summary>
    /// The message is built from Name on each call. Context and token are not used, and nothing
    /// else happens.
    /// </summary>
    public Task<FeatureResult> ExecuteAsync(object? context, CancellationToken ct)
        => Task.FromResult(FeatureResult.Info($"「{Name}」正在打磨中，敬请期待。"));
}
