/*
 * Posts a batch of already-serialised JSON event lines to the telemetry server. The parsed
 * endpoints are tried in priority order until one answers with a success status, and the confirmed
 * count is read from that reply by ParseConfirmed. When every endpoint fails, the last exception
 * propagates so the caller can keep the events queued. One static HttpClient with a 10-second
 * timeout serves all instances.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>遥测传输:多端点「先主后备」 POST 到端点 url(请求体 = JSON 行数组,不含换行),
/// 响应 {"confirmed":N}。任一端点失败(网络不通/非 200)就试下一个,全部失败抛出 → 事件留队列原地重传。
/// <see cref="AppConfig.ServerUrl"/> 可为逗号分隔的候选端点串(<see cref="EndpointList.Parse"/>);
/// 构造时解析一次后复用(单端点时与单值 ServerUrl 行为相同)。</summary>
public sealed class HttpTransport : ITransport
{
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    // 候选端点(去空白/去尾斜杠/去空/去重,保优先级顺序);构造时 Parse 一次,多端点候补共用。
    private readonly string[] _urls;

    public HttpTransport(string url)
    {
        _urls = EndpointList.Parse(url).ToArray();
    }

    /// <summary>按端点顺序候补 POST:第一个返回 200 的端点即返回其 confirmed(解析不到 confirmed → 返回 0);
    /// 某端点网络/非 200/超时 → 试下一个。全部端点失败 → 抛出最后一个异常(由上层处理 → 留队列原地重传)。</summary>
    public async Task<long> PostAsync(string[] lines, CancellationToken ct)
    {
        // With no endpoints configured, the method returns 0 confirmed instead of throwing.
        if (_urls.Length == 0) return 0;
        // Lines are inserted verbatim and must each already be a JSON value: lines a and b give
        // the body "[a,b]".
        var body = "[" + string.Join(",", lines) + "]";
        Exception? lastEx = null;
        foreach (var url in _urls)
        {
            try
            {
                using var resp = await Client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
                // IsSuccessStatusCode accepts any 2xx status. Other statuses are turned into an
                // exception so the catch below records it and moves on to the next endpoint.
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException("telemetry HTTP " + (int)resp.StatusCode);   // 非 200 → 试下一个
                return ParseConfirmed(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
            }
            catch (Exception ex) { lastEx = ex; }                                                    // 该端点挂了 → 试下一个
        }
        throw lastEx ?? new InvalidOperationException("telemetry all endpoints failed");             // 全部失败 → 上层留队列重传
    }

    /// <summary>抽出响应里的 confirmed(纯逻辑,可单测);解析不到返回 0。</summary>
    public static long ParseConfirmed(string text)
    {
        const string k = "\"confirmed\"";
        var i = text.IndexOf(k, StringComparison.Ordinal);
        if (i < 0) return 0;
        i += k.Length;
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;     // 冒号前后允许空白
        if (i >= text.Length || text[i] != ':') return 0;
        i++;
        while (i < text.Length && (text[i] == ' ' || text[i] == '\t')) i++;
        var end = text.IndexOfAny(new[] { ',', '}', ']' }, i);
        if (end < 0) end = text.Length;
        // A non-numeric value, an overflowing value or a negative count all yield 0.
        return long.TryParse(text.Substring(i, end - i).Trim(), out var n) && n >= 0 ? n : 0;
    }
}
