/*
 * Client-side account calls for the add-in. Each public method reads the configured endpoint list
 * (or, for the link and handoff-exchange calls, only its loopback entries) and tries the endpoints
 * in order with one shared HttpClient. A linked cancellation token gives each attempt a 12 or 5
 * second limit. A reply ends the loop unless it fails to parse or has a status that
 * ShouldTryNextEndpoint treats as retryable; network errors and timeouts also move on to the next
 * endpoint, while caller cancellation returns at once. Replies are read with JsonLite plus the
 * local ExtractObject and TryGetBool scanners and packed into result objects carrying Ok and
 * Error, plus a NeedsLogin flag that 401 and 403 set for profile and handoff calls.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 中文注释：WPS 端账号客户端，登录与基础信息查询复用 Dratetra.Core.Services.AppConfig 里
    /// 统一的 ServerUrl 配置（与审查/超级审查/表格核对同源）。
    /// </summary>
    internal static class AccountApi
    {
        /// <summary>
        /// Per-attempt limit in seconds for login, profile, handoff and handoff-exchange requests.
        /// It applies to each endpoint separately, so two endpoints that both time out can take
        /// about 24 seconds in total.
        /// </summary>
        private const int RequestTimeoutSeconds = 12;
        /// <summary>
        /// Per-attempt limit for the link publish/pull calls and the logout notice, which should
        /// return quickly.
        /// </summary>
        private const int ShortTimeoutSeconds = 5;

        // 中文注释：复用一个静态 HttpClient，避免反复建连/销毁 socket 耗尽句柄。
        // 中文注释：Timeout 设为 Infinite，真正的超时由请求级 CancellationTokenSource 控制。
        private static readonly HttpClient Client = BuildClient();

        /// <summary>
        /// Runs once, from the static field initializer. It first adds TLS 1.2 to the process-wide
        /// protocol set with |= so existing flags are kept, then builds a client whose default
        /// headers every request inherits.
        /// </summary>
        private static HttpClient BuildClient()
        {
            // If setting the protocol throws, the client is still built and requests use whatever
            // protocols the runtime already allows.
            try
            {
                // 中文注释：.NET Framework 4.x 默认协议集不含 TLS 1.2，新版本 .NET 已是强协议默认值。
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
                // 中文注释：设置失败不影响主流程。
            }

            // With an infinite client timeout, HttpClient's own 100-second default never fires;
            // each call instead bounds its attempt with cts.CancelAfter.
            var client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            // TryAddWithoutValidation skips header-format checks, so an unusual version string
            // cannot throw inside the static initializer.
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", "DratetraOffice-WPS/" + VersionInfo.ProductVersion);
            // Every request asks for JSON, which matches the JsonLite parsing applied to all
            // replies.
            client.DefaultRequestHeaders.TryAddWithoutValidation("Accept", "application/json");
            return client;
        }

        /// <summary>
        /// 中文注释：联动登录只信任本机后端，绝不向云端账号服务器发送会话或套餐状态。
        /// </summary>
        private static string[] LinkEndpoints()
        {
            string[] endpoints = EndpointList.Parse(AppConfig.Load().ServerUrl);
            return endpoints
                .Where(endpoint => Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri)
                    && uri != null
                    && uri.IsLoopback)
                .ToArray();
        }

        /// <summary>
        /// 中文注释：同一台电脑的 WPS 与浏览器若分别保存 token，会出现上下两套账号状态。
        /// 因此 HTTP API 统一使用配置里的地址，网页登录/个人中心固定使用同一台账号服务器。
        /// 开发调试可显式把 ServerUrl 指向 127.0.0.1，此时前后端保持一致。
        /// </summary>
        public static string ResolveWebsiteBase(string apiBase)
        {
            string configured = (apiBase ?? "").TrimEnd('/');
            if (configured.IndexOf("127.0.0.1", StringComparison.Ordinal) >= 0 ||
                configured.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return configured;
            }
            // Every other value, including null or empty input, maps to this one fixed address
            // regardless of apiBase.
            return "http://203.0.113.10";
        }

        // 中文注释：登录账号服务器，返回会话令牌与账号信息。
        public static async Task<AccountLoginResult> LoginAsync(
            string email, string password, CancellationToken cancellationToken)
        {
            // Endpoints are tried in the order EndpointList.Parse returns them. With none
            // configured, the method fails before building any request.
            string[] endpoints = EndpointList.Parse(AppConfig.Load().ServerUrl);
            if (endpoints.Length == 0)
            {
                return LoginFail("账号服务地址未配置。");
            }

            // The JSON body is assembled by hand with JsonLite.Esc applied to both values. It is
            // built once and wrapped in fresh StringContent for each attempt.
            string body = "{\"email\":\"" + JsonLite.Esc(email) + "\",\"password\":\"" + JsonLite.Esc(password) + "\"}";
            // Holds the message from the most recent failed attempt, so only the last endpoint's
            // error reaches the final result.
            string lastError = "";

            foreach (string endpoint in endpoints)
            {
                // This check sits outside the try, so cancellation between attempts throws
                // OperationCanceledException to the caller instead of returning a LoginFail
                // result.
                cancellationToken.ThrowIfCancellationRequested();
                string url = endpoint + "/api/auth/login";
                try
                {
                    // A new request message is built per endpoint because HttpClient will not send
                    // the same HttpRequestMessage twice.
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        // The linked source fires when either the caller's token fires or the
                        // 12-second limit passes. The exception filters below tell the two apart
                        // by checking the caller's token.
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                            {
                                // The body is read before the status check because both ParseLogin
                                // and ErrorMessage need it.
                                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // A 2xx reply without a usable token counts as this endpoint
                                    // failing. The loop moves on and keeps ParseLogin's message.
                                    AccountLoginResult parsed = ParseLogin(responseText);
                                    if (parsed.Ok)
                                    {
                                        return parsed;
                                    }
                                    lastError = parsed.Error;
                                    continue;
                                }

                                string error = ErrorMessage(responseText, response.StatusCode);
                                // Only 404, 408 and 5xx move on to the next endpoint. Other
                                // statuses, such as 400, 401 or 429, are taken as the server's
                                // answer and returned at once.
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    lastError = error;
                                    continue;
                                }
                                return LoginFail(error);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // The when filter matches only when the caller's own token is cancelled, which
                    // ends the whole login rather than trying another endpoint.
                    return LoginFail("已取消登录。");
                }
                catch (OperationCanceledException)
                {
                    // Here the linked token fired without the caller cancelling, so the 12-second
                    // limit elapsed and the next endpoint is tried.
                    lastError = "连接账号服务器超时，请稍后重试。";
                }
                catch (HttpRequestException)
                {
                    // Connection-level failures such as DNS or refused connections are recorded
                    // and the next endpoint is tried.
                    lastError = "无法连接账号服务器，请检查网络后重试。";
                }
                catch (Exception ex)
                {
                    // Any other exception also falls through to the next endpoint, keeping its
                    // message behind a fixed prefix.
                    lastError = "登录失败：" + ex.Message;
                }
            }

            // If no message was recorded, a generic connection message is used instead.
            return LoginFail(string.IsNullOrEmpty(lastError) ? "无法连接账号服务器，请检查网络后重试。" : lastError);
        }

        // 中文注释：已登录状态下，校验本机保存的会话令牌并同步最新账号信息。
        public static async Task<AccountProfileResult> FetchProfileAsync(string token, CancellationToken cancellationToken)
        {
            // A blank token needs no network call. The result is flagged NeedsLogin so callers can
            // prompt for login instead of showing an error.
            if (string.IsNullOrWhiteSpace(token))
            {
                return ProfileNeedsLogin("请先登录。");
            }

            string[] endpoints = EndpointList.Parse(AppConfig.Load().ServerUrl);
            if (endpoints.Length == 0)
            {
                return ProfileFail("账号服务地址未配置。");
            }

            string lastError = "";
            foreach (string endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each endpoint gets the same relative path appended, so configured entries are
                // expected without a trailing slash.
                string url = endpoint + "/api/auth/me";
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // The stored session token travels only in the Bearer header, never in the
                        // URL.
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                            {
                                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // ParseProfile fails only when no user object is found. In
                                    // that case the next endpoint is tried.
                                    AccountProfileResult parsed = ParseProfile(responseText);
                                    if (parsed.Ok)
                                    {
                                        return parsed;
                                    }
                                    lastError = parsed.Error;
                                    continue;
                                }

                                // 401 and 403 are checked before the retry rule. They end the loop
                                // with NeedsLogin set, using ErrorMessage's text when it is not
                                // blank.
                                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                                {
                                    string error = ErrorMessage(responseText, response.StatusCode);
                                    return ProfileNeedsLogin(string.IsNullOrWhiteSpace(error) ? "登录已过期，请重新登录。" : error);
                                }

                                // Other failures follow the same 404/408/5xx retry rule as login.
                                string failure = ErrorMessage(responseText, response.StatusCode);
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    lastError = failure;
                                    continue;
                                }
                                return ProfileFail(failure);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation gives an ordinary failure without NeedsLogin.
                    return ProfileFail("已取消。");
                }
                catch (OperationCanceledException)
                {
                    lastError = "连接账号服务器超时，请稍后重试。";
                }
                catch (HttpRequestException)
                {
                    lastError = "无法连接账号服务器，请检查网络后重试。";
                }
                catch (Exception ex)
                {
                    lastError = "同步账号信息失败：" + ex.Message;
                }
            }

            return ProfileFail(string.IsNullOrEmpty(lastError) ? "无法连接账号服务器，请检查网络后重试。" : lastError);
        }

        // 中文注释：WPS 登录后向账号服务器申请一次性跳转码，再交给系统默认浏览器完成网页会话。
        // 中文注释：不能把会话令牌放进 URL。
        public static async Task<AccountHandoffResult> CreateHandoffAsync(string token, CancellationToken cancellationToken)
        {
            // Without a token no handoff code can be requested, so the caller is told to log in.
            if (string.IsNullOrWhiteSpace(token))
            {
                return HandoffNeedsLogin("请先登录。");
            }

            string[] endpoints = EndpointList.Parse(AppConfig.Load().ServerUrl);
            if (endpoints.Length == 0)
            {
                return HandoffFail("账号服务地址未配置。");
            }

            string lastError = "";
            foreach (string endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The code is requested from each configured endpoint in turn, not only loopback
                // ones.
                string url = endpoint + "/api/auth/handoff";
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        // The body is an empty JSON object; the session is identified only by the
                        // Authorization header.
                        request.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                            {
                                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // A 2xx reply must carry a non-blank code. Otherwise this
                                    // endpoint counts as failed and the next one is tried.
                                    if (!JsonLite.TryGetString(responseText, "code", out string code)
                                        || string.IsNullOrWhiteSpace(code))
                                    {
                                        lastError = "账号服务器返回内容异常，请稍后重试。";
                                        continue;
                                    }
                                    // The success flag of this lookup is ignored, so ExpiresAt
                                    // holds whatever TryGetString outputs when the key is absent.
                                    JsonLite.TryGetString(responseText, "expires_at", out string expiresAt);
                                    // 中文注释：跳转地址固定成这次实际成功的端点。
                                    return new AccountHandoffResult
                                    {
                                        Ok = true,
                                        Code = code,
                                        WebsiteBase = endpoint,
                                        ExpiresAt = expiresAt
                                    };
                                }

                                // As with the profile call, 401 and 403 stop the loop and set
                                // NeedsLogin instead of trying other endpoints.
                                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                                {
                                    string error = ErrorMessage(responseText, response.StatusCode);
                                    return HandoffNeedsLogin(
                                        string.IsNullOrWhiteSpace(error) ? "登录已过期，请重新登录。" : error);
                                }

                                string failure = ErrorMessage(responseText, response.StatusCode);
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    lastError = failure;
                                    continue;
                                }
                                return HandoffFail(failure);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation returns a plain failure without NeedsLogin.
                    return HandoffFail("已取消。");
                }
                catch (OperationCanceledException)
                {
                    lastError = "连接账号服务器超时，请稍后重试。";
                }
                catch (HttpRequestException)
                {
                    lastError = "无法连接账号服务器，请检查网络后重试。";
                }
                catch (Exception ex)
                {
                    // Unexpected exceptions are kept with a prefix and the loop moves on.
                    lastError = "打开网页失败：" + ex.Message;
                }
            }

            return HandoffFail(
                string.IsNullOrEmpty(lastError) ? "无法连接账号服务器，请检查网络后重试。" : lastError);
        }

        /// <summary>
        /// 中文注释：WPS 端直接发布本机登录/退出联动，请求只发往本机后端。
        /// </summary>
        public static async Task<AccountLinkPublishResult> PublishLinkAsync(
            string token, string action, CancellationToken cancellationToken)
        {
            // The result starts with Ok false and is filled in place; every exit path returns this
            // same object.
            var result = new AccountLinkPublishResult();
            if (string.IsNullOrWhiteSpace(token))
            {
                result.Error = "请先登录。";
                return result;
            }
            // Only the exact, case-sensitive strings login and logout pass; "Login" is rejected
            // here.
            if (action != "login" && action != "logout")
            {
                result.Error = "联动动作非法。";
                return result;
            }

            // Only loopback endpoints are used. With none configured, the loop is skipped and the
            // generic connection error is returned.
            string[] endpoints = LinkEndpoints();
            // Because action is limited to two literal values, the body is either
            // {"action":"login"} or {"action":"logout"}.
            string body = "{\"action\":\"" + JsonLite.Esc(action) + "\"}";
            string lastError = "";
            foreach (string endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using (var request = new HttpRequestMessage(
                        HttpMethod.Post, endpoint + "/api/auth/link/publish"))
                    {
                        request.Headers.Authorization =
                            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            // The shorter 5-second limit keeps each loopback attempt brief.
                            cts.CancelAfter(TimeSpan.FromSeconds(ShortTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token)
                                .ConfigureAwait(false))
                            {
                                string rawResponse = await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // Any 2xx reply counts as success. Revision is copied only
                                    // when it reads as a number; otherwise it keeps its default.
                                    result.Ok = true;
                                    if (JsonLite.TryGetLong(rawResponse, "revision", out long revision))
                                    {
                                        result.Revision = revision;
                                    }
                                    return result;
                                }

                                // Unlike the login path, the error is stored before the retry
                                // check. A later endpoint's failure overwrites it, so the last one
                                // wins.
                                lastError = ErrorMessage(rawResponse, response.StatusCode);
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    continue;
                                }
                                result.Error = lastError;
                                return result;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation during a request returns at once with a cancel message.
                    result.Error = "已取消。";
                    return result;
                }
                catch (OperationCanceledException)
                {
                    lastError = "连接账号服务器超时。";
                }
                catch (HttpRequestException)
                {
                    lastError = "无法连接账号服务器。";
                }
                catch (Exception ex)
                {
                    lastError = "联动登录失败：" + ex.Message;
                }
            }
            // Reached when every loopback endpoint failed with a retryable status or exception, or
            // when there were none.
            result.Error = string.IsNullOrEmpty(lastError) ? "无法连接账号服务器。" : lastError;
            return result;
        }

        /// <summary>
        /// 中文注释：拉取本机后端记录的最新联动事件。
        /// </summary>
        public static async Task<AccountLinkPullResult> PullLinkAsync(
            long seenRevision, CancellationToken cancellationToken)
        {
            var result = new AccountLinkPullResult();
            // Pulling needs no token and goes only to loopback endpoints.
            string[] endpoints = LinkEndpoints();
            // seenRevision is formatted with InvariantCulture so the digits are
            // culture-independent; for 42 the body is {"revision":42}.
            string body = "{\"revision\":" + seenRevision.ToString(CultureInfo.InvariantCulture) + "}";
            string lastError = "";
            foreach (string endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    using (var request = new HttpRequestMessage(
                        HttpMethod.Post, endpoint + "/api/auth/link/pull"))
                    {
                        // No Authorization header is sent; the request carries only the last seen
                        // revision.
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(ShortTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token)
                                .ConfigureAwait(false))
                            {
                                string rawResponse = await response.Content.ReadAsStringAsync()
                                    .ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // Any 2xx reply is success; each field below is optional and
                                    // falls back to a default.
                                    result.Ok = true;
                                    if (JsonLite.TryGetLong(rawResponse, "revision", out long revision))
                                    {
                                        result.Revision = revision;
                                    }
                                    JsonLite.TryGetString(rawResponse, "action", out string action);
                                    // A missing or blank action becomes none, so callers can
                                    // compare against fixed strings without null checks.
                                    result.Action = string.IsNullOrWhiteSpace(action) ? "none" : action;
                                    // Stale is true only when the key exists and reads as true; a
                                    // missing key leaves it false.
                                    bool hasStale = TryGetBool(rawResponse, "stale", out bool stale);
                                    result.Stale = hasStale && stale;
                                    JsonLite.TryGetString(rawResponse, "code", out string code);
                                    JsonLite.TryGetString(rawResponse, "email", out string email);
                                    JsonLite.TryGetString(rawResponse, "display_name", out string displayName);
                                    JsonLite.TryGetString(rawResponse, "expires_at", out string expiresAt);
                                    // Null outputs are replaced by empty strings, so these four
                                    // properties are never null on success.
                                    result.Code = code ?? "";
                                    result.Email = email ?? "";
                                    result.DisplayName = displayName ?? "";
                                    result.ExpiresAt = expiresAt ?? "";
                                    return result;
                                }

                                // Failure handling matches PublishLinkAsync: the last retryable
                                // error wins and other statuses return at once.
                                lastError = ErrorMessage(rawResponse, response.StatusCode);
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    continue;
                                }
                                result.Error = lastError;
                                return result;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    result.Error = "已取消。";
                    return result;
                }
                catch (OperationCanceledException)
                {
                    lastError = "连接账号服务器超时。";
                }
                catch (HttpRequestException)
                {
                    lastError = "无法连接账号服务器。";
                }
                catch (Exception ex)
                {
                    lastError = "同步登录状态失败：" + ex.Message;
                }
            }
            result.Error = string.IsNullOrEmpty(lastError) ? "无法连接账号服务器。" : lastError;
            return result;
        }

        // 中文注释：用一次性跳转码向本机后端换取会话令牌。
        public static async Task<AccountLoginResult> ExchangeHandoffAsync(string code, CancellationToken cancellationToken)
        {
            // A blank code is rejected before any request and reported as a login failure.
            if (string.IsNullOrWhiteSpace(code))
            {
                return LoginFail("缺少跳转凭证。");
            }
            // The exchange goes only to loopback endpoints. With none configured, the loop is
            // skipped and the generic connection message is returned.
            string[] endpoints = LinkEndpoints();

            // The one-time code is sent in the JSON body, escaped with JsonLite.Esc.
            string body = "{\"code\":\"" + JsonLite.Esc(code) + "\"}";
            string lastError = "";

            foreach (string endpoint in endpoints)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string url = endpoint + "/api/auth/handoff/exchange";
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(RequestTimeoutSeconds));
                            using (HttpResponseMessage response = await Client.SendAsync(
                                request, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                            {
                                string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                                if (response.IsSuccessStatusCode)
                                {
                                    // A successful exchange reply is parsed exactly like a login
                                    // reply, so it must contain a non-blank token to succeed.
                                    AccountLoginResult parsed = ParseLogin(responseText);
                                    if (parsed.Ok)
                                    {
                                        return parsed;
                                    }
                                    lastError = parsed.Error;
                                    continue;
                                }

                                string error = ErrorMessage(responseText, response.StatusCode);
                                if (ShouldTryNextEndpoint(response.StatusCode))
                                {
                                    lastError = error;
                                    continue;
                                }
                                return LoginFail(error);
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancellation returns a login failure with a cancel message.
                    return LoginFail("已取消。");
                }
                catch (OperationCanceledException)
                {
                    lastError = "连接账号服务器超时，请稍后重试。";
                }
                catch (HttpRequestException)
                {
                    lastError = "无法连接账号服务器，请检查网络后重试。";
                }
                catch (Exception ex)
                {
                    lastError = "接入联动登录失败：" + ex.Message;
                }
            }

            return LoginFail(string.IsNullOrEmpty(lastError) ? "无法连接账号服务器，请检查网络后重试。" : lastError);
        }

        // 中文注释：退出登录时尽力通知账号服务器撤销会话；网络不通也不阻塞本地退出。
        public static async Task LogoutAsync(string token, CancellationToken cancellationToken)
        {
            // Without a token there is nothing to revoke, so no request is made.
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }
            // Logout goes to all configured endpoints, not only loopback ones, in order, until one
            // gives a stopping status.
            string[] endpoints = EndpointList.Parse(AppConfig.Load().ServerUrl);

            foreach (string endpoint in endpoints)
            {
                // Cancellation is checked without throwing, so a cancelled logout simply returns.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                string url = endpoint + "/api/auth/logout";
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        {
                            cts.CancelAfter(TimeSpan.FromSeconds(ShortTimeoutSeconds));
                            // Only the status code is inspected; the body is never read.
                            using (HttpResponseMessage response = await Client.SendAsync(request, cts.Token).ConfigureAwait(false))
                            {
                                // 2xx, 401 and 403 all stop the loop, since each is a definite
                                // answer for this token. Other statuses fall through to the next
                                // endpoint.
                                if (response.IsSuccessStatusCode
                                    || response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                    || response.StatusCode == System.Net.HttpStatusCode.Forbidden)
                                {
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // 中文注释：退出撤销会话只是尽力而为，失败不阻塞本地退出。
                }
            }
        }

        /// <summary>
        /// Builds a login result from a success body. A token is required, expires_at is optional,
        /// and email and display_name come from the nested user object.
        /// </summary>
        private static AccountLoginResult ParseLogin(string json)
        {
            // Without a non-blank token the reply is treated as malformed, which sends the calling
            // loop on to its next endpoint.
            if (!JsonLite.TryGetString(json, "token", out string token) || string.IsNullOrWhiteSpace(token))
            {
                return LoginFail("账号服务器返回内容异常，请稍后重试。");
            }
            JsonLite.TryGetString(json, "expires_at", out string expiresAt);
            // Reading email and display_name inside the user object keeps same-named keys
            // elsewhere in the reply from being picked up. If user is missing, the lookups run on
            // an empty string.
            string userObj = ExtractObject(json, "user");
            JsonLite.TryGetString(userObj, "email", out string email);
            JsonLite.TryGetString(userObj, "display_name", out string displayName);

            return new AccountLoginResult
            {
                Ok = true,
                Token = token,
                Email = email,
                DisplayName = displayName,
                ExpiresAt = expiresAt
            };
        }

        /// <summary>
        /// Turns an /api/auth/me body into a profile result. Only the user object is required;
        /// membership and wallet fall back to defaults.
        /// </summary>
        private static AccountProfileResult ParseProfile(string json)
        {
            string userObj = ExtractObject(json, "user");
            if (string.IsNullOrEmpty(userObj))
            {
                return ProfileFail("账号服务器返回内容异常，请稍后重试。");
            }
            JsonLite.TryGetString(userObj, "email", out string email);
            JsonLite.TryGetString(userObj, "display_name", out string displayName);

            // 中文注释：会员与钱包沿用 /me 已有的 membership、wallet 节点。
            string memberObj = ExtractObject(json, "membership");
            JsonLite.TryGetString(memberObj, "plan", out string plan);
            JsonLite.TryGetString(memberObj, "expires_at", out string memberExpiresAt);
            // memberActive stays false unless membership.active reads as true;
            // {"membership":{"active":true}} makes it true.
            bool memberActive = false;
            TryGetBool(memberObj, "active", out memberActive);

            string walletObj = ExtractObject(json, "wallet");
            // -1 marks an unknown balance: {"wallet":{"balance_cents":1250}} gives 1250. The value
            // stays -1 whenever balance_cents cannot be read as a number, keeping it apart from a
            // real zero.
            long balanceCents = -1;
            if (walletObj != null && JsonLite.TryGetLong(walletObj, "balance_cents", out long cents))
            {
                balanceCents = cents;
            }

            return new AccountProfileResult
            {
                Ok = true,
                Email = email,
                DisplayName = displayName,
                Plan = plan,
                MemberActive = memberActive,
                MemberExpiresAt = memberExpiresAt,
                BalanceCents = balanceCents
            };
        }

        /// <summary>
        /// Decides which HTTP failures move on to another endpoint: 404, 408 and any status of 500
        /// or more return true. For example, 503 gives true and 400 gives false.
        /// </summary>
        private static bool ShouldTryNextEndpoint(System.Net.HttpStatusCode status)
        {
            switch (status)
            {
                case System.Net.HttpStatusCode.NotFound:
                case System.Net.HttpStatusCode.RequestTimeout:
                    return true;
            }
            return (int)status >= 500;
        }

        /// <summary>
        /// Prefers a non-blank error field from the body. Otherwise 429 maps to a too-many-attempts
        /// message and every other status to a generic unavailable message, so the result is never
        /// empty.
        /// </summary>
        private static string ErrorMessage(string json, System.Net.HttpStatusCode status)
        {
            if (JsonLite.TryGetString(json, "error", out string error) && !string.IsNullOrWhiteSpace(error))
            {
                return error;
            }
            if ((int)status == 429)
            {
                return "登录尝试过于频繁，请稍后再试。";
            }
            return "账号服务器暂时不可用，请稍后再试。";
        }

        /// <summary>
        /// These factories always set Ok false; callers choose them by which result type they
        /// return.
        /// </summary>
        private static AccountLoginResult LoginFail(string message)
        {
            return new AccountLoginResult { Ok = false, Error = message };
        }

        private static AccountProfileResult ProfileFail(string message)
        {
            return new AccountProfileResult { Ok = false, Error = message };
        }

        /// <summary>
        /// The NeedsLogin variants tell callers the token was missing or refused, as opposed to a
        /// network or server failure.
        /// </summary>
        private static AccountProfileResult ProfileNeedsLogin(string message)
        {
            return new AccountProfileResult { Ok = false, NeedsLogin = true, Error = message };
        }

        private static AccountHandoffResult HandoffFail(string message)
        {
            return new AccountHandoffResult { Ok = false, Error = message };
        }

        private static AccountHandoffResult HandoffNeedsLogin(string message)
        {
            return new AccountHandoffResult { Ok = false, NeedsLogin = true, Error = message };
        }

        // 中文注释：从 JSON 文本里截出指定键对应的嵌套对象原文（含花括号），
        // 截不到（字段缺失/类型不符）时返回空串，交给调用方降级处理。
        private static string ExtractObject(string json, string key)
        {
            // Null or empty input yields an empty string, never null.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key))
            {
                return "";
            }
            string quoted = "\"" + key + "\"";
            // The search is a plain text match on the quoted key and takes its first occurrence in
            // the text.
            int keyIndex = json.IndexOf(quoted, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return "";
            }
            // The first colon after the key is taken as its separator.
            int colon = json.IndexOf(':', keyIndex + quoted.Length);
            if (colon < 0)
            {
                return "";
            }
            int start = colon + 1;
            while (start < json.Length && char.IsWhiteSpace(json[start]))
            {
                start++;
            }
            // Only an object value is extracted; a string, number, array or null value gives an
            // empty result.
            if (start >= json.Length || json[start] != '{')
            {
                return "";
            }
            // Braces are counted only outside string literals, and a backslash skips the next
            // character. For example, {"a":"}"} is not cut at the quoted brace.
            int depth = 0;
            bool inString = false;
            bool escaped = false;
            for (int index = start; index < json.Length; index++)
            {
                char c = json[index];
                if (inString)
                {
                    if (escaped)
                    {
                        escaped = false;
                    }
                    else if (c == '\\')
                    {
                        escaped = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }
                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}')
                {
                    depth--;
                    // depth returns to zero at the brace matching the opening one. For
                    // {"user":{"a":1}} and key user, the substring returned is {"a":1}.
                    if (depth == 0)
                    {
                        return json.Substring(start, index - start + 1);
                    }
                }
            }
            // An object whose closing brace never arrives yields an empty string.
            return "";
        }

        // 中文注释：读取 JSON 里的布尔字段。
        private static bool TryGetBool(string json, string key, out bool value)
        {
            // value is reset first so it is false on every path that returns false.
            value = false;
            if (string.IsNullOrEmpty(json))
            {
                return false;
            }
            string quoted = "\"" + key + "\"";
            int keyIndex = json.IndexOf(quoted, StringComparison.Ordinal);
            if (keyIndex < 0)
            {
                return false;
            }
            int colon = json.IndexOf(':', keyIndex + quoted.Length);
            if (colon < 0)
            {
                return false;
            }
            // Only the start of the text after the colon is tested, case-insensitively, so true
            // and TRUE both count. A quoted "true" does not, because it starts with a quote.
            string tail = json.Substring(colon + 1).TrimStart();
            if (tail.StartsWith("true", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }
            if (tail.StartsWith("false", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }
            // Any other value, such as 1 or null, reports the key as unreadable.
            return false;
        }
    }
}
