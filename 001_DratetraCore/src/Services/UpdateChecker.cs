/*
 * Produces update-check URLs and reads the server's reply. Build escapes the install id and
 * version once, then appends path plus query to every endpoint from EndpointList.Parse, keeping
 * that order. ParseManifest checks the reply text before building an UpdateManifest.
 */
using System;
using System.Linq;

namespace Dratetra.Core.Services;

/// <summary>更新探测:按 <see cref="EndpointList.Parse"/> 的端点顺序各拼一条检查 URL(install_id 与版本拼到 query 参数上),
/// 由调用方「先主后备」逐个 GET;响应 manifest 由 <see cref="ParseManifest"/> 解析。
///   客户端:{ep}/api/update/check?install_id=..&amp;version=..
///   PDF 引擎:{ep}/api/update/pdf/check?install_id=..&amp;version=..</summary>
public static class UpdateChecker
{
    public const string CheckPath = "/api/update/check";
    public const string PdfCheckPath = "/api/update/pdf/check";

    public static string[] BuildCheckUrls(string serverUrl, string installId, string version)
        => Build(serverUrl, CheckPath, installId, version);

    public static string[] BuildPdfCheckUrls(string serverUrl, string installId, string version)
        => Build(serverUrl, PdfCheckPath, installId, version);

    private static string[] Build(string serverUrl, string path, string installId, string version)
    {
        // Null values become empty parameters, and EscapeDataString turns "1.2 beta" into
        // "1.2%20beta".
        var query = "?install_id=" + Uri.EscapeDataString(installId ?? "")
                  + "&version=" + Uri.EscapeDataString(version ?? "");
        return EndpointList.Parse(serverUrl).Select(ep => ep + path + query).ToArray();
    }

    /// <summary>解析 manifest;缺 latest、url 不是绝对 http(s) 地址或文本无法解析 → null。</summary>
    public static UpdateManifest? ParseManifest(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // A cheap shape check, so only text that starts with '{' and ends with '}' reaches
        // JsonLite.
        if (!json.TrimStart().StartsWith("{") || !json.TrimEnd().EndsWith("}")) return null;
        if (!JsonLite.TryGetString(json, "latest", out var latest) || latest.Trim().Length == 0) return null;
        if (!JsonLite.TryGetString(json, "url", out var url)
            || !Uri.TryCreate(url, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps)) return null;
        // The version is trimmed, but the URL is kept exactly as read.
        return new UpdateManifest(latest.Trim(), url);
    }
}
