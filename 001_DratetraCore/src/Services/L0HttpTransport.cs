/*
 * Posts a batch of L0 record lines to each endpoint's /api/l0/batch path in priority order. The
 * lines are wrapped in an object together with the install id that the provider returns at send
 * time. The first success status returns the confirmed count through HttpTransport.ParseConfirmed;
 * if every endpoint fails, the last exception is rethrown.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>L0 传输: 先主后备 POST 到 {url}/api/l0/batch, body={"install_id":...,"lines":[...]},响应{"confirmed":N}。</summary>
public sealed class L0HttpTransport : ITransport
{
    /// <summary>
    /// The 30-second timeout is longer than the telemetry transport's 10 seconds.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string[] _urls;
    private readonly Func<string> _installIdProvider;

    public L0HttpTransport(string url, Func<string>? installIdProvider = null)
    {
        _urls = EndpointList.Parse(url).Select(u => u.TrimEnd('/') + "/api/l0/batch").ToArray();
        // Without a provider, every batch is sent with an empty install_id.
        _installIdProvider = installIdProvider ?? (() => "");
    }

    /// <summary>候补 POST:端点非200/挂掉就试下一个;全部失败抛出末异常。</summary>
    public async Task<long> PostAsync(string[] lines, CancellationToken ct)
    {
        if (_urls.Length == 0) return 0;
        // The provider is called once per post, so an install id obtained after construction is
        // picked up on the next batch.
        var installId = _installIdProvider() ?? "";
        var body = "{\"install_id\":\"" + JsonLite.Esc(installId) + "\",\"lines\":[" + string.Join(",", lines) + "]}";
        Exception? lastEx = null;
        foreach (var url in _urls)
        {
            try
            {
                using var resp = await Client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("l0 HTTP " + (int)resp.StatusCode);
                return HttpTransport.ParseConfirmed(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception ex) { lastEx = ex; }
        }
        throw lastEx ?? new InvalidOperationException("l0 all endpoints failed");
    }
}
