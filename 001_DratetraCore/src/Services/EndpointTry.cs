using System;

namespace Dratetra.Core.Services;

/// <summary>「端点列表先主后备」候补选择的纯逻辑:给定有序端点数组 + 一个「对某端点做一次尝试并报成败」
/// 的委托,逐个试,返回第一个成功端点对应的结果 —— 任一端点失败(抛/返回失败)就自动试下一个。</summary>
public static class EndpointTry
{
    /// <summary>按 <paramref name="urls"/> 顺序调用 <paramref name="tryOnce"/>(端点,返回 (成功?, 结果)),
    /// 返回第一个成功尝试的结果;全部失败返回 null。<paramref name="tryOnce"/> 抛出的异常算该端点失败 → 继续下一个。
    /// urls 为空 → null(调用方据此短路)。
    /// <paramref name="lastErr"/> 回写最后一次失败原因(诊断用)。</summary>
    public static string? FirstSuccess(string[] urls, Func<string, (bool ok, string? result)> tryOnce,
        out string lastErr)
    {
        // lastErr is reset up front so a success never leaves an earlier endpoint's error behind.
        lastErr = "";
        if (urls.Length == 0) return null;
        foreach (var u in urls)
        {
            try
            {
                var (ok, result) = tryOnce(u);
                if (ok) { lastErr = ""; return result; }
                // A failed attempt's result is taken as the error text; a null result leaves
                // lastErr null despite its non-null type.
                lastErr = result!;
            }
            catch (Exception ex) { lastErr = ex.GetType().Name; }   // 该端点挂了 → 试下一个
        }
        return null;                                                // 全部候补都失败
    }
}
