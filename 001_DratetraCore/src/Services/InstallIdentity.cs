using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>HTTP 注册实现:POST {url}/api/register 请求体 {"fingerprint":"...","source":"..."},解析响应 install_id。
/// source 只取 "handshake" 或 "register"(其余值一律按 "register")。
/// 网络失败/异常返回 null(调用方兜底)。ServerUrl 可为逗号分隔的候选端点串(<see cref="EndpointList.Parse"/>);
/// 构造时解析一次后复用 → 逐个候补 POST {url}/api/register:第一个 200 且解析到 install_id 的端点即返回,
/// 任一端点非 200/网络失败/解析失败 → 试下一个;全部端点失败 → 返回 null(外层兜底)。
/// <see cref="UrlForTest"/> 返回逗号合并的注册端点串供单测断言。
/// 响应解析见 <see cref="InstallIdParser.TryParse"/>(纯逻辑,可单测)。</summary>
public sealed class HttpRegisterChannel : IRegisterChannel
{
    private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

    // 候选端点(parse 一次):每个端点都拼 /api/register。
    private readonly string[] _urls;
    private readonly string _source;

    public HttpRegisterChannel(string serverUrl, string source = "register")
    {
        // Any value other than "handshake", null included, is sent as "register".
        _source = source == "handshake" ? "handshake" : "register";
        // 非逗号分隔(单字串)时 Parse 输出单元素数组,逐个 POST 退化为原单端点行为(向后兼容)。
        _urls = EndpointList.Parse(serverUrl).Select(u => u + "/api/register").ToArray();
    }

    /// <summary>测试钩子:返回各注册端点(每项拼 /api/register)以逗号合并的串;无端点时为空串。</summary>
    public string UrlForTest() => string.Join(",", _urls);

    public async Task<string?> RegisterAsync(string fingerprint, CancellationToken ct)
    {
        if (_urls.Length == 0) return null;
        foreach (var url in _urls)
        {
            try
            {
                // The body is rebuilt for each endpoint; it is the same every time.
                var body = "{\"fingerprint\":\"" + JsonLite.Esc(fingerprint) + "\",\"source\":\"" + JsonLite.Esc(_source) + "\"}";
                using var resp = await Client.PostAsync(url, new StringContent(body, Encoding.UTF8, "application/json"), ct).ConfigureAwait(false);
                // A non-success status, a network exception and an unparsable 200 all lead to the
                // next endpoint.
                if (!resp.IsSuccessStatusCode) continue;       // 该端点非 200 → 试下一个(不影响其他候补)
                var respBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var id = InstallIdParser.TryParse(respBody);
                if (id != null) return id;                     // 第一个返回 200 且解析成功的端点 → 用其 install_id
                // 200 但解析失败 → 试下一个端点
            }
            catch
            {
                // 该端点网络失败/异常:试下一个端点;全部失败返回 null(外层兜底)
            }
        }
        return null;                                           // 全部候补都失败 → 外层兜底
    }
}

/// <summary>install_id 响应解析(纯逻辑,抽成静态类供单测直调)。
/// 解析:
///   1. 定位 "install_id": 键(冒号之后允许空格/制表符),其后须为带引号的值,否则 → null
///   2. 提取值必须长度==32 且全小写 hex(0-9a-f);否则视为解析失败返回 null</summary>
public static class InstallIdParser
{
    /// <summary>从响应抽出 install_id;未命中/格式不符 → null。</summary>
    public static string? TryParse(string? json)
    {
        if (string.IsNullOrEmpty(json)) return null;
        const string k = "\"install_id\":";
        // The key match requires no space before the colon: "install_id" : "…" is not found.
        var i = json!.IndexOf(k, StringComparison.Ordinal);
        if (i < 0) return null;
        i += k.Length;
        while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
        if (i >= json.Length || json[i] != '"') return null;
        // Escaped quotes are not handled, but the 32-hex check below would reject such a value
        // anyway.
        var end = json.IndexOf('"', i + 1);
        if (end < 0) return null;
        var val = json.Substring(i + 1, end - i - 1);
        // Only exactly 32 lowercase hex characters pass; uppercase is rejected.
        if (val.Length != 32) return null;
        foreach (var c in val)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return null;
        return val;
    }
}
