/*
 * Streams chat replies and reads the usage quota from an AI gateway, trying the primary URL first
 * and then a distinct fallback URL. ChatStreamAsync builds one JSON payload from the last ten
 * history turns plus the new query. It hands that payload to ChatOnceAsync for each endpoint in
 * turn. Connection failures move on to the next endpoint, while HTTP error statuses and quota
 * exhaustion stop at once. ChatOnceAsync reads server-sent "data:" lines and passes each non-empty
 * content piece to the caller's callback as it arrives. GetQuotaAsync walks the same endpoints but
 * throws only on cancellation, otherwise returning an error-flagged quota.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>
/// Thrown only for a 429 response whose body has type "quota_exhausted", carrying that body's used
/// and limit counts.
/// </summary>
public sealed class AiQuotaExhaustedException : Exception
{
    public long Used { get; }
    public long Limit { get; }
    public AiQuotaExhaustedException(long used, long limit)
        : base($"quota_exhausted|used:{used}|limit:{limit}") { Used = used; Limit = limit; }
}

/// <summary>
/// One exchanged round; an empty User or Assistant string leaves that message out of the payload.
/// </summary>
public sealed class ChatTurn { public string User = ""; public string Assistant = ""; }

public sealed class AiGatewayClient
{
    private readonly HttpClient _http;
    private readonly string _gatewayUrl;
    private readonly string _fallbackUrl;
    private readonly string _model;
    private readonly string _token;
    private readonly int _idleTimeoutSeconds;

    public AiGatewayClient(HttpMessageHandler handler,
        string gatewayUrl, string fallbackUrl, string model, string token,
        int idleTimeoutSeconds = 240)
    {
        // No overall timeout, so long streams are not cut off; ChatOnceAsync instead fails a
        // stream that stays silent longer than _idleTimeoutSeconds between lines.
        _http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        _gatewayUrl = gatewayUrl;
        _fallbackUrl = fallbackUrl;
        _model = model;
        _token = token;
        _idleTimeoutSeconds = idleTimeoutSeconds;
    }

    /// <summary>
    /// Keeps the newest maxRounds turns in a new list, e.g. 13 turns with maxRounds 10 skips 3 and
    /// keeps turns 3 through 12; maxRounds 0 gives an empty list unless history is empty.
    /// </summary>
    public static List<ChatTurn> TrimHistory(IReadOnlyList<ChatTurn> history, int maxRounds = 10)
        => history.Count <= maxRounds ? history.ToList() : history.Skip(history.Count - maxRounds).ToList();

    public async Task<AiQuota> GetQuotaAsync(string installId, CancellationToken ct)
    {
        try
        {
            foreach (var baseUrl in Endpoints())
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, QuotaUrl(baseUrl));
                req.Headers.Add("X-Install-Id", installId);
                using var resp = await SendConnectSafeAsync(req, ct);
                // A null response means a connect failure or client timeout; either that or a
                // non-success status moves on to the next endpoint.
                if (resp == null || !resp.IsSuccessStatusCode) continue;
                try
                {
                    var json = await resp.Content.ReadAsStringAsync();
                    // Both numbers must parse, otherwise the next endpoint is tried.
                    if (JsonLite.TryGetLong(json, "used", out var u) && JsonLite.TryGetLong(json, "limit", out var l))
                        return new AiQuota { Used = u, Limit = l, Error = false };
                }
                catch { }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch { }
        // Reached when every endpoint failed or returned unusable data; the zeros carry no meaning
        // when Error is true.
        return new AiQuota { Used = 0, Limit = 0, Error = true };
    }

    public async Task<string> ChatStreamAsync(string query, IReadOnlyList<ChatTurn> history,
        bool systemRound, string installId, Action<string> onPiece, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.Append("{\"model\":\"").Append(JsonLite.Esc(_model)).Append("\",\"stream\":true,\"messages\":[");
        // Tracks whether a message has been written yet, so commas go only between array elements.
        bool first = true;
        foreach (var t in TrimHistory(history))
        {
            if (!string.IsNullOrEmpty(t.User))
            { if (!first) sb.Append(','); first = false; sb.Append("{\"role\":\"user\",\"content\":\"").Append(JsonLite.Esc(t.User)).Append("\"}"); }
            if (!string.IsNullOrEmpty(t.Assistant))
            { if (!first) sb.Append(','); first = false; sb.Append("{\"role\":\"assistant\",\"content\":\"").Append(JsonLite.Esc(t.Assistant)).Append("\"}"); }
        }
        // The comma before the new query is added only when history produced at least one message.
        if (!first) sb.Append(',');
        sb.Append("{\"role\":\"user\",\"content\":\"").Append(JsonLite.Esc(query)).Append("\"}");
        sb.Append("],\"thinking\":{\"type\":\"enabled\"}}");
        var payload = sb.ToString();

        Exception last = new HttpRequestException("gateway unreachable");
        foreach (var baseUrl in Endpoints())
        {
            try
            {
                // A TimeoutException from an idle stream is not caught here, so it ends the call
                // without trying the fallback.
                return await ChatOnceAsync(baseUrl, payload, systemRound, installId, onPiece, ct);
            }
            catch (AiQuotaExhaustedException) { throw; }
            catch (HttpRequestException hre) when (hre.Data.Contains("http-status")) { throw; }
            catch (HttpRequestException hre) { last = hre; }
        }
        // Throws the connection error from the last endpoint tried.
        throw last;
    }

    private async Task<string> ChatOnceAsync(string url, string payload, bool systemRound,
        string installId, Action<string> onPiece, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        // The Authorization header is sent only when a token was configured.
        if (!string.IsNullOrEmpty(_token))
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
        req.Headers.Add("X-Install-Id", installId);
        if (systemRound) req.Headers.Add("X-Round-Kind", "system");
        using var resp = await SendConnectSafeAsync(req, ct);
        // Thrown without an http-status tag so ChatStreamAsync treats it as unreachable and tries
        // the next endpoint.
        if (resp == null) throw new HttpRequestException("connect fail");
        if (!resp.IsSuccessStatusCode)
        {
            var code = (int)resp.StatusCode;
            if (code == 429)
            {
                try
                {
                    var body = await resp.Content.ReadAsStringAsync();
                    if (JsonLite.TryGetString(body, "type", out var t) && t == "quota_exhausted")
                    {
                        JsonLite.TryGetLong(body, "used", out var u);
                        JsonLite.TryGetLong(body, "limit", out var l);
                        throw new AiQuotaExhaustedException(u, l);
                    }
                }
                catch (AiQuotaExhaustedException) { throw; }
                catch { }
            }
            // The http-status entry in Data is what ChatStreamAsync checks to stop instead of
            // falling back.
            throw new HttpRequestException("HTTP " + code) { Data = { ["http-status"] = code } };
        }
        var sb = new StringBuilder();
        using var stream = await resp.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        while (true)
        {
            // Each line read races a fresh delay linked to ct, so the idle limit restarts per line
            // and a stream of any total length passes as long as no gap exceeds it.
            var lineTask = reader.ReadLineAsync();
            using var idleCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var idleTask = Task.Delay(TimeSpan.FromSeconds(_idleTimeoutSeconds), idleCts.Token);
            var done = await Task.WhenAny(lineTask, idleTask);
            if (done == idleTask)
            {
                // The delay also ends when ct is cancelled, which must surface as cancellation
                // rather than as a timeout.
                if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                throw new TimeoutException($"gateway stream idle {_idleTimeoutSeconds}s");
            }
            // Stops the pending delay once the line has arrived.
            idleCts.Cancel();
            string? line = await lineTask;
            if (line == null) break;
            ct.ThrowIfCancellationRequested();
            // Only "data:" lines carry chunks, e.g. "data: {...}" yields "{...}"; blank separators
            // and other lines are skipped.
            string? data = line.StartsWith("data:", StringComparison.Ordinal)
                ? line.Substring(5).TrimStart(' ').Trim() : null;
            if (data == null) continue;
            if (data == "[DONE]") break;
            if (!JsonLite.TryGetString(data, "content", out var piece)) continue;
            if (piece.Length == 0) continue;
            sb.Append(piece);
            // The callback runs before the next line is read, and any exception it throws ends the
            // stream.
            onPiece(piece);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Turns transport failures and client-side timeouts into null, but rethrows cancellation
    /// requested through ct; ResponseHeadersRead returns as soon as headers arrive so the body can
    /// be streamed.
    /// </summary>
    private async Task<HttpResponseMessage?> SendConnectSafeAsync(HttpRequestMessage req, CancellationToken ct)
    {
        try { return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct); }
        catch (TaskCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (TaskCanceledException) { return null; }
        catch (HttpRequestException) { return null; }
        catch (IOException) { return null; }
    }

    private IEnumerable<string> Endpoints()
    {
        yield return _gatewayUrl;
        // The fallback is used only when set and different from the primary, so no URL is tried
        // twice.
        if (!string.IsNullOrEmpty(_fallbackUrl) && _fallbackUrl != _gatewayUrl)
            yield return _fallbackUrl;
    }

    private static string QuotaUrl(string chatUrl)
    {
        const string chatPath = "/v1/chat/completions";
        var root = chatUrl.EndsWith(chatPath, StringComparison.OrdinalIgnoreCase)
            ? chatUrl.Substring(0, chatUrl.Length - chatPath.Length)
            : chatUrl.Substring(0, chatUrl.LastIndexOf('/') + 1);
        return root.TrimEnd('/') + "/api/ai/quota";
    }
}
