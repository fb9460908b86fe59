/*
 * Hosts a local HTML storefront in one WebView2 window kept centred over the Excel window, and
 * runs actions that an AI chat requests against Excel ranges. ShowSingleton creates the form or
 * brings back the existing one. On Load, a timer starts re-fitting the form to the host rectangle,
 * then InitAsync preloads the WebView2 loader, creates or reuses a shared environment, and
 * navigates to mall/index.html, sending page messages to HandleMessage. Execute is static and
 * reports each outcome through a push callback that takes a text and a status tag such as ok,
 * error, busy, confirm or confirmId. Destructive actions are parked in a static map under an id
 * and run only when a later call arrives with confirmed set; CancelDestructive removes the entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Modules;
using Dratetra.Core.Recipe;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>商城窗口：WebView2 加载本地 mall 页面，通过 WebMessage 桥接消息。</summary>
    public sealed partial class MallFormV2 : Form
    {
        /// <summary>
        /// The single live instance; ShowSingleton reuses it until it is disposed and then replaces
        /// it.
        /// </summary>
        private static MallFormV2 _open;
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        private readonly List<ServerCatalogParser.ServerModule> _catalog = new List<ServerCatalogParser.ServerModule>();
        private readonly List<string> _notices = new List<string>
            { "联系客服：微信 demo_service01 / demo_service02 ｜ QQ 100000001 ｜ QQ群 100000002" };
        private readonly List<string> _localFiles = new List<string>();
        private readonly HashSet<string> _downloading = new HashSet<string>();
        private readonly Dictionary<string, string> _installedHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private AiChatSession _chat;
        /// <summary>
        /// Drives FollowHost every 80 ms, starting from Load and stopping when the form closes.
        /// </summary>
        private readonly Timer _follow = new Timer { Interval = 80 };
        private Rectangle _lastHost = Rectangle.Empty;
        private bool _updatingAll;
        /// <summary>
        /// Counts consecutive ticks on which the host rectangle could not be read; the form hides
        /// on the third, and one good read resets the count.
        /// </summary>
        private int _invalidTicks;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibrary")]
        private static extern IntPtr LoadLibrary(string path);

        /// <summary>LoadLibrary where kernel32 exists; elsewhere (Mono on Linux) there is no loader to preload.</summary>
        internal static IntPtr TryLoadLibrary(string path)
        {
            // Returns the module handle, or zero when the load fails or kernel32 is absent;
            // InitAsync only logs whether it was zero.
            try { return LoadLibrary(path); }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return IntPtr.Zero; }
        }

        /// <summary>
        /// Created by the first InitAsync and reused by every later window, so all of them share
        /// one user data folder and the options chosen at that first creation.
        /// </summary>
        internal static CoreWebView2Environment SharedEnv;

        /// <summary>
        /// Destructive requests awaiting confirmation, keyed by the caller's action id or a
        /// generated eight-character id; static, so an entry outlives the call that registered it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, PendingConfirm> PendingConfirms;

        static MallFormV2()
        {
            PendingConfirms = new ConcurrentDictionary<string, PendingConfirm>();
            // Any request for an assembly simply named Dratetra.Core binds to the already loaded
            // assembly that defines IDratetraModule, whatever version was asked for; every other
            // name returns null and falls through to normal resolution.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                if (new AssemblyName(args.Name).Name != "Dratetra.Core") return null;
                return typeof(IDratetraModule).Assembly;
            };
        }

        private MallFormV2()
        {
            Text = "无忧办公商城";
            Width = 960; Height = 640;
            MinimumSize = new Size(640, 460);
            // Manual placement because FollowHost sets Bounds itself on every host change.
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            _web.DefaultBackgroundColor = ColorTranslator.FromHtml("#F2EFE3");
            Controls.Add(_web);
            _follow.Tick += (s, e) => FollowHost();
            FormClosed += (s, e) => { _follow.Stop(); };
            // FollowHost runs once before the timer starts so the first paint is already placed
            // over Excel; InitAsync is awaited last, so the window can appear before the browser
            // is ready.
            Load += async (s, e) => { FollowHost(); _follow.Start(); await InitAsync(); };
        }

        private void FollowHost()
        {
            if (IsDisposed) return;
            Rectangle host;
            // A failed read hides the window only after three ticks in a row, so a single failed
            // read does not make it flicker.
            if (!AifForm.TryGetHostRect(out host)) { if (++_invalidTicks >= 3 && Visible) Visible = false; return; }
            _invalidTicks = 0;
            if (!Visible) Visible = true;
            // Returns early when the host has not moved, so a form the user moved stays put until
            // Excel's window changes.
            if (host == _lastHost) return;
            _lastHost = host;
            // The minimum size leaves a 16-pixel margin on each side of the host but stays between
            // 360x260 and 640x460; for an 800-pixel-wide host, 800 - 32 = 768 is capped to 640.
            MinimumSize = new Size(Math.Min(640, Math.Max(360, host.Width - 32)),
                                   Math.Min(460, Math.Max(260, host.Height - 32)));
            // Width is three quarters of the host, at most 1280, raised to the minimum and capped
            // at host minus 32. For a 1600x900 host: w = 1200 and h = 675, placed 200 in from the
            // left and 112 down from the top. For a 500-wide host the minimum is 468, so 375 is
            // raised to 468.
            int w = Math.Min(host.Width * 3 / 4, 1280);
            w = Math.Max(w, MinimumSize.Width);
            w = Math.Min(w, Math.Max(host.Width - 32, MinimumSize.Width));
            int h = Math.Min(host.Height * 3 / 4, 800);
            h = Math.Max(h, MinimumSize.Height);
            h = Math.Min(h, Math.Max(host.Height - 32, MinimumSize.Height));
            Rectangle target = new Rectangle(host.Left + (host.Width - w) / 2, host.Top + (host.Height - h) / 2, w, h);
            if (Bounds != target) Bounds = target;
        }

        public static void ShowSingleton()
        {
            // Reopening reuses the existing form and only unhides and activates it, so page state
            // and the browser are kept.
            if (_open != null && !_open.IsDisposed)
            {
                if (!_open.Visible) _open.Visible = true;
                _open.Activate();
                return;
            }
            _open = new MallFormV2();
            // Owned by Excel's main window through a NativeWindow wrapper, so it stays in front of
            // Excel; when Hwnd is zero the form is shown without an owner.
            IntPtr hwnd = (IntPtr)Globals.ThisAddIn.App.Hwnd;
            if (hwnd != IntPtr.Zero)
            {
                NativeWindow owner = new NativeWindow();
                owner.AssignHandle(hwnd);
                _open.Show(owner);
            }
            else _open.Show();
        }

        private async Task InitAsync()
        {
            // Collects loader and path details so the failure log and telemetry below can show how
            // far initialisation got.
            string log = ""; // WebView2 初始化诊断
            try
            {
                string baseDir = AssemblyDir();
                string loaderSubdir = Environment.Is64BitProcess ? "WebView2Loader64" : "WebView2Loader32";
                string loaderDll = Path.Combine(baseDir, loaderSubdir, "WebView2Loader.dll");
                // Loading the loader from the add-in's own bitness-specific folder means the
                // process already has that copy loaded when WebView2 needs it; a zero handle is
                // logged but does not stop initialisation.
                IntPtr libHandle = TryLoadLibrary(loaderDll);
                log = "baseDir=" + baseDir + " is64=" + Environment.Is64BitProcess
                    + " loader=" + loaderDll + " handle=" + (libHandle == IntPtr.Zero ? "0" : "ok");
                // Uses the fixed folder only if its parent directory already exists, otherwise a
                // folder under the user's local application data.
                string userDataFolder = Directory.Exists(@"C:\DratetraOffice")
                    ? @"C:\DratetraOffice\WebView2"
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "WebView2");
                // When the variable is exactly "1", the browser exposes a remote debugging port
                // for automated tests.
                if (Environment.GetEnvironmentVariable("DRATETRA_E2E") == "1")
                {
                    // E2E 模式：开启远程调试端口
                    var e2eOptions = new CoreWebView2EnvironmentOptions("--remote-debugging-port=9223");
                    // Options apply only on the call that creates SharedEnv; once it exists, later
                    // windows reuse it whatever the variable says.
                    var env = SharedEnv ?? (SharedEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder, e2eOptions));
                    await _web.EnsureCoreWebView2Async(env);
                }
                else
                {
                    var env = SharedEnv ?? (SharedEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder, null));
                    await _web.EnsureCoreWebView2Async(env);
                }
                // The chat session sends its replies into the page through PushJs and keeps its
                // history in the named file.
                _chat = new AiChatSession(PushJs, "ai-history-mall.json");
                // Settings, handlers and navigation run on the UI thread after the awaits, because
                // the CoreWebView2 object is used from that thread.
                RunOnUi(() =>
                {
                    _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    // Pages that try to open a new window are handed to UrlLauncher instead;
                    // Handled stops WebView2 from opening its own popup.
                    _web.CoreWebView2.NewWindowRequested += (s, e) => { UrlLauncher.Open(e.Uri, "mall.newwindow"); e.Handled = true; };
                    _web.CoreWebView2.WebMessageReceived += (s, e) => HandleMessage(e.WebMessageAsJson);
                    // The version query string changes with each product version, so the browser
                    // does not reuse a cached copy of the page after an upgrade.
                    _web.CoreWebView2.Navigate(new Uri(Path.Combine(baseDir, "mall", "index.html")).AbsoluteUri + "?v=" + VersionInfo.ProductVersion);
                });
            }
            catch (Exception ex)
            {
                ThisAddIn.SafeLog("MALL webview init FAIL " + log + " | " + ex.GetType().Name + ": " + ex.Message);
                // Telemetry is wrapped separately so a failure to track cannot stop the error
                // dialog from showing.
                try { ThisAddIn.Telemetry.Track(new Dratetra.Core.Services.TrackedEvent { Type = "err", Op = "mall.open", Result = "fail",
                    Error = new Dratetra.Core.Services.ErrorInfo { Type = ex.GetType().Name, Message = ex.Message + " | " + log } });
                } catch { }
                StyledDialog.Info(this, "商城界面启动失败", TrimError(ex.Message) + "。请确认 WebView2 运行时已安装（安装包三件套会自带）。");
            }
        }
        internal static string ModulesDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "modules");

        /// <summary>AI 执行动作，结果经 push 回传。</summary>
        internal static void Execute(string action, string range, string value, string feature, string arg, string condition, bool confirmed, Action<string, string> push, string actionId = null)
        {
            // Logs every request, including unconfirmed destructive ones, before any checks run.
            ThisAddIn.SafeLog("AI exec enter action=" + action + " range=" + range + " value=" + value + " feature=" + feature + " arg=" + arg + " condition=" + condition + " confirmed=" + confirmed);
            try {
            Microsoft.Office.Interop.Excel.Application app = Globals.ThisAddIn.App;
            // An empty range is passed as null to the snapshot reader; an empty snapshot is
            // reported as no selection rather than as an error.
            if (action == "read") { string snap = PerceptionService.ReadRangeSnapshot(string.IsNullOrEmpty(range) ? null : range); push(string.IsNullOrEmpty(snap) ? "当前没有选中任何数据" : "当前选区内容：\n" + snap, "ok"); return; }
            // 查询类只读——放在单元格编辑检查之前，编辑态下也可执行
            if (action == "queryCell" || action == "queryRange") { RunQuery(action, range, push); return; }
            // Checks after the read and query paths, so read-only actions still work while a cell
            // is being edited. The write paths below are blocked while Excel is not interactive or a
            // cell is in edit mode.
            if (Globals.ThisAddIn.CellBeingEdited) { push("当前有单元格正在编辑中，请先按回车或 Esc 再执行", "busy"); return; }
            // The ledger summary is returned only after the edit-mode check above.
            if (action == "ledger") { push(OperationLedger.Summary(), "ok"); return; }
            // The format snapshot is read on a background task and pushed from that thread;
            // Execute returns before the result arrives.
            if (action == "read_format") { if (string.IsNullOrEmpty(range)) { push("执行失败：格式读取需要指定范围", "error"); return; } Task.Run(() => push(PerceptionService.ReadFormatSnapshot(range), "ok")); return; }
            // Addresses longer than 60 characters are rejected before Excel parses them.
            if (string.IsNullOrEmpty(range) || range.Length > 60) { push("执行失败：选区地址无效", "error"); return; }
            Microsoft.Office.Interop.Excel.Range target = app.Range[range];
            if (target == null) { push("执行失败：找不到选区 " + range, "error"); return; }
            // Caps the action at 100,000 cells; a full column, for example, is refused here.
            if (target.Cells.Count > 100000) { push("执行失败：选区过大（" + target.Cells.Count + " 格，上限 10 万），请缩小范围", "error"); return; }
            // 工作表锁：动作的目标必须是当前选区所在表，不一致时拦截并要求先切表。
            try {
                Microsoft.Office.Interop.Excel.Range sel = app.Selection as Microsoft.Office.Interop.Excel.Range;
                // Sheets are compared by exact name, and the action is blocked only when both the
                // selection's sheet and the target's sheet can be read.
                if (sel != null && sel.Worksheet != null && target.Worksheet != null
                    && !string.Equals(sel.Worksheet.Name, target.Worksheet.Name, StringComparison.Ordinal)) {
                    push("执行失败：动作范围在「" + target.Worksheet.Name + "」表，而当前选区在「" + sel.Worksheet.Name
                        + "」表——请先切换到目标表再执行", "error");
                    return;
                }
            } catch { /* 取表名失败不拦，沿用原行为 */ }
            if (action == "fmt" && !string.IsNullOrEmpty(condition)) {
                // 结构操作 sort/dedup/split 不支持按条件执行
                if (feature == "sort" || feature == "dedup" || feature == "split") { push("执行失败：结构操作「" + feature + "」不支持 condition 条件执行（请去掉 condition）", "error"); return; }
            }
            // A null feature is treated as empty, so a destructive action is decided by the action
            // name alone.
            if (IsDestructive(action, feature ?? "")) {
                if (!confirmed) {
                    // 登记待确认动作，把确认口令推回前端
                    string confirmId = string.IsNullOrEmpty(actionId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : actionId;
                    string label = action == "clear" ? "清空选区内容" : (feature ?? action);
                    PendingConfirms[confirmId] = new PendingConfirm { Label = label, Action = action, Range = range, Value = value, Feature = feature, Arg = arg, Condition = condition };
                    // The id is pushed first with the confirmId tag, so the page can attach it to
                    // its confirm and cancel buttons before the prompt text arrives.
                    push(confirmId, "confirmId");
                    push("需确认：AI 请求执行【" + label + "】" + range + "——此操作会修改或删除数据，请在聊天窗口点击「确认执行」或「取消」", "confirm");
                    return;
                }
                PendingConfirm pend;
                // On confirmation, the stored request replaces every argument and the target is
                // resolved again, so the parked request runs, not whatever the confirming call
                // carried.
                if (!string.IsNullOrEmpty(actionId) && PendingConfirms.TryRemove(actionId, out pend)) {
                    action = pend.Action; range = pend.Range; value = pend.Value; feature = pend.Feature; arg = pend.Arg; condition = pend.Condition;
                    target = app.Range[range];
                }
            }
            if (action == "fmt") {
                // 按条件执行
                if (!string.IsNullOrEmpty(condition)) { RunFmtByCondition(target, range, feature ?? "", arg, condition, push); return; }
                try { RunFmtDirect(target, range, feature ?? "", arg, push); }
                catch (Exception ex) { push("执行失败：" + TrimError(ex.Message), "error"); }
            } else if (action == "feature") {
                // 通用功能直达：按 Feature 走模块路由层
                VstoModuleHost host = VstoModuleHost.TryCreate();
                if (host == null) { push("执行失败：未检测到活动表格。", "error"); return; }
                // The feature id is set on the host before routing, so the invoked module can see
                // which feature started it.
                host.InvokedFeatureId = feature ?? "";
                ModuleRunResult fres = FeatureRouter.Execute(feature ?? "", host, VstoModuleHost.ModulesDir, VstoModuleHost.RegistryPath);
                ThisAddIn.SafeLog("AI feature exec " + feature + " -> " + (fres.Success ? "OK" : "FAIL " + fres.Message));
                if (!fres.Success) { push("执行失败：" + TrimError(fres.Message), "error"); return; }
                push("已执行「" + feature + "」", "ok");
            } else if (action == "write_value") {
                // Built before the write, so it holds the cells' earlier state; CaptureAfter below
                // completes it and pushes it to the undo stack.
                var writeOp = new RangeSnapshotOperation("AI 写入", target);
                FeatureResult wr = RunWriteValue(target, value ?? "", out Microsoft.Office.Interop.Excel.Range wroteRange);
                // The ledger records the attempt even when the write is blocked.
                OperationLedger.Record("write_value", "", range, value ?? "", wr.Message);
                if (wr.Status == FeatureStatus.Blocked) { push("执行失败：" + wr.Message, "error"); return; }
                // 签收回执：值 + 实际写入位置（写入后取单格 Value2 / 范围预览）
                string actualPreview = "", actualFmt = ""; bool actualFormula = false;
                try {
                    // A single-cell target also reports its number format and whether it now holds
                    // a formula; larger targets get a range preview instead.
                    if (target.Cells.Count == 1) { actualPreview = ((object)target.Value2)?.ToString() ?? ""; actualFmt = target.NumberFormat as string ?? ""; actualFormula = (target.HasFormula as bool?) == true; }
                    else actualPreview = BuildRangePreview(target);
                } catch { }
                // Polish is applied to the range that was actually written, and any failure there
                // is ignored so the receipt is still sent.
                try { ApplyAutoPolish(wroteRange); } catch { }
                AppAssembly.Undo.Record(writeOp.CaptureAfter());
                // A cell-by-cell write reports its own message as the written value instead of the
                // raw input.
                string originalWrittenValue = wr.Message.StartsWith("逐格写入") ? wr.Message : (value ?? "");
                push(ReceiptText.BuildWriteReceipt(range, originalWrittenValue, actualPreview, actualFmt, actualFormula), "ok");
            } else if (action == "clear") {
                RunClear(target);
                OperationLedger.Record("clear", "", range, "", "");
                // The receipt states that values and borders are cleared and row heights of empty
                // rows are reset.
                push("已清空 " + range + "（值+边框，空行已恢复默认行高）", "ok");
            } else {
                push("未知动作：" + action, "error");
            }
            } catch (Exception ex) { push("执行失败：" + TrimError(ex.Message), "error"); }
        }

        /// <summary>
        /// Blocked results are neither previewed nor recorded in the ledger; only structural
        /// features get a preview of the range after the change.
        /// </summary>
        private static void RunFmtDirect(Microsoft.Office.Interop.Excel.Range target, string range, string feature, string arg, Action<string, string> push)
        {
            FeatureResult r = RunFmt(target, feature, arg);
            // 结构操作执行后附上选区预览
            string receiptMsg = r.Message;
            if (r.Status != FeatureStatus.Blocked) {
                if (StructuralActions.IsStructural(feature ?? "")) receiptMsg = ReceiptText.AppendPostPreview(receiptMsg, range, BuildRangePreview(target));
            }
            if (r.Status != FeatureStatus.Blocked) OperationLedger.Record("fmt", feature, range, arg, receiptMsg);
            push(r.Status == FeatureStatus.Blocked ? "执行失败：" + r.Message : "已把 " + range + " " + receiptMsg,
                 r.Status == FeatureStatus.Blocked ? "error" : "ok");
        }

        /// <summary>结构/破坏性动作需用户二次确认后才执行（删行/删列/合并/查找替换/重命名等）。</summary>
        private static bool IsDestructive(string action, string feature)
        {
            // Any clear, the listed fmt features and the three delete features need confirmation;
            // every other action runs at once.
            if (action == "clear") return true;
            if (action == "fmt") return feature == "deleterow" || feature == "deletecol" || feature == "merge" || feature == "findreplace" || feature == "sheet.rename" || feature == "dedup" || feature == "split";
            if (action == "feature") return feature == "delete.remove-duplicates" || feature == "delete.remove-blank-rows" || feature == "delete.by-condition";
            return false;
        }

        /// <summary>取消待确认的破坏性动作。</summary>
        internal static void CancelDestructive(Action<string, string> push, string actionId = null)
        {
            // The label stays empty when no id is given or the entry was already taken, but a
            // cancellation is still reported.
            string label = "";
            PendingConfirm conf;
            if (!string.IsNullOrEmpty(actionId) && PendingConfirms.TryRemove(actionId, out conf)) label = conf.Label;
            push("已取消：「" + label + "」", "ok");
        }

    }
}
