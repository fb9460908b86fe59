/*
 * Immutable pair of the latest version string and the package URL, built by ParseManifest once
 * both have passed its checks.
 */
namespace Dratetra.Core.Services;

/// <summary>服务端更新清单:{"latest":"x.y.z","url":"<包的绝对下载地址>"}(由 <see cref="UpdateChecker.ParseManifest"/> 解析)。</summary>
public sealed class UpdateManifest
{
    public UpdateManifest(string latestVersion, string url)
    {
        LatestVersion = latestVersion;
        Url = url;
    }

    /// <summary>服务端最新版本号。</summary>
    public string LatestVersion { get; }

    /// <summary>更新包(zip)下载地址,交给 IUpdateHttp.GetAsync。</summary>
    public string Url { get; }
}
