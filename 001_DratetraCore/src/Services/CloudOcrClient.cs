/*
 * Sends one file to a cloud recognition service and turns each outcome into a CloudOcrResult.
 * AnalyzeAsync posts the file as multipart form data. HandlePostResponseAsync then either builds
 * the result from a 200 body through Handle200Body or hands the job id to PollAsync. PollAsync
 * repeatedly GETs the job until Handle200Body sees a final status, the time budget runs out, or an
 * HTTP error is mapped. Passing resumeRequestId skips the upload and goes straight to polling
 * through ResumePollAsync. Cancellation through the caller's token is raised as
 * CloudOcrCanceledException carrying the job id, while handled timeouts and connection failures
 * come back as results with Terminal=false. SendFeedbackAsync posts a rating for a job over the
 * same HttpClient.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Modules;
using Dratetra.Core.Ocr;

namespace Dratetra.Core.Services
{
    /// <summary>
    /// 云端智能识别客户端。两阶段 HTTP：
    /// 阶段一 POST /api/ocr/analyze；200 直接拿结果，202 拿 request_id 走阶段二
    /// GET /api/ocr/analyze/{request_id} 轮询直到终态。
    /// 网络/解析失败不抛异常，一律返回 <see cref="CloudOcrResult"/>（Ok=false + 用户可读 Error）；
    /// 由 ct 取消时抛 <see cref="CloudOcrCanceledException"/>。轮询时长用 Stopwatch 计时。
    /// </summary>
    public sealed class CloudOcrClient : IDisposable
    {
        /// <summary>
        /// Used when the server gives no interval hint, for resumed jobs, and whenever a suggested
        /// interval is zero or negative.
        /// </summary>
        private const int DefaultPollAfterMs = 800;
        /// <summary>
        /// Polling budget for non-PDF files is 120,000 ms (two minutes), measured from the start of
        /// polling, not from the upload.
        /// </summary>
        private const int MaxPollMilliseconds = 120_000;
        /// <summary>
        /// Polling budget for PDF files is 900,000 ms (fifteen minutes).
        /// </summary>
        private const int PdfMaxPollMilliseconds = 900_000;
        /// <summary>
        /// Server error text longer than this is cut to its first 200 characters.
        /// </summary>
        private const int MaxUserErrorLength = 200;
        /// <summary>
        /// Sent as client_version when the host reports an empty version.
        /// </summary>
        private const string FallbackClientVersion = "1.0.9";
        private const string AnalyzePath = "/api/ocr/analyze";
        private const string FeedbackPath = "/api/ocr/feedback";

        private readonly HttpClient _http;
        private readonly string _baseUrl;
        /// <summary>
        /// Awaited between polls. Tests can swap it to avoid real waiting, and it must honor the
        /// token for a cancel during the wait to surface.
        /// </summary>
        private readonly Func<int, CancellationToken, Task> _delay;

        /// <param name="handler">测试注入用 HttpMessageHandler；生产传 null。</param>
        /// <param name="baseUrl">为 null 则取 AppConfig.Load().ServerUrl 的第一个端点。</param>
        /// <param name="delay">轮询等待的注入点；生产传 null（走 Task.Delay）。</param>
        public CloudOcrClient(HttpMessageHandler? handler = null, string? baseUrl = null,
            Func<int, CancellationToken, Task>? delay = null)
        {
            // An explicit base URL loses trailing slashes so paths can be appended. Without one,
            // the first configured endpoint is used, or an empty string that makes each call fail
            // with a not-configured message.
            _baseUrl = baseUrl != null
                ? baseUrl.TrimEnd('/')
                : EndpointList.Parse(AppConfig.Load().ServerUrl).FirstOrDefault() ?? "";
            _delay = delay ?? ((ms, ct) => Task.Delay(ms, ct));
            // disposeHandler false leaves an injected handler to its owner when this client is
            // disposed.
            _http = handler != null ? new HttpClient(handler, disposeHandler: false) : new HttpClient();
        }

        /// <summary>PDF 允许更长的轮询时长，其余文件用默认上限。</summary>
        public static int PollTimeoutForPath(string? path)
        {
            // Example: scan.PDF matches case-insensitively and gets 900,000 ms, while a null path
            // or photo.png gets 120,000 ms.
            if (path == null || !path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) return MaxPollMilliseconds;
            return PdfMaxPollMilliseconds;
        }

        /// <summary>
        /// 一次完整识别（阶段一 + 必要时的轮询）。<paramref name="imagePath"/> 是已落盘的文件路径，本类只读它。
        /// </summary>
        public async Task<CloudOcrResult> AnalyzeAsync(string imagePath, string mode, string output,
            string token, IProgress<string>? progress = null, CancellationToken ct = default,
            string? resumeRequestId = null, string? requestId = null)
        {
            // Null arguments become empty strings, so later length checks and form fields never
            // see null.
            mode ??= ""; output ??= ""; token ??= ""; resumeRequestId ??= ""; requestId ??= "";
            // The job id is the caller's if given, otherwise a fresh GUID in N format (32 hex
            // digits, no hyphens). It is sent as request_id and reused in each early failure
            // result.
            string newJobId = requestId.Length != 0 ? requestId : Guid.NewGuid().ToString("N");
            // The budget is chosen from the path even when resuming, so a resumed PDF job still
            // gets the longer limit.
            int maxPollMs = PollTimeoutForPath(imagePath);

            // 续做：传入 resumeRequestId 时跳过 analyze，直接轮询已有作业。
            if (resumeRequestId.Length > 0)
            {
                CloudOcrResult resumeResult = await ResumePollAsync(resumeRequestId, token, progress, ct, maxPollMs);
                if (resumeResult.Ok) progress?.Report("识别完成");
                return resumeResult;
            }

            byte[] imageBytes;
            try
            {
                // The whole file is loaded into memory before anything is sent. The listed
                // exception types become a terminal image_unreadable result instead of
                // propagating.
                imageBytes = File.ReadAllBytes(imagePath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or ArgumentException or NotSupportedException or System.Security.SecurityException)
            {
                return Fail(newJobId, "", "image_unreadable", "无法读取图片文件，请确认文件存在且未被占用", terminal: true);
            }
            if (imageBytes.Length == 0) return Fail(newJobId, "", "image_unreadable", "图片文件为空，无法识别", terminal: true);
            if (_baseUrl.Length == 0) return Fail(newJobId, "", "network_error", "云端识别服务器未配置", terminal: true);
            // The base URL is checked with a trailing slash appended, so a malformed server
            // setting fails before any request is built.
            if (!Uri.TryCreate(_baseUrl + "/", UriKind.Absolute, out _))
                return Fail(newJobId, "", "network_error", "云端识别服务器地址无效", terminal: true);

            progress?.Report("正在上传图片…");

            // The form carries mode, output, request_id and client_version, plus the file bytes
            // under image. The bytes are sent as application/octet-stream with the file's own
            // name, or image.png when the path has no name part.
            var form = new MultipartFormDataContent();
            form.Add(new StringContent(mode), "mode");
            form.Add(new StringContent(output), "output");
            form.Add(new StringContent(newJobId), "request_id");
            form.Add(new StringContent(ClientVersionValue()), "client_version");
            var imageContent = new ByteArrayContent(imageBytes);
            imageContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            string fileName = Path.GetFileName(imagePath);
            if (fileName.Length == 0) fileName = "image.png";
            form.Add(imageContent, "image", fileName);

            var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + AnalyzePath);
            // The bearer header is set even when token is empty, and a 401 reply is then mapped to
            // login_required.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = form;

            // Catch order matters. Cancellation by ct becomes CloudOcrCanceledException. Any other
            // OperationCanceledException, such as HttpClient's own timeout, is a non-terminal
            // upload timeout. HttpRequestException is a non-terminal network_error.
            HttpResponseMessage resp;
            try
            {
                resp = await _http.SendAsync(req, ct);
            }
            catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
            {
                throw new CloudOcrCanceledException(newJobId, ex);
            }
            catch (OperationCanceledException)
            {
                return Fail(newJobId, "", "timeout", "上传超时，请检查网络后重试", terminal: false);
            }
            catch (HttpRequestException)
            {
                return Fail(newJobId, "", "network_error", "网络连接失败，请检查网络后重试", terminal: false);
            }

            int statusCode;
            string raw;
            // The response is disposed as soon as its status and body text are read, and only
            // those two values flow onward.
            using (resp)
            {
                statusCode = (int)resp.StatusCode;
                raw = await resp.Content.ReadAsStringAsync();
            }

            CloudOcrResult postResult = await HandlePostResponseAsync(statusCode, raw, newJobId, token, progress, ct, maxPollMs);
            // A completion message is reported only for Ok results.
            if (postResult.Ok) progress?.Report("识别完成");
            return postResult;
        }

        /// <summary>
        /// 续做：直接进入已有作业的轮询，不重新 POST analyze。
        /// 终态返回结果；超时/网络失败返回 Ok=false。
        /// </summary>
        private async Task<CloudOcrResult> ResumePollAsync(string requestId, string token,
            IProgress<string>? progress, CancellationToken ct, int maxPollMilliseconds)
        {
            // Runs the same base URL checks as AnalyzeAsync. Polling then starts at the default
            // 800 ms because no server hint is available yet.
            if (_baseUrl.Length == 0) return Fail(requestId, "", "network_error", "云端识别服务器未配置", terminal: true);
            if (!Uri.TryCreate(_baseUrl + "/", UriKind.Absolute, out _))
                return Fail(requestId, "", "network_error", "云端识别服务器地址无效", terminal: true);
            return await PollAsync(requestId, DefaultPollAfterMs, token, progress, ct, maxPollMilliseconds);
        }

        /// <summary>提交识别结果评分 / 问题反馈。token 为登录会话；请求体手工拼接 JSON。</summary>
        public async Task<bool> SendFeedbackAsync(string token, string requestId, string rating,
            string[] issues, string comment, CancellationToken ct = default)
        {
            // Without a base URL nothing is sent and the result is false.
            if (_baseUrl.Length == 0) return false;

            token ??= "";
            requestId ??= "";
            rating ??= "";
            issues ??= Array.Empty<string>();
            comment ??= "";

            var body = new System.Text.StringBuilder(128);
            // The JSON is built by hand, with each string passing through JsonLite.Esc. For
            // example, issues {"blurry","cut"} yields "issues":["blurry","cut"], and an empty
            // array yields "issues":[].
            body.Append("{\"request_id\":\"").Append(JsonLite.Esc(requestId))
                .Append("\",\"rating\":\"").Append(JsonLite.Esc(rating))
                .Append("\",\"issues\":[");
            for (int i = 0; i < issues.Length; i++)
            {
                if (i > 0) body.Append(',');
                body.Append('"').Append(JsonLite.Esc(issues[i])).Append('"');
            }
            body.Append("],\"comment\":\"").Append(JsonLite.Esc(comment)).Append("\"}");

            try
            {
                var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + FeedbackPath);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                req.Content = new StringContent(body.ToString(), System.Text.Encoding.UTF8, "application/json");

                using HttpResponseMessage resp = await _http.SendAsync(req, ct);
                // Any 2xx status counts as accepted, and the response body is not read.
                return (int)resp.StatusCode >= 200 && (int)resp.StatusCode < 300;
            }
            // 网络/取消等问题均不向调用方抛异常；调用方据 false 提示失败。
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException
                || ex is InvalidOperationException || ex is ArgumentException || ex is UriFormatException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private static string ClientVersionValue()
        {
            string v = ModuleLoader.HostVersion;
            return string.IsNullOrEmpty(v) ? FallbackClientVersion : v;
        }

        /// <summary>处理 POST（阶段一）响应：202 → 轮询；200 → Handle200Body（processing 时衔接轮询）；错误 HTTP 码 → 映射。</summary>
        private async Task<CloudOcrResult> HandlePostResponseAsync(int statusCode, string raw, string requestId, string token,
            IProgress<string>? progress, CancellationToken ct, int maxPollMilliseconds)
        {
            // Both 200 and 202 carry JSON. A body that does not parse is a terminal protocol_error
            // whatever the status.
            if (statusCode == 202 || statusCode == 200)
            {
                JsonValue body;
                try
                {
                    body = JsonMini.Parse(raw);
                }
                catch (FormatException)
                {
                    return Fail(requestId, "", "protocol_error", "识别服务响应异常，请稍后再试", terminal: true, rawJson: raw);
                }

                if (statusCode == 202)
                {
                    string idFromBody = OcrJsonHelper.GetString(body, "request_id");
                    // A request_id in the 202 body replaces the locally generated one, so polling
                    // asks for the server's job. DefaultPollAfterMs is passed as the fallback
                    // interval.
                    if (idFromBody.Length > 0) requestId = idFromBody;
                    int pollAfterMs = OcrJsonHelper.GetInt(body, "poll_after_ms", DefaultPollAfterMs);
                    return await PollAsync(requestId, pollAfterMs, token, progress, ct, maxPollMilliseconds);
                }

                (CloudOcrResult? resultFrom200, int nextPollMs) = Handle200Body(body, raw, requestId);
                if (resultFrom200 != null) return resultFrom200;
                return await PollAsync(requestId, nextPollMs, token, progress, ct, maxPollMilliseconds);
            }

            // Statuses outside MapHttpError's table, such as 500 or 503, become a terminal
            // http_error. Its text is the body's error field or a message naming the status code.
            CloudOcrResult? mapped = MapHttpError(statusCode, raw, requestId);
            return mapped ?? Fail(requestId, "", "http_error", ErrorText(TryParseBody(raw),
                $"识别服务返回异常（HTTP {statusCode}），请稍后再试"), terminal: true, rawJson: raw);
        }

        /// <summary>轮询（阶段二）。每轮请求的超时为剩余轮询时长；HTTP 错误码经 <see cref="MapHttpError"/> 映射。</summary>
        private async Task<CloudOcrResult> PollAsync(string requestId, int pollMs, string token,
            IProgress<string>? progress, CancellationToken ct, int maxPollMilliseconds)
        {
            token ??= "";
            // The stopwatch starts here, so the budget counts only polling time and upload time is
            // not subtracted.
            var sw = Stopwatch.StartNew();
            progress?.Report("正在识别，请稍候…");

            while (true)
            {
                // Cancellation and the budget are checked both before and after the wait. A long
                // wait therefore cannot push a request past the limit, and a cancel during the
                // wait is noticed before another GET.
                if (ct.IsCancellationRequested) throw new CloudOcrCanceledException(requestId);
                if (sw.ElapsedMilliseconds >= maxPollMilliseconds)
                    return Fail(requestId, "processing", "timeout", "识别超时，请稍后再试", terminal: false);

                try
                {
                    // A zero or negative interval from the server falls back to 800 ms instead of
                    // polling in a tight loop.
                    await _delay(pollMs > 0 ? pollMs : DefaultPollAfterMs, ct);
                }
                catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
                {
                    throw new CloudOcrCanceledException(requestId, ex);
                }

                if (ct.IsCancellationRequested) throw new CloudOcrCanceledException(requestId);
                if (sw.ElapsedMilliseconds >= maxPollMilliseconds)
                    return Fail(requestId, "processing", "timeout", "识别超时，请稍后再试", terminal: false);

                // The check just above guarantees elapsed is below the budget, so remaining is
                // positive. For example, a 120,000 ms budget with 119,200 ms elapsed leaves 800 ms
                // for this request.
                int remaining = maxPollMilliseconds - (int)sw.ElapsedMilliseconds;
                var req = new HttpRequestMessage(HttpMethod.Get,
                    _baseUrl + AnalyzePath + "/" + Uri.EscapeDataString(requestId));
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var perPollCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source cancels when the caller does or when remaining elapses. The
                // catch blocks tell the two apart by checking ct, so only budget expiry becomes a
                // non-terminal timeout.
                perPollCts.CancelAfter(remaining);
                HttpResponseMessage resp;
                try
                {
                    resp = await _http.SendAsync(req, perPollCts.Token);
                }
                catch (OperationCanceledException ex) when (ct.IsCancellationRequested)
                {
                    throw new CloudOcrCanceledException(requestId, ex);
                }
                catch (OperationCanceledException)
                {
                    return Fail(requestId, "processing", "timeout", "识别超时，请稍后再试", terminal: false);
                }
                catch (HttpRequestException)
                {
                    return Fail(requestId, "processing", "network_error", "网络连接失败，请检查网络后重试", terminal: false);
                }

                int statusCode;
                string raw;
                using (resp)
                {
                    statusCode = (int)resp.StatusCode;
                    raw = await resp.Content.ReadAsStringAsync();
                }

                // Only 200 continues the loop. Any other status, including another 202, goes to
                // MapHttpError and otherwise ends as a terminal http_error.
                if (statusCode == 200)
                {
                    JsonValue body;
                    try
                    {
                        body = JsonMini.Parse(raw);
                    }
                    catch (FormatException)
                    {
                        return Fail(requestId, "processing", "protocol_error", "识别服务响应异常，请稍后再试", terminal: true, rawJson: raw);
                    }

                    (CloudOcrResult? terminal, int nextPollMs) = Handle200Body(body, raw, requestId);
                    if (terminal != null) return terminal;
                    // The interval suggested by the latest processing reply replaces the previous
                    // one for the next wait.
                    pollMs = nextPollMs;
                    continue;
                }

                CloudOcrResult? mapped = MapHttpError(statusCode, raw, requestId);
                return mapped ?? Fail(requestId, "processing", "http_error", ErrorText(TryParseBody(raw),
                    $"识别服务返回异常（HTTP {statusCode}），请稍后再试"), terminal: true, rawJson: raw);
            }
        }

        /// <summary>
        /// 处理含 status 字段的 200 响应体（阶段一的 200 与阶段二的 200 共用）：
        /// succeeded/degraded → 解析 doc_plan；refunded/failed → 终态失败（保留 status）；
        /// processing → 返回 (null, 建议间隔) 表示"应继续轮询"。未知 status → protocol_error。
        /// </summary>
        private (CloudOcrResult? terminal, int pollAfterMs) Handle200Body(JsonValue body, string raw, string requestId)
        {
            // The returned interval matters only when the result is null, and final branches pass
            // 0. An empty or unrecognised status becomes a terminal protocol_error that still
            // records the status received.
            string status = OcrJsonHelper.GetString(body, "status");
            switch (status)
            {
                case "succeeded":
                case "degraded":
                    return (BuildSuccess(body, raw, requestId, status), 0);
                case "refunded":
                case "failed":
                    return (BuildTerminalFailure(body, raw, requestId, status), 0);
                case "processing":
                    return (null, OcrJsonHelper.GetInt(body, "poll_after_ms", DefaultPollAfterMs));
                default:
                    return (Fail(requestId, status, "protocol_error", "识别服务响应异常，请稍后再试", terminal: true, rawJson: raw), 0);
            }
        }

        private CloudOcrResult BuildSuccess(JsonValue body, string raw, string fallbackRequestId, string status)
        {
            // The body's request_id wins over the id the client was tracking, and the fallback
            // covers replies that omit it.
            string requestId = OcrJsonHelper.GetString(body, "request_id");
            if (requestId.Length == 0) requestId = fallbackRequestId;

            JsonValue planJson = body["doc_plan"];
            // A success without an object doc_plan is reported as a terminal protocol_error, not
            // as an empty success.
            if (planJson.Kind != JsonKind.Object)
                return Fail(requestId, status, "protocol_error", "识别结果解析失败，请稍后再试", terminal: true, rawJson: raw);

            var plan = OcrDocPlan.FromJson(planJson);
            JsonValue topWarnings;
            if (plan.Warnings.Count == 0 && body.TryGet("warnings", out topWarnings) && topWarnings.Kind == JsonKind.Array)
            {
                // 仅当 doc_plan 没有 warnings 时才补顶层一份
                foreach (JsonValue w in topWarnings.Array) plan.Warnings.Add(OcrJsonHelper.ToText(w));
            }

            // Terminal stays at its default false on success, and RawJson keeps the full reply
            // text.
            return new CloudOcrResult
            {
                Ok = true,
                Status = status,
                RequestId = requestId,
                Plan = plan,
                Usage = OcrUsage.FromJson(body["usage"]),
                RawJson = raw
            };
        }

        private CloudOcrResult BuildTerminalFailure(JsonValue body, string raw, string fallbackRequestId, string status)
        {
            string requestId = OcrJsonHelper.GetString(body, "request_id");
            if (requestId.Length == 0) requestId = fallbackRequestId;
            string errorCode = OcrJsonHelper.GetString(body, "error_code");
            // With no error_code, failed defaults to timeout and refunded to provider_error. Both
            // then get fixed local wording, ignoring any error text in the body.
            if (errorCode.Length == 0)
                errorCode = status == "failed" ? "timeout" : "provider_error";

            // Example: refunded with error_code bad_image and error text E returns E, cut to 200
            // characters. With empty error text it returns the refunded wording from
            // TerminalFailureMessage.
            string fallback = TerminalFailureMessage(errorCode, status);
            string message = MappedErrorText(body, fallback, errorCode);
            return Fail(requestId, status, errorCode, message, terminal: true, rawJson: raw);
        }

        /// <summary>按错误码表映射 4xx/5xx；表外的状态码返回 null 交由调用方处理。</summary>
        private static CloudOcrResult? MapHttpError(int statusCode, string raw, string requestId)
        {
            string code;
            string fallback;
            // Each mapped status yields Terminal=true, an empty Status, and the body's request_id
            // when it echoes one. 409 maps to the code terminal.
            switch (statusCode)
            {
                case 401: code = "login_required"; fallback = "登录已失效，请重新登录"; break;
                case 402: code = "insufficient_balance"; fallback = "余额不足，请先充值"; break;
                case 403: code = "ocr_not_enabled"; fallback = "云端智能识别暂未开放"; break;
                case 404: code = "not_found"; fallback = "识别作业不存在"; break;
                case 409: code = "terminal"; fallback = "本次识别已失败，请重新发起"; break;
                case 413: code = "image_too_large"; fallback = "图片过大，最大 10MB"; break;
                case 429: code = "rate_limited"; fallback = "请求过于频繁，请稍后再试"; break;
                case 502: code = "provider_error"; fallback = "识别服务暂时不可用，请稍后再试"; break;
                case 504: code = "timeout"; fallback = "识别超时，请重试"; break;
                default: return null;
            }

            JsonValue body = TryParseBody(raw);
            string message = MappedErrorText(body, fallback, code);
            // For 402 the amounts are appended when required_cents is a number. required_cents
            // 1250 with balance_cents 300 adds the needed 12.5 元 and the balance 3 元 in
            // parentheses. The balance appears only if it is also a number.
            if (statusCode == 402)
            {
                JsonValue required = body["required_cents"];
                JsonValue balance = body["balance_cents"];
                if (required.Kind == JsonKind.Number)
                {
                    message += "（本次需 " + Yuan(required.NumberValue);
                    if (balance.Kind == JsonKind.Number)
                        message += "，余额 " + Yuan(balance.NumberValue);
                    message += "）";
                }
            }

            string echoedRequestId = OcrJsonHelper.GetString(body, "request_id");
            if (echoedRequestId.Length == 0) echoedRequestId = requestId;
            return new CloudOcrResult { Ok = false, Status = "", RequestId = echoedRequestId, Error = message, ErrorCode = code, Terminal = true, RawJson = raw };
        }

        /// <summary>refunded/failed 终态的兜底文案。</summary>
        private static string TerminalFailureMessage(string code, string status)
        {
            // The first three codes get fixed text regardless of status. Any other code gets text
            // chosen by status: the refunded wording mentions the refund, the failed wording does
            // not.
            if (code == "provider_error") return "识别服务暂时不可用，请稍后再试";
            if (code == "timeout") return "识别超时，请重试";
            if (code == "no_content") return "未识别到可用内容，已全额退款";
            return status == "refunded" ? "识别失败，本次费用已退回，请重试" : "识别失败，请重试";
        }

        private static JsonValue TryParseBody(string raw)
        {
            // Unparseable text yields JsonValue.Null instead of a FormatException.
            try { return JsonMini.Parse(raw); }
            catch (FormatException) { return JsonValue.Null; }
        }

        /// <summary>取响应体 error 字段作为用户文案；缺失时用兜底文案，超长（>200 字符）截断。</summary>
        private static string ErrorText(JsonValue body, string fallback)
        {
            string error = OcrJsonHelper.GetString(body, "error");
            if (error.Length == 0) return fallback;
            // Example: a 250-character error is cut to its first 200 characters, and an empty
            // error uses fallback.
            return error.Length > MaxUserErrorLength ? error.Substring(0, MaxUserErrorLength) : error;
        }

        /// <summary>
        /// provider_error/timeout/no_content 一律用本地固定文案；其余错误码优先取响应体 error 字段。
        /// </summary>
        private static string MappedErrorText(JsonValue body, string fallback, string code)
        {
            // These three codes ignore any server error text, so the user always sees the same
            // wording for them.
            if (code == "provider_error" || code == "timeout" || code == "no_content")
                return fallback;
            return ErrorText(body, fallback);
        }

        /// <summary>
        /// Converts cents to yuan with up to two decimals in invariant culture: 1250 gives 12.5 元,
        /// 300 gives 3 元, and 199 gives 1.99 元.
        /// </summary>
        private static string Yuan(double cents) =>
            (cents / 100d).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " 元";

        private static CloudOcrResult Fail(string requestId, string status, string code, string message, bool terminal, string rawJson = "")
        {
            // Plan and Usage keep their empty default instances on failure.
            return new CloudOcrResult
            {
                Ok = false,
                Status = status,
                RequestId = requestId,
                Error = message,
                ErrorCode = code,
                Terminal = terminal,
                RawJson = rawJson
            };
        }
    }

    /// <summary>
    /// 由调用方取消时抛出；保留 RequestId，便于调用方区分"已取消"与运行失败。
    /// </summary>
    public sealed class CloudOcrCanceledException : OperationCanceledException
    {
        /// <summary>
        /// Because the type derives from OperationCanceledException, a caller catching that base
        /// type also catches this one. RequestId is never null, since both constructors replace
        /// null with an empty string.
        /// </summary>
        public string RequestId { get; }

        public CloudOcrCanceledException(string requestId)
            : base("云端识别已取消")
        {
            RequestId = requestId ?? "";
        }

        public CloudOcrCanceledException(string requestId, Exception innerException)
            : base("云端识别已取消", innerException)
        {
            RequestId = requestId ?? "";
        }
    }
}
