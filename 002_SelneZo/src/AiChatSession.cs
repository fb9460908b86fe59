/*
 * Runs one AI conversation at a time and reports progress to a page through a push callback. Chat
 * checks the busy flag under _gate, copies the history and starts a background task. That task
 * streams the answer, records it, updates the saved history and finally pushes done,
 * quota_exhausted or error. Reset, OnClose and the task share _gate, _history and the current
 * CancellationTokenSource, so cancellation and history writes do not overlap. History is kept as
 * one JSON object per line so that LoadHistory can read it back line by line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 一个 AI 对话会话（商城页 / AI 窗口各一个）：经 AI 网关流式问答，历史存于
    /// %LOCALAPPDATA%\DratetraOffice\&lt;historyFileName&gt;，每轮写入 L0 聊天记录。
    /// 结果通过 pushJs(type, payloadJson) 推给页面的 window.__dratetraAi：
    /// start {chatId} · delta {chatId,text} · done {chatId,text} · error {chatId,message} ·
    /// quota {used,limit,error} · quota_exhausted {chatId,used,limit,message} · events {latest,events} · reset {}。
    /// 额度用尽（网关 429 quota_exhausted）时本轮直接结束，不重试、不换端点。
    /// </summary>
    internal sealed class AiChatSession
    {
        /// <summary>
        /// Page callback; a null one is replaced with a no-op, so Push never needs a null check.
        /// </summary>
        private readonly Action<string, string> _push;
        private readonly string _historyPath;
        private readonly object _gate = new object();
        private readonly List<ChatTurn> _history;
        /// <summary>
        /// Records each finished round; NewUserRound and ResetRound mark round boundaries.
        /// </summary>
        private readonly L0ChatRecorder _recorder = new L0ChatRecorder(null);
        /// <summary>
        /// Created on first use by Client and reused afterwards.
        /// </summary>
        private AiGatewayClient _client;
        private CancellationTokenSource _cts;
        /// <summary>
        /// True from the moment Chat accepts a question until its task finishes; any other Chat
        /// call in between gets an error push.
        /// </summary>
        private bool _busy;

        public AiChatSession(Action<string, string> pushJs, string historyFileName)
        {
            _push = pushJs ?? ((t, p) => { });
            _historyPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", historyFileName);
            _history = LoadHistory(_historyPath);
        }

        /// <summary>发起一轮对话；kind=="system" 为插件自动发起的跟进轮（不开新轮次）。上一轮未结束时拒绝。</summary>
        public void Chat(string query, string kind, string chatId)
        {
            chatId = chatId ?? "";
            if (string.IsNullOrWhiteSpace(query)) { Push("error", "{\"chatId\":" + JsonString(chatId) + ",\"message\":\"问题不能为空\"}"); return; }
            CancellationTokenSource cts;
            List<ChatTurn> history;
            lock (_gate)
            {
                if (_busy) { Push("error", "{\"chatId\":" + JsonString(chatId) + ",\"message\":\"上一条还在回答中，请稍候\"}"); return; }
                _busy = true;
                cts = _cts = new CancellationTokenSource();
                // The task works on a copy, so turns added later do not change the history sent
                // with this question.
                history = new List<ChatTurn>(_history);
            }
            // Only non-system calls start a new recorder round, so follow-up rounds stay attached
            // to the user's round.
            bool systemRound = kind == "system";
            if (!systemRound) _recorder.NewUserRound();
            // The install id is read once here, so the request and the recorder use the same
            // value.
            string installId = AppConfig.Load().InstallId;
            Push("start", "{\"chatId\":" + JsonString(chatId) + "}");
            Task.Run(async () =>
            {
                string answer = "", status = "ok", type, payload;
                try
                {
                    answer = await Client().ChatStreamAsync(query, history, systemRound, installId,
                        piece => Push("delta", "{\"chatId\":" + JsonString(chatId) + ",\"text\":" + JsonString(piece) + "}"), cts.Token).ConfigureAwait(false);
                    lock (_gate)
                    {
                        // The new turn is added, the list is replaced with TrimHistory's result
                        // and the file is saved, all under the lock.
                        _history.Add(new ChatTurn { User = query, Assistant = answer });
                        var trimmed = AiGatewayClient.TrimHistory(_history);
                        _history.Clear();
                        _history.AddRange(trimmed);
                        SaveHistoryLocked();
                    }
                    type = "done";
                    payload = "{\"chatId\":" + JsonString(chatId) + ",\"text\":" + JsonString(answer) + "}";
                }
                catch (AiQuotaExhaustedException qe)
                {
                    status = type = "quota_exhausted";
                    payload = "{\"chatId\":" + JsonString(chatId) + ",\"used\":" + qe.Used + ",\"limit\":" + qe.Limit
                        + ",\"message\":" + JsonString("今日 AI 额度已用完（" + qe.Used + "/" + qe.Limit + "），请明天再试") + "}";
                }
                catch (OperationCanceledException)
                {
                    // A cancelled round shows the page an error but is recorded with status
                    // "cancelled".
                    status = "cancelled";
                    type = "error";
                    payload = "{\"chatId\":" + JsonString(chatId) + ",\"message\":\"已停止\"}";
                }
                catch (Exception ex)
                {
                    status = type = "error";
                    ThisAddIn.SafeLog("AI chat FAIL " + ex.GetType().Name + ": " + ex.Message);
                    payload = "{\"chatId\":" + JsonString(chatId) + ",\"message\":" + JsonString("AI 服务暂时不可用：" + ex.Message) + "}";
                }
                // Recording failures are ignored so they cannot stop the result from being pushed.
                try { _recorder.AppendChat(kind ?? "", query, answer, status, chatId, installId); } catch { }
                // 先结束本轮再推送结果，页面收到后即可发下一问。
                lock (_gate) { _busy = false; if (ReferenceEquals(_cts, cts)) _cts = null; }
                // _cts no longer points to this source, so later Cancel calls made under the lock
                // cannot reach it after Dispose.
                cts.Dispose();
                Push(type, payload);
            });
        }

        /// <summary>查询今日额度并推送 quota。</summary>
        public void Quota()
        {
            Task.Run(async () =>
            {
                try
                {
                    // Runs in the background; on failure it only logs, and no quota message is
                    // pushed.
                    AiQuota q = await Client().GetQuotaAsync(AppConfig.Load().InstallId, CancellationToken.None).ConfigureAwait(false);
                    Push("quota", "{\"used\":" + q.Used + ",\"limit\":" + q.Limit + ",\"error\":" + (q.Error ? "true" : "false") + "}");
                }
                catch (Exception ex) { ThisAddIn.SafeLog("AI quota FAIL " + ex.GetType().Name + ": " + ex.Message); }
            });
        }

        /// <summary>推送 since 之后的表格行为事件（感知流）。</summary>
        public void Events(long since)
        {
            // Event items are joined verbatim into the array, so each must already be JSON text.
            var (latest, events) = PerceptionService.DrainEventsSince(since);
            Push("events", "{\"latest\":" + latest + ",\"events\":[" + string.Join(",", events) + "]}");
        }

        /// <summary>新对话：停止当前回答，清空历史与事件队列，结束当前轮次。</summary>
        public void Reset()
        {
            lock (_gate)
            {
                // Cancel only signals the running round; that round clears _busy itself when its
                // task ends.
                _cts?.Cancel();
                _history.Clear();
                SaveHistoryLocked();
            }
            PerceptionService.ResetEventQueue();
            _recorder.ResetRound();
            Push("reset", "{}");
        }

        /// <summary>窗口关闭：停止当前回答并保存历史。</summary>
        public void OnClose()
        {
            // Holding the lock means a finishing round cannot be adding a turn while the file is
            // written.
            lock (_gate)
            {
                _cts?.Cancel();
                SaveHistoryLocked();
            }
        }

        private AiGatewayClient Client()
        {
            lock (_gate)
            {
                // Config is read on the first call only; every later call returns the same client.
                if (_client == null)
                {
                    var cfg = ChatConfig.Load();
                    _client = new AiGatewayClient(new HttpClientHandler(), cfg.Url, cfg.UrlFallback, cfg.Model, cfg.Token);
                }
                return _client;
            }
        }

        private void Push(string type, string payloadJson)
        {
            // Errors from the page callback are logged and swallowed, so a closed page cannot
            // break a round.
            try { _push(type, payloadJson); } catch (Exception ex) { ThisAddIn.SafeLog("AI push FAIL " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Quotes and escapes a value; null becomes an empty JSON string.
        /// </summary>
        private static string JsonString(string s) => "\"" + JsonLite.Esc(s ?? "") + "\"";

        /// <summary>历史文件：JSON 数组，每行一个 {"user":…,"assistant":…}。</summary>
        private static List<ChatTurn> LoadHistory(string path)
        {
            var list = new List<ChatTurn>();
            try
            {
                if (!File.Exists(path)) return list;
                foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Each saved line looks like {"user":…,"assistant":…}, possibly with a
                    // trailing comma; the bracket lines fail the "{" test and are skipped.
                    string line = raw.Trim().TrimEnd(',');
                    if (!line.StartsWith("{", StringComparison.Ordinal)) continue;
                    // Lines missing either field are dropped, and a read error keeps the turns
                    // read before it.
                    if (JsonLite.TryGetString(line, "user", out string user) && JsonLite.TryGetString(line, "assistant", out string assistant))
                        list.Add(new ChatTurn { User = user, Assistant = assistant });
                }
            }
            catch (Exception ex) { ThisAddIn.SafeLog("AI history load FAIL " + ex.Message); }
            return AiGatewayClient.TrimHistory(list);
        }

        /// <summary>
        /// Callers must hold _gate; errors are logged, so a failed save never interrupts a round.
        /// </summary>
        private void SaveHistoryLocked()
        {
            try
            {
                var sb = new StringBuilder("[\n");
                for (int i = 0; i < _history.Count; i++)
                {
                    sb.Append("{\"user\":").Append(JsonString(_history[i].User)).Append(",\"assistant\":").Append(JsonString(_history[i].Assistant)).Append('}');
                    // The last object gets no trailing comma, which keeps the file a valid JSON
                    // array.
                    sb.Append(i < _history.Count - 1 ? ",\n" : "\n");
                }
                sb.Append("]\n");
                Directory.CreateDirectory(Path.GetDirectoryName(_historyPath));
                File.WriteAllText(_historyPath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { ThisAddIn.SafeLog("AI history save FAIL " + ex.Message); }
        }
    }
}
