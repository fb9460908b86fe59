/*
 * Connects a WebView2 mall page to Excel. HandleMessage parses each JSON message from the page and
 * dispatches it by its "type" field to catalog, module, account, AI-chat or worksheet handlers.
 * Results go back through PushState or PushJs, which hop onto the UI thread via RunOnUi before
 * calling ExecuteScriptAsync. PushStateCore rebuilds the whole onNative state from _catalog,
 * _notices, _localFiles and the ribbon category order on every push. Catalog loading fetches on a
 * thread-pool task and then applies the result on the UI thread. It tries the server first, then
 * the disk cache, then the installed modules.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dratetra.Core.Abstractions;
using Core = Dratetra.Core.Common;
using Ua = Dratetra.Core;
using Recipe = Dratetra.Core.Recipe;
using ServerModule = Dratetra.Core.Modules.ServerCatalogParser.ServerModule;
using Dratetra.Core.Modules;
using Dratetra.Core.Services;
using WF = System.Windows.Forms;

namespace SelneZo
{
    /// <summary>商城界面 H5 版：左宫格/右详情/加载更多 + SPARK 编辑/格式 AI。</summary>
    public sealed partial class MallFormV2 : Form
    {
        /// <summary>
        /// Clears the cell contents of target, then removes borders and auto-fits each target row
        /// that ends up empty. The snapshot operation is created before ClearContents, and its
        /// after-state is captured at the end, so the clear and the cleanup are recorded as one
        /// undo entry.
        /// </summary>
        internal static Core.FeatureResult RunClear(Range target)
        {
            var undo = AppAssembly.Undo;
            var op = new RangeSnapshotOperation("清空选区", target);
            target.ClearContents();
            try
            {
                var ws = target.Worksheet;
                // colEnd is the last column of the used range. For example, a UsedRange starting
                // at column 3 and spanning 4 columns gives colEnd = 6. The scan below still starts
                // at column 1.
                int colEnd = ws.UsedRange.Column + ws.UsedRange.Columns.Count - 1;
                for (int r = 1; r <= target.Rows.Count; r++)
                {
                    // Converts the 1-based row index within target into a sheet row number. For a
                    // target of B5:D7, r = 1 gives row 5.
                    var row = target.Rows[r, Type.Missing].Row;
                    bool allEmpty = true;
                    for (int c = 1; c <= colEnd; c++)
                    {
                        var cell = ws.Cells[row, c];
                        // The check covers columns 1..colEnd of the whole sheet row, not just
                        // target. A cleared row keeps its borders if a cell outside target still
                        // holds a non-empty value.
                        if (cell.Value2 != null && cell.Value2.ToString() != "") { allEmpty = false; break; }
                    }
                    if (allEmpty)
                    {
                        // Borders are reset only on target's own part of the row, not on the
                        // entire sheet row.
                        var rowSel = target.Rows[r, Type.Missing];
                        foreach (XlBordersIndex bi in new[] { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop,
                            XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight,
                            XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal })
                        {
                            // Each border edge is reset in its own try, so one failing edge does
                            // not stop the others.
                            try { rowSel.Borders[bi].LineStyle = XlLineStyle.xlLineStyleNone; } catch { }
                        }
                        try { ((dynamic)rowSel).AutoFit(); } catch { }
                    }
                }
            }
            catch { }
            // Reached even when the formatting pass threw and its exception was swallowed, so the
            // undo entry is still recorded after contents were cleared.
            undo.Record(op.CaptureAfter());
            return Core.FeatureResult.Ok("", 0, 0);
        }

        /// <summary>
        /// Answers a queryCell/queryRange request by reading the cells and sending a receipt
        /// through push with kind "ok", or a failure message with kind "error". queryCell accepts
        /// exactly one cell.
        /// </summary>
        private static void RunQuery(string action, string range, Action<string, string> push)
        {
            try
            {
                if (string.IsNullOrEmpty(range)) { push("执行失败：查询需要指定范围", "error"); return; }
                Dratetra.Core.Recipe.A1Range requested;
                try { requested = Recipe.A1Range.Parse(range); }
                catch (Core.DratetraException e) { push("执行失败：" + e.Message, "error"); return; }
                if (action == "queryCell" && (requested.FirstRow != requested.LastRow || requested.FirstCol != requested.LastCol)) { push("执行失败：queryCell 只支持单格（如 A1），多格查询请用 queryRange", "error"); return; }
                // The snapshot serves only as a precheck. An empty result means there is nothing
                // to read, and a result starting with the failure prefix is forwarded unchanged.
                string snap = PerceptionService.ReadRangeSnapshot(range);
                if (snap.Length == 0) { push("执行失败：当前没有选中任何数据，无法查询", "error"); return; }
                if (snap.StartsWith("执行失败：")) { push(snap, "error"); return; }
                int askedRows = requested.LastRow - requested.FirstRow + 1, askedCols = requested.LastCol - requested.FirstCol + 1;
                // Caps the read at 5000 rows, 200 columns and 20000 cells. For A1:Z10000, capR =
                // 5000 and capC = 26. Since 5000 × 26 exceeds 20000, capC becomes 20000 / 5000 =
                // 4, giving A1:D5000. The Math.Max keeps at least one column.
                int capR = Math.Min(askedRows, 5000), capC = Math.Min(askedCols, 200);
                if (capR * (long)capC > 20000) capC = Math.Max(1, 20000 / capR);
                // Only the capped address is read; the original range string is used just in
                // messages.
                string capAddr = new Dratetra.Core.Recipe.A1Range(requested.FirstRow, requested.FirstRow + capR - 1, requested.FirstCol, requested.FirstCol + capC - 1).ToString();
                var rng = Globals.ThisAddIn.App.Range[capAddr, Type.Missing];
                if (rng == null) { push("执行失败：找不到选区 " + range, "error"); return; }
                object[,] data = ReadRangeValues(rng);
                string receipt = Recipe.ReceiptText.BuildQueryReceipt(capAddr, data.GetLength(0), data.GetLength(1), data);
                // A truncation note is appended whenever either dimension was cut, naming both the
                // requested and the capped address.
                push(capR < askedRows || capC < askedCols
                    ? receipt + "\n（原请求 " + range + " 超出查询上限 5000 行 × 200 列 / 20000 格，已截断为 " + capAddr + "）"
                    : receipt, "ok");
            }
            catch (Exception e) { push("执行失败：" + TrimError(e.Message), "error"); }
        }

        internal static string AssemblyDir()
        {
            // 用 CodeBase（file:///），不要用 Assembly.Location——VSTO 打包的 add-in 里 Location 会是空串或指向 Temp 影子目录
            try { string cb = typeof(MallFormV2).Assembly.CodeBase; if (!string.IsNullOrEmpty(cb) && cb.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return Path.GetDirectoryName(new Uri(cb).LocalPath); } catch { }
            // Falls back to Location, then to the AppDomain base directory, when CodeBase is
            // unavailable or is not a file: URI.
            string loc = typeof(MallFormV2).Assembly.Location;
            if (!string.IsNullOrEmpty(loc)) return Path.GetDirectoryName(loc);
            return AppDomain.CurrentDomain.BaseDirectory;
        }


        /// <summary>
        /// Unknown type values fall through and are ignored. Any exception, including a JSON parse
        /// failure, is logged together with the type and at most the first 200 characters of the
        /// raw message.
        /// </summary>
        private void HandleMessage(string json)
        {
            // Declared outside the try so the catch can still log which message type failed.
            string type = "";
            try
            {
                var msg = JsonValue.Parse(json);
                type = msg.Get("type");
                if (type == "loadCatalog") { LoadCatalogAsync(); return; }
                if (type == "download") { DownloadModuleAsync(msg.Get("name"), msg.Get("file"), msg.Get("sha")); return; }
                if (type == "updateAll") { UpdateAllModulesAsync(); return; }
                if (type == "run") { RunModule(msg.Get("path")); return; }
                if (type == "uninstall") { UninstallModule(msg.Get("name"), msg.Get("path")); return; }
                if (type == "openWebsite") { OpenWebsite(); return; }
                if (type == "login") { Login(msg.Get("email"), msg.Get("password")); return; }
                if (type == "logout") { Logout(); return; }
                if (type == "account") { ShowAccount(); return; }
                if (type == "getManual") { GetManualAsync(msg.Get("file")); return; }
                if (type == "execAction")
                {
                    string feat = msg.Get("feature"); string arg = msg.Get("arg");
                    // For the "fmt" action, an empty feature falls back to the "what" field and an
                    // empty arg falls back to "color".
                    if (msg.Get("action") == "fmt") { if (string.IsNullOrEmpty(feat)) feat = msg.Get("what"); if (string.IsNullOrEmpty(arg)) arg = msg.Get("color"); }
                    ThisAddIn.SafeLog("AI execAction msg action=" + msg.Get("action") + " confirm=" + msg.Get("confirm") + " actionId=[" + msg.Get("actionId") + "]");
                    // Only the exact string "1" counts as confirmed. PushState is passed as the
                    // callback, so results return to the page as state updates.
                    Execute(msg.Get("action"), msg.Get("range"), msg.Get("value"), feat, arg, msg.Get("condition"), msg.Get("confirm") == "1", PushState, msg.Get("actionId")); return;
                }
                if (type == "cancelDestructive") { CancelDestructive(PushState, msg.Get("actionId")); return; }
                // Selection and overview reads are queued onto the UI thread, unlike "habits"
                // below, which runs on a thread-pool task.
                if (type == "readSelection") { RunOnUi(() => PushState(PerceptionService.ReadSelectionSnapshot(), "selection")); return; }
                if (type == "sheetOverview") { RunOnUi(() => PushState(PerceptionService.SheetOverview(), "overview")); return; }
                // SPARK 习惯：后台线程读账本
                if (type == "habits") { Task.Run(() => PushState(OperationLedger.HabitsSummary(), "habits")); return; }
                if (type == "openAi") { RunOnUi(() => AifForm.ShowExpanded()); return; }
                // When _chat is null these AI messages do nothing. Only ai-chat catches its own
                // exceptions; the others fall through to the outer catch.
                if (type == "ai-chat") { try { _chat?.Chat(msg.Get("query"), msg.Get("kind"), msg.Get("chatId")); } catch (Exception ex) { ThisAddIn.SafeLog("AI-CHAT EX: " + ex); } return; }
                if (type == "ai-quota") { _chat?.Quota(); return; }
                // A missing or non-numeric "since" is treated as 0.
                if (type == "ai-events") { _chat?.Events(long.TryParse(msg.Get("since"), out long s) ? s : 0); return; }
                if (type == "ai-reset") { _chat?.Reset(); return; }
                // JS 端可主动发 ai-log 让 C# 落日志, 方便诊断 WebView 行为
                if (type == "ai-log") { ThisAddIn.SafeLog("JSLOG " + msg.Get("msg")); return; }
            }
            catch (Exception e) { ThisAddIn.SafeLog("MSG EX " + e.GetType().Name + ": " + e.Message + " type=" + type + " json=" + (json == null ? "null" : json.Substring(0, Math.Min(json.Length, 200)))); }
        }

        /// <summary>PushState may be called from background Tasks; marshal the actual
        /// ExecuteScriptAsync onto the UI thread. We capture statusText / statusKind as the onNative payload.</summary>
        private void PushState(string statusText, string statusKind)
        {
            RunOnUi(() => PushStateCore(statusText, statusKind));
        }

        /// <summary>SPARK+AI 宿主桥：直接派发 window.__dratetraAi(type,payload)。</summary>
        private void PushJs(string type, string payloadJson)
        {
            // type is quoted via Js, but payloadJson is spliced in raw and must already be a valid
            // JavaScript expression; null becomes the literal null. The && guard makes the call a
            // no-op when the page has not defined the handler.
            RunOnUi(() =>
            {
                // Does nothing until WebView2 has finished initializing.
                if (_web.CoreWebView2 == null) return;
                string script = "window.__dratetraAi&&window.__dratetraAi(" + Js(type) + "," + (payloadJson ?? "null") + ")";
                try { _web.CoreWebView2.ExecuteScriptAsync(script); }
                catch { }
            });
        }

        /// <summary>
        /// Off the UI thread, BeginInvoke queues the work and returns without waiting, so callers
        /// cannot rely on it having run. On the UI thread, the action runs inline.
        /// </summary>
        private void RunOnUi(System.Action action)
        {
            try
            {
                if (InvokeRequired) { BeginInvoke(new System.Action(() => RunSafely(action))); return; }
                RunSafely(action);
            }
            catch (Exception e) { ThisAddIn.SafeLog("MALL RunOnUi dispatch FAIL " + e.GetType().Name + ": " + e.Message); }
        }

        private void RunSafely(System.Action action)
        {
            try { action(); }
            catch (Exception ex) { ThisAddIn.SafeLog("MALL RunOnUi action FAIL " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Sends the full catalog, notices, local files, categories and status in a single onNative
        /// call, so the page always receives complete state rather than deltas.
        /// </summary>
        private void PushStateCore(string statusText, string statusKind)
        {
            if (_web.CoreWebView2 == null) return;

            var sb = new StringBuilder();
            sb.Append("onNative({type:'state',catalog:[");
            for (int i = 0; i < _catalog.Count; i++)
            {
                var m = _catalog[i];
                if (i > 0) sb.Append(',');
                bool stale = false;
                // Staleness is computed only for modules with a file name that is present locally;
                // all others report stale:false.
                if (!string.IsNullOrEmpty(m.File) && LocalHasFile(m.File))
                    stale = ModuleUpdateCheck.NeedsUpdate(InstalledHashOf(m.File), m.Sha256);
                sb.Append("{id:").Append(Js(m.Id)).Append(",name:").Append(Js(m.Name)).Append(",desc:").Append(Js(m.Desc))
                  .Append(",file:").Append(Js(m.File)).Append(",sha256:").Append(Js(m.Sha256)).Append(",size:").Append(Js(m.Size))
                  .Append(",category:").Append(Js(m.Category)).Append(",badge:").Append(Js(m.Badge)).Append(",manual:").Append(Js(m.Manual))
                  .Append(",stale:").Append(stale ? "true" : "false")
                  .Append('}');
            }
            sb.Append("],notices:[");
            for (int i = 0; i < _notices.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Js(_notices[i])); }
            sb.Append("],local:[");
            for (int i = 0; i < _localFiles.Count; i++) { if (i > 0) sb.Append(','); sb.Append(Js(_localFiles[i])); }
            sb.Append("],cats:[");
            string[] allCats = DratetraRibbon.CategoryOrder;
            for (int i = 0; i < allCats.Length; i++) { if (i > 0) sb.Append(','); sb.Append(Js(allCats[i])); }
            sb.Append("],status:{text:").Append(Js(statusText)).Append(",kind:").Append(Js(statusKind)).Append("}})");

            // The script call is not awaited, and its failures are ignored.
            try { _web.CoreWebView2.ExecuteScriptAsync(sb.ToString()); } catch { }
        }

        /// <summary>
        /// Produces a single-quoted JavaScript string literal, with null becoming ''. Backslashes
        /// are escaped first so the escapes added afterward are not doubled. CR is dropped and LF
        /// becomes \n, so "it's\r\nok" becomes 'it\'s\nok'.
        /// </summary>
        internal static string Js(string s)
        {
            if (s == null) return "''";
            return "'" + s.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n") + "'";
        }

        // ============ 目录 / 下载 / 运行 ============

        private void LoadCatalogAsync()
        {
            // The configured URL is read on the calling thread with a trailing slash removed.
            // Fetching happens on a thread-pool task, and applying the result happens on the UI
            // thread. A null result selects the installed-module catalog instead.
            string mall = AppConfig.Load().MallServerUrl.Trim().TrimEnd('/');
            Task.Run(() =>
            {
                var server = TryFetchServerCatalog(mall);
                RunOnUi(() => {
                    if (server != null) ApplyServerCatalog(server);
                    else LoadLocalCatalog();
                });
            });
        }

        /// <summary>
        /// Blocking waits are used because this runs on a background task. An empty URL, an empty
        /// parse or any exception all fall back to the disk cache. A successful non-empty fetch is
        /// saved to disk before returning.
        /// </summary>
        private List<ServerModule> TryFetchServerCatalog(string mall)
        {
            if (mall.Length == 0) return TryLoadDiskCatalog();
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var resp = http.GetAsync(mall + "/catalog.txt").GetAwaiter().GetResult())
                {
                    resp.EnsureSuccessStatusCode();
                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var list = ServerCatalogParser.Parse(text);
                    if (list.Count == 0) { ThisAddIn.SafeLog("SERVER CATALOG EMPTY -> fallback"); return TryLoadDiskCatalog(); }
                    CatalogDiskCache.Save(text, CatalogDiskCache.DefaultPath());
                    return list;
                }
            }
            catch (Exception e) { ThisAddIn.SafeLog("SERVER CATALOG FAIL " + e.GetType().Name + ": " + e.Message); return TryLoadDiskCatalog(); }
        }

        /// <summary>
        /// Returns null when there is no cache, the cache parses to nothing, or reading fails. The
        /// caller treats null as "use the installed modules".
        /// </summary>
        private static List<ServerModule> TryLoadDiskCatalog()
        {
            try
            {
                string disk;
                if (!CatalogDiskCache.TryLoad(CatalogDiskCache.DefaultPath(), out disk)) return null;
                var list = ServerCatalogParser.Parse(disk);
                if (list.Count == 0) return null;
                ThisAddIn.SafeLog("CATALOG CACHE FALLBACK count=" + list.Count);
                return list;
            }
            catch { return null; }
        }

        /// <summary>
        /// Copies every server entry into a fresh ServerModule before storing it. The untouched
        /// server list is handed to CatalogCache.
        /// </summary>
        private void ApplyServerCatalog(List<ServerModule> server)
        {
            _catalog.Clear();
            foreach (var m in server)
                _catalog.Add(new ServerModule { Id = m.Id, Name = m.Name, Desc = m.Desc, File = m.File, Sha256 = m.Sha256, Size = m.Size, Category = m.Category, Badge = m.Badge, Manual = m.Manual, License = m.License, Features = m.Features });
            RefreshLocalFiles();
            CatalogCache.Set(server);
            // The count of "定制插件" entries is used only in the log line.
            int diy = 0; foreach (var m in _catalog) if (m.Category == "定制插件") diy++;
            ThisAddIn.SafeLog("SERVER CATALOG LOADED count=" + _catalog.Count + " diy=" + diy + " url=" + AppConfig.Load().MallServerUrl.Trim());
            PushState("服务器目录已加载 · 共 " + _catalog.Count + " 个功能", "ok");
        }

        /// <summary>
        /// Builds catalog entries from the installed modules. Each entry gets file name ModuleId +
        /// ".enc", empty hash and size, and the category "已下载" when the module has none.
        /// </summary>
        private void LoadLocalCatalog()
        {
            try
            {
                _catalog.Clear();
                var mods = ModuleLoader.LoadInstalled(ModulesDir, VstoModuleHost.RegistryPath);
                foreach (var m in mods)
                    _catalog.Add(new ServerModule { Id = m.ModuleId, Name = m.DisplayName, Desc = "商城模块 · 已下载", File = m.ModuleId + ".enc", Sha256 = "", Size = "", Category = string.IsNullOrEmpty(m.Category) ? "已下载" : m.Category, Badge = "已下载" });
                RefreshLocalFiles();
                int diy = 0; foreach (var m in _catalog) if (m.Category == "定制插件") diy++;
                ThisAddIn.SafeLog("CATALOG BUILT count=" + _catalog.Count + " diy=" + diy);
                PushState("已下载功能 · 共 " + _catalog.Count + " 个", "ok");
            }
            catch (Exception e)
            {
                // _catalog was cleared before the failure, so the page may be left with an empty
                // or partial catalog along with the error status.
                ThisAddIn.SafeLog("LOADCATALOG FAIL " + e);
                PushState("加载失败（" + TrimError(e.ToString()) + "）", "error");
            }
        }
    }
}
