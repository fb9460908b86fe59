/*
 * An update-check feature that always reports ready. It calls the injected IUpdateService and
 * turns the answer into a feature result.
 */
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace Dratetra.Core.Features.App;

/// <summary>「检查更新」——调用 <see cref="IUpdateService"/> 并给出结论。</summary>
public sealed class AppCheckUpdateFeature : IFeature
{
    private readonly IUpdateService _updateService;

    public AppCheckUpdateFeature(IUpdateService updateService)
    {
        _updateService = updateService;
    }

    public string Id => "app.check-update";
    public string Name => "检查更新";
    public string Group => "设置";
    public bool IsReady => true;

    public async Task<FeatureResult> ExecuteAsync(object? context, CancellationToken ct)
    {
        // The token is passed on to the check. An available update yields Ok and otherwise Info,
        // and both carry the service's message unchanged.
        var result = await _updateService.CheckAsync(ct);
        return result.HasUpdate
            ? FeatureResult.Ok(result.Message)
            : FeatureResult.Info(result.Message);
    }
}
