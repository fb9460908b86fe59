/*
 * Manages the module market's local side. It rescans installed module files and their recorded
 * SHA-256 hashes, downloads or batch-updates modules from the catalog, runs and uninstalls files
 * inside the modules folder, and handles account login, logout, status and the website handoff.
 * Downloads, runs and uninstalls report through PushState, and most of them finish by rebuilding
 * the local file list and refreshing the ribbon. The file list, the hash map and the catalog are
 * shared state that these actions read or rebuild. Account actions keep a link revision counter so
 * that a change this window publishes is not applied again when it is pulled back. A small
 * one-level JSON reader is included for callers that parse messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Modules;
using Dratetra.Core.Recipe;
using Dratetra.Core.Services;

namespace SelneZo
{
    // 「无忧市场」WebView2 界面：目录拉取 + 本地 .enc 高亮 + 下载 + 执行 + 卸载。
    public sealed partial class MallFormV2 : Form
    {
        private void RefreshLocalFiles()
        {
            // Both collections are cleared and fully rebuilt rather than merged, so a module
            // deleted on disk or dropped from the registry disappears from the next lookup.
            _localFiles.Clear();
            _localFiles.AddRange(ModuleScanner.Scan(ModulesDir));
            _localFiles.AddRange(ModuleScanner.ScanInstalledEnc(ModulesDir, VstoModuleHost.RegistryPath));
            _installedHashes.Clear();
            // The hash map is keyed by file name, the same key that InstalledHashOf and the
            // download path use when they write it.
            foreach (var kv in ModuleUpdateCheck.InstalledHashes(VstoModuleHost.RegistryPath))
                _installedHashes[kv.Key] = kv.Value;
        }

        // 本地是否已有同名文件（忽略大小写）。
        private bool LocalHasFile(string file)
        {
            // Only the file-name part is compared, so a bare name and a full path to the same file
            // match. A null or empty input gives an empty name and returns false.
            var name = System.IO.Path.GetFileName(file ?? "");
            if (name.Length == 0) return false;
            for (var i = 0; i < _localFiles.Count; i++)
                if (string.Equals(Path.GetFileName(_localFiles[i]), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        // 安装时记录的 SHA-256（清单按文件名索引）。
        private string InstalledHashOf(string file)
        {
            var name = System.IO.Path.GetFileName(file ?? "");
            // A missing entry yields an empty string rather than null, so the result can go
            // straight to NeedsUpdate.
            return _installedHashes.TryGetValue(name, out var h) ? h : "";
        }

        // ---- 下载 / 更新 / 执行 / 卸载 ----

        private async void DownloadModuleAsync(string name, string file, string sha)
        {
            // An async void wrapper for UI callers; the bool result of the core method is dropped
            // here.
            await DownloadModuleCoreAsync(name, file, sha, batch: false);
        }

        // 下载并安装一个功能。batch=true 用于「全部更新」：不弹成功提示、不单独刷新控件。
        private async Task<bool> DownloadModuleCoreAsync(string name, string file, string sha, bool batch)
        {
            // The catalog file name is checked before anything else, so a rejected name is
            // reported and logged without touching the network.
            if (!ModuleScanner.IsValidEncFile(file))
            {
                PushState("清单文件名校验失败，已拒绝下载：" + file, "error");
                TrackDownload("invalid-name", file);
                return false;
            }
            // This guard stops a second download of the same file while one is running. The entry
            // is removed in the finally block, so a failure or exception never leaves the file
            // blocked.
            if (_downloading.Contains(file)) return false;
            _downloading.Add(file);
            try
            {
                if (!batch) PushState("正在下载「" + name + "」…", "busy");
                var cfg = AppConfig.Load();
                // The module id is the file name with the ".enc" suffix removed, e.g. "report.enc"
                // gives "report". This relies on the earlier validation having accepted the name.
                var moduleId = file.Substring(0, file.Length - ".enc".Length);
                string license = "free";
                // The license comes from the first catalog entry with the same file name; if no
                // entry matches, it stays "free".
                foreach (var m in _catalog)
                    if (m.File == file) { license = m.License; break; }
                // The blocking download and install runs on a pool thread so the window stays
                // responsive.
                var r = await Task.Run(() => ModuleLoader.DownloadAndInstall(cfg.MallServerUrl, moduleId, sha, cfg.InstallId, ModulesDir, VstoModuleHost.RegistryPath, license));
                if (!r.Success)
                {
                    PushState(r.Message, "error");
                    TrackDownload(r.Message, file);
                    return false;
                }
                ThisAddIn.SafeLog("MALL download ok " + file + " sha=" + sha);
                // An empty failure message marks the telemetry event as a success.
                TrackDownload("", file);
                // The hash is recorded right away so that, during a batch update, this module
                // already counts as current before the single refresh at the end.
                _installedHashes[Path.GetFileName(file)] = sha ?? "";
                if (!batch)
                    RunOnUi(() =>
                    {
                        RefreshLocalFiles();
                        DratetraRibbon.RefreshModules();
                        PushState("「" + name + "」已下载，功能区已出现", "ok");
                    });
                return true;
            }
            catch (Exception ex)
            {
                PushState("下载失败：" + TrimError(ex.Message), "error");
                TrackDownload("ex|" + TrimError(ex.Message), file);
                return false;
            }
            finally
            {
                _downloading.Remove(file);
            }
        }

        // 一键无感更新：逐个把「本地有、但安装哈希 ≠ 市场 SHA」的功能拉新版本。
        private async void UpdateAllModulesAsync()
        {
            // The flag stops a second "update all" from starting while one runs; it is reset in
            // finally even if a download throws.
            if (_updatingAll) return;
            var targets = new List<ServerCatalogParser.ServerModule>();
            foreach (var m in _catalog)
            {
                if (string.IsNullOrEmpty(m.File)) continue;
                if (!LocalHasFile(m.File)) continue;
                // Only modules present locally whose recorded hash differs from the catalog SHA
                // are queued; catalog entries without a file name are skipped.
                if (ModuleUpdateCheck.NeedsUpdate(InstalledHashOf(m.File), m.Sha256)) targets.Add(m);
            }
            if (targets.Count == 0) { PushState("所有已装功能都是最新版本", "ok"); return; }
            _updatingAll = true;
            var ok = 0;
            var fails = new List<string>();
            try
            {
                for (var i = 0; i < targets.Count; i++)
                {
                    var m = targets[i];
                    PushState("正在更新 " + (i + 1) + "/" + targets.Count + "「" + m.Name + "」…", "busy");
                    // Modules are updated one at a time in catalog order, and a failure does not
                    // stop the rest. Each failure adds the module name to the summary.
                    if (await DownloadModuleCoreAsync(m.Name, m.File, m.Sha256, batch: true)) ok++;
                    else fails.Add(m.Name);
                }
                // One refresh after the loop replaces the per-module refresh that batch mode
                // suppresses.
                RefreshLocalFiles();
                RunOnUi(() => DratetraRibbon.RefreshModules());
                if (fails.Count == 0)
                    PushState("已更新 " + ok + " 个功能到最新版本", "ok");
                else
                    PushState("更新完成：" + ok + " 个成功，" + fails.Count + " 个失败（" + string.Join("、", fails.ToArray()) + "），可稍后点「全部更新」重试", "error");
            }
            finally
            {
                _updatingAll = false;
            }
        }

        // 功能市场「下载市场功能」遥测（op=mall.download，类型 op / err|download）。
        private static void TrackDownload(string failMsg, string file)
        {
            try
            {
                // A null or empty message means success; anything else becomes an error event
                // whose message is capped at 300 characters.
                var ok = string.IsNullOrEmpty(failMsg);
                ThisAddIn.Telemetry.Track(new TrackedEvent
                {
                    Type = ok ? "op" : "err",
                    Op = "mall.download",
                    Mode = file,
                    Result = ok ? "ok" : "fail",
                    Error = ok ? null : new ErrorInfo { Type = "download", Message = failMsg.Length > 300 ? failMsg.Substring(0, 300) : failMsg }
                });
            }
            catch { }
        }

        // 拉该功能的使用说明书并下发给前端弹窗。
        // 服务端 / 网络失败时走「暂不可用」兜底文案。
        private void GetManualAsync(string file)
        {
            // The whole fetch runs on a pool thread, which makes the blocking GetResult calls
            // acceptable. The result is then posted back to the UI thread.
            Task.Run(() =>
            {
                // This fallback text stays in place when the request or reading fails, because the
                // catch block only logs.
                var html = "说明书暂不可用，请稍后再试。";
                try
                {
                    // Only letters, digits, dot, underscore and hyphen are allowed, so the name
                    // can't add extra path segments or query text to the URL.
                    if (string.IsNullOrEmpty(file) || !System.Text.RegularExpressions.Regex.IsMatch(file, @"^[A-Za-z0-9._-]+$"))
                    {
                        html = "该功能暂无说明书。";
                    }
                    else
                    {
                        var cfg = AppConfig.Load();
                        // A trailing slash is trimmed so that joining "/files/" does not produce a
                        // double slash.
                        var baseUrl = (cfg.MallServerUrl ?? "").Trim().TrimEnd('/');
                        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                        using (var resp = http.GetAsync(baseUrl + "/files/" + file).GetAwaiter().GetResult())
                        {
                            // A non-success status throws into the catch block, leaving the
                            // fallback text.
                            resp.EnsureSuccessStatusCode();
                            html = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }
                }
                catch (Exception ex)
                {
                    ThisAddIn.SafeLog("MALL manual FAIL " + ex.GetType().Name + ": " + ex.Message);
                }
                RunOnUi(() =>
                {
                    try
                    {
                        // The push is skipped while the WebView2 core isn't initialized yet.
                        if (_web.CoreWebView2 == null) return;
                        _web.CoreWebView2.ExecuteScriptAsync("onNative({type:'manual',text:" + Js(html) + "})");
                    }
                    catch (Exception ex) { ThisAddIn.SafeLog("MALL manual push FAIL " + ex.Message); }
                });
            });
        }

        // 执行本地模块：.enc 安装包解密执行，其余直接执行。
        private void RunModule(string path)
        {
            // The path is first normalized and confined to the modules folder; the normalized full
            // path is used from here on.
            var safePath = ResolveModulePath(path);
            if (safePath == null)
            {
                PushState("模块路径非法：必须位于本地模块目录内", "error");
                return;
            }
            path = safePath;
            // Excel rejects object-model calls while a cell is in edit mode, so the run is refused
            // instead of failing part-way.
            if (Globals.ThisAddIn.CellBeingEdited)
            {
                PushState("当前有单元格正在编辑中，请先按回车或 Esc 再执行", "busy");
                return;
            }
            var host = VstoModuleHost.TryCreate();
            if (host == null)
            {
                PushState("活动表格不可用：请先打开一个表格再执行", "busy");
                return;
            }
            ThisAddIn.SafeLog("MALL run module " + path);
            // ModuleRunResult —— 框架层统一结果类型。
            ModuleRunResult r;
            // Installed ".enc" packages are run by module id, which is the file name without its
            // extension. Any other file is handed to the loader by path.
            if (path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
            {
                // 已加密的安装包：解密执行。
                r = ModuleLoader.RunInstalled(Path.GetFileNameWithoutExtension(path), host, ModulesDir, VstoModuleHost.RegistryPath);
            }
            else
            {
                r = ModuleLoader.Run(path, host);
            }
            PushState(r.Success ? "执行成功" : r.Message, r.Success ? "ok" : "error");
        }

        // ---- 卸载 ----

        private static string ResolveModulePath(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return null;
                // Relative paths are resolved against the modules folder. GetFullPath collapses
                // ".." segments, so "..\other\a.enc" ends up outside the root and is rejected.
                var full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(ModulesDir, path));
                // A trailing separator is added to the root so that a sibling folder such as
                // "Modules2" can't pass the prefix check for "Modules".
                var root = Path.GetFullPath(ModulesDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The path must also exist as a file. Any exception from malformed path text also
                // returns null.
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
            }
            catch { return null; }
        }

        private void UninstallModule(string name, string path)
        {
            path = ResolveModulePath(path);
            if (path == null)
            {
                PushState("模块路径非法：必须位于本地模块目录内", "error");
                return;
            }
            // Nothing is deleted unless the user confirms.
            if (!StyledDialog.Confirm(this, "卸载模块", "确定卸载「" + name + "」吗？\n卸载后功能区对应的图标会同步消失。", "卸载", danger: true)) return;
            try
            {
                // 删掉模块文件；.enc 安装包同时清掉登记。
                File.Delete(path);
                // Only ".enc" packages have a registry entry, and it is removed by file name after
                // the file itself is deleted.
                if (path.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                    UserModuleRegistry.Remove(VstoModuleHost.RegistryPath, Path.GetFileName(path));
                ThisAddIn.SafeLog("MALL uninstall " + path);
                RefreshLocalFiles();
                DratetraRibbon.RefreshModules();
                PushState("「" + name + "」已卸载", "ok");
            }
            catch (Exception ex)
            {
                PushState("卸载失败：" + TrimError(ex.Message), "error");
            }
        }

        private async void OpenWebsite()
        {
            PushState("正在打开官网…", "busy");
            var url = await BuildWebsiteUrlAsync();
            // The form may be closed during the await; this check stops a status push to a
            // disposed window.
            if (IsDisposed || Disposing) return;
            if (UrlLauncher.Open(url, "mall.website")) PushState("已打开官网", "ok");
            else PushState("打开官网失败：未能启动浏览器", "error");
        }

        // 已有有效登录态时携带一次性交接码打开官网；否则打开官网首页。
        private static async Task<string> BuildWebsiteUrlAsync()
        {
            try
            {
                var session = AccountSessionStore.Load();
                // With no session, no token or an expired session, the plain home URL is used and
                // no network call is made.
                if (session == null || !session.HasToken || session.IsExpired)
                    return "https://portal.example";
                // The handoff request is cancelled after 8 seconds. The timeout, like any other
                // exception, falls back to the home URL.
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8)))
                {
                    var result = await AccountApi.CreateHandoffAsync(session.Token, cts.Token);
                    if (result == null || !result.Ok || string.IsNullOrEmpty(result.Code))
                        return "https://portal.example";
                    // The one-time code is URL-escaped and appended as the handoff query parameter
                    // on the base address the server returned.
                    return AccountApi.ResolveWebsiteBase(result.WebsiteBase) + "/?handoff=" + Uri.EscapeDataString(result.Code);
                }
            }
            catch
            {
                return "https://portal.example";
            }
        }

        // ---- 账号：登录 / 退出 / 账号状态 ----

        // 本窗口已看过的本机联动版本号（窗口存活期间有效）。
        private long _linkRevision;

        private async void Login(string email, string password)
        {
            // The email must contain more than whitespace and is trimmed before sending; the
            // password is sent exactly as typed.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrEmpty(password)) { PushState("请输入邮箱和密码", "error"); return; }
            PushState("正在登录…", "busy");
            try
            {
                var result = await AccountApi.LoginAsync(email.Trim(), password, CancellationToken.None);
                if (!result.Ok) { PushState("登录失败：" + result.Error, "error"); return; }
                // The session is saved before the link is published, so a local session exists
                // even if publishing fails.
                SaveSession(result);
                await PublishLinkAsync(result.Token, "login");
                PushState("已登录：" + result.DisplayName + "（" + result.Email + "）", "ok");
            }
            catch (Exception ex) { PushState("登录失败：" + TrimError(ex.Message), "error"); }
        }

        private async void Logout()
        {
            var session = AccountSessionStore.Load();
            try
            {
                if (session != null)
                {
                    // 先发布联动（要用仍有效的令牌），再撤销服务器会话。
                    await PublishLinkAsync(session.Token, "logout");
                    await AccountApi.LogoutAsync(session.Token, CancellationToken.None);
                }
            }
            catch (Exception ex) { ThisAddIn.SafeLog("MALL logout EX " + ex.Message); }
            // The local session is cleared even if publishing or the server logout threw, so the
            // window always ends logged out.
            AccountSessionStore.Clear();
            PushState("已退出登录", "ok");
        }

        // 先应用本机联动（网页端登录换成本地会话，退出则清掉），再推送账号、会员与余额。
        private async void ShowAccount()
        {
            try
            {
                // Only link changes newer than the last seen revision are applied, and the counter
                // moves forward before acting on them.
                var link = await AccountApi.PullLinkAsync(_linkRevision, CancellationToken.None);
                if (link.Ok && link.Revision > _linkRevision)
                {
                    _linkRevision = link.Revision;
                    // A web login is turned into a local session only when its code is non-empty
                    // and not stale; a failed exchange leaves the current session unchanged.
                    if (link.Action == "login" && !link.Stale && link.Code.Length > 0)
                    {
                        var exchanged = await AccountApi.ExchangeHandoffAsync(link.Code, CancellationToken.None);
                        if (exchanged.Ok) SaveSession(exchanged);
                    }
                    else if (link.Action == "logout") AccountSessionStore.Clear();
                }
                var session = AccountSessionStore.Load();
                if (session == null) { PushState("未登录", "account"); return; }
                var p = await AccountApi.FetchProfileAsync(session.Token, CancellationToken.None);
                // A server answer that asks for login clears the stored session, so the window
                // shows a logged-out state instead of an error.
                if (p.NeedsLogin) { AccountSessionStore.Clear(); PushState("未登录", "account"); return; }
                if (!p.Ok) { PushState("账号信息获取失败：" + p.Error, "error"); return; }
                // The balance is in cents and is formatted with up to two decimals, e.g. 12345
                // shows "123.45" and 12300 shows "123". A negative value is shown as unknown.
                PushState(p.DisplayName + "（" + p.Email + "） · 套餐 " + p.Plan + " · " + (p.MemberActive ? "会员有效" : "会员未开通")
                    + " · " + (p.BalanceCents < 0 ? "余额未知" : "余额 " + (p.BalanceCents / 100m).ToString("0.##") + " 元"), "account");
            }
            catch (Exception ex) { PushState("账号信息获取失败：" + TrimError(ex.Message), "error"); }
        }

        // 联动只发往本机后端，尽力而为；记下自己发布的版本，免得 ShowAccount 再把它当成网页端的联动。
        private async Task PublishLinkAsync(string token, string action)
        {
            var link = await AccountApi.PublishLinkAsync(token, action, CancellationToken.None);
            // Math.Max keeps the counter from moving backwards if the publish returns an older
            // revision than one already pulled.
            if (link.Ok) _linkRevision = Math.Max(_linkRevision, link.Revision);
        }

        /// <summary>
        /// Null email, display name or expiry are stored as empty strings; the token is stored as
        /// given.
        /// </summary>
        private static void SaveSession(AccountLoginResult r) =>
            AccountSessionStore.Save(new AccountSession { Token = r.Token, Email = r.Email ?? "", DisplayName = r.DisplayName ?? "", ExpiresAt = r.ExpiresAt ?? "" });

        private static string Sha256Hex(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var fs = File.OpenRead(path))
            {
                // The file is hashed as a stream, and each byte is written as two lowercase hex
                // digits, giving a 64-character string.
                var hash = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // 前 40 个字符内有全角冒号「：」时去掉它及之前的前缀，只留业务提示。
        internal static string TrimError(string message)
        {
            var idx = message.IndexOf("：");
            // The prefix is cut only when the colon sits at index 1 to 39. For example, a colon at
            // index 4 keeps only the text after it, while a colon at index 0 or beyond 39 leaves
            // the message whole.
            return idx > 0 && idx < 40 ? message.Substring(idx + 1) : message;
        }

        // 待确认的破坏性操作。
        private sealed class PendingConfirm
        {
            public string Label = "";
            public string Action = "";
            public string Range = "";
            public string Value = "";
            public string Feature = "";
            public string Arg = "";
            public string Condition = "";
        }

        // ---- 工具方法 ----

        // 最小 JSON 解析：只取一层 key→raw 字符串里的字段，不引第三方依赖。
        internal sealed class JsonValue
        {
            /// <summary>
            /// Values are kept as raw text: strings are unescaped, while arrays, objects, numbers
            /// and literals stay as written.
            /// </summary>
            private readonly Dictionary<string, string> _vals = new Dictionary<string, string>();
            private static JsonValue _empty;

            private JsonValue() { }

            // 简陋解析器：只解析一层；数组/对象值原样截出，由调用方再解析。
            public static JsonValue Parse(string json)
            {
                var jv = new JsonValue();
                // Null input and non-object input share one lazily created empty instance, on
                // which every Get returns "".
                if (json == null) return _empty ?? (_empty = new JsonValue());
                var t = json.Trim();
                if (t.Length < 2 || t[0] != '{' || t[t.Length - 1] != '}') return _empty ?? (_empty = new JsonValue());
                var body = t.Substring(1, t.Length - 2);
                var i = 0;
                while (i < body.Length)
                {
                    while (i < body.Length && (body[i] == ' ' || body[i] == ',' || body[i] == '\r' || body[i] == '\n')) i++;
                    if (i >= body.Length) break;
                    // The key ends at the next colon, and surrounding whitespace and quotes are
                    // trimmed from it.
                    var keyEnd = body.IndexOf(':', i);
                    if (keyEnd < 0) break;
                    var key = body.Substring(i, keyEnd - i).Trim().Trim('"');
                    var valStart = keyEnd + 1;
                    while (valStart < body.Length && body[valStart] == ' ') valStart++;
                    string val;
                    if (valStart < body.Length && body[valStart] == '"')
                    {
                        var q = valStart + 1;
                        while (q < body.Length && body[q] != '"')
                        {
                            // A backslash skips the following character, so an escaped quote does
                            // not end the string.
                            if (body[q] == '\\' && q + 1 < body.Length) q++;
                            q++;
                        }
                        val = Unescape(body.Substring(valStart + 1, q - valStart - 1));
                        // Parsing resumes just past the closing quote.
                        i = q + 1;
                    }
                    else if (valStart < body.Length && body[valStart] == '[')
                    {
                        // 数组值（如 toast.actions：[{...},{...}]）：括号配平整段截出来，后续再逐项解析
                        var depth = 0;
                        var inStr = false;
                        var q = valStart;
                        // Brackets are counted only outside strings. For example, in
                        // "a":[1,[2]],"b":1 the value of a is "[1,[2]]", brackets included.
                        while (q < body.Length)
                        {
                            var ch = body[q];
                            if (inStr)
                            {
                                if (ch == '\\') q++;
                                else if (ch == '"') inStr = false;
                            }
                            else if (ch == '"') inStr = true;
                            else if (ch == '[') depth++;
                            else if (ch == ']')
                            {
                                depth--;
                                if (depth == 0) { q++; break; }
                            }
                            q++;
                        }
                        // The bracketed text is kept whole and parsed again by the caller.
                        val = body.Substring(valStart, q - valStart).Trim();
                        i = q;
                    }
                    else if (valStart < body.Length && body[valStart] == '{')
                    {
                        // 对象值（如 event.data：{...}）：配平截出来，后续由调用方再 Parse
                        var depth = 0;
                        var inStr = false;
                        var q = valStart;
                        while (q < body.Length)
                        {
                            var ch = body[q];
                            if (inStr)
                            {
                                if (ch == '\\') q++;
                                else if (ch == '"') inStr = false;
                            }
                            else if (ch == '"') inStr = true;
                            else if (ch == '{') depth++;
                            else if (ch == '}')
                            {
                                depth--;
                                if (depth == 0) { q++; break; }
                            }
                            q++;
                        }
                        // As with arrays, the raw object text, braces included, is stored so that
                        // the caller can pass it back to Parse.
                        val = body.Substring(valStart, q - valStart).Trim();
                        i = q;
                    }
                    else
                    {
                        // Numbers, true, false and null run up to the next comma and are stored as
                        // trimmed text, e.g. "count": 3 stores "3".
                        var q = valStart;
                        while (q < body.Length && body[q] != ',') q++;
                        val = body.Substring(valStart, q - valStart).Trim();
                        i = q;
                    }
                    // A repeated key keeps its last value.
                    jv._vals[key] = val;
                }
                return jv;
            }

            private static string Unescape(string s)
            {
                return AiWriteValue.JsonUnescape(s);
            }

            /// <summary>
            /// A missing key and an empty string value both return "", so the two cases can't be
            /// told apart here.
            /// </summary>
            public string Get(string key) { return _vals.TryGetValue(key, out var v) ? v : ""; }
        }
    }
}
