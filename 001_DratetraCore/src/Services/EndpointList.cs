using System;
using System.Linq;

namespace Dratetra.Core.Services;

/// <summary>多端点端点列表解析:<see cref="AppConfig.ServerUrl"/> 是**逗号分隔**的候选端点串
/// (如 "https://a.example,https://b.example"),供「先主后备」候补轮询 —— 任一端点失败就试下一个。
///
/// 兼容旧单端点值:不含逗号即「只有这一个端点」。</summary>
public static class EndpointList
{
    /// <summary>解析 <paramref name="serverUrl"/> 为有序端点数组:按逗号切分、去空白、去空串、去尾斜杠、去重(保序)。
    /// 空/全空白 ServerUrl 返回空数组(调用方据此短路)。单字串(无逗号)→ [url]。</summary>
    public static string[] Parse(string serverUrl)
    {
        // Empty or whitespace input gives an empty array, and every caller treats zero endpoints
        // as "do nothing".
        if (string.IsNullOrWhiteSpace(serverUrl)) return Array.Empty<string>();
        return serverUrl
            .Split(',')                                   // 逗号分隔候选端点
            .Select(s => s.Trim())                        // 去空白("https://a, http://b" 这种带空格写法)
            .Where(s => s.Length > 0)                     // 去空串(多余逗号/空白项)
            .Select(s => s.TrimEnd('/'))                  // 统一去尾斜杠,拼 path 不出 // 双斜杠
            .Distinct()                                   // 去重(保首次出现顺序,即优先级)
            .ToArray();
    }
}
