/*
 * An always-ready entry in the 设置 group. Running it ignores context and token and completes at
 * once with a successful result and an empty message.
 */
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace Dratetra.Core.Features.App;

/// <summary>「关于无忧办公」功能入口。</summary>
public sealed class AppAboutFeature : IFeature
{
    public string Id => "app.about";
    public string Name => "关于无忧办公";
    public string Group => "设置";
    public bool IsReady => true;

    public Task<FeatureResult> ExecuteAsync(object? context, CancellationToken ct)
        => Task.FromResult(FeatureResult.Ok(""));
}
