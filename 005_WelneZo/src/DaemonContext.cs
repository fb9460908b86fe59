/*
 * Runs the daemon's periodic work on the Windows Forms message loop. The constructor sets up both
 * uploaders, the optional tray and two timers, then runs one cycle at once. Each cycle re-reads
 * consent, flushes both uploaders and writes a heartbeat when consent allows, then checks the
 * client and then the pdf engine for updates, blocking the UI thread on each async call. Outcomes,
 * including failures, are appended as JSON lines to ops- files in the logs directory both
 * uploaders are given. A one-shot sentinel scans the startup- logs for an OnLoad step and reports
 * once if none is found.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Dratetra.Core.Diagnostics;
using Dratetra.Core.Services;

namespace WelneZo
{
    /// <summary>
    /// Event-loop owner for the single always-running WelneZo instance.
    ///
    /// Every 30 min tick (and once at start):
    ///   - when telemetry is enabled, flushes the log uploaders and writes a heartbeat `daemon` line into
    ///     `ops-*.jsonl`
    ///   - checks for client updates and applies ready ones through UpdateOrchestrator
    ///   - checks for pdf engine updates the same way (PdfUpdateEnv + PdfSignedDownload)
    /// 90 s after start a one-shot sentinel reports a missing OnLoad.
    /// </summary>
    internal sealed class DaemonContext : ApplicationContext
    {
        /// <summary>
        /// Fires RunCycle every 30 minutes (1,800,000 ms). Because it is a Windows Forms timer, it
        /// ticks on the message-loop thread, so a long cycle also holds up the tray menu.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer;
        /// <summary>
        /// The sentinel timer's handler stops it before running the check, so the check runs once,
        /// 90 seconds after construction.
        /// </summary>
        private readonly System.Windows.Forms.Timer _sentinel;
        private readonly TelemetryUploader _uploader;
        private readonly L0Uploader _l0Uploader;
        private readonly string _logsDir;
        private readonly NotifyIcon _tray;
        /// <summary>
        /// Local time (DateTime.Now), set before the constructor body runs. The sentinel compares
        /// it with timestamps parsed from the startup logs.
        /// </summary>
        private readonly DateTime _startedAt = DateTime.Now;

        public DaemonContext(bool showTray = false)
        {
            // This config only drives setup. RunSentinel and RunCycle call AppConfig.Load and
            // Refresh again, so consent is re-read at each run.
            var cfg = AppConfig.Load();
            _logsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DratetraOffice", "logs");

            // One registrar is shared. The L0 transport and the L0 uploader read
            // registrar.InstallId through lambdas at each use, so an ID obtained after startup is
            // still picked up.
            var registrar = new InstallRegistrar(cfg, new HttpRegisterChannel(cfg.ServerUrl, "register"), null);
            _uploader = new TelemetryUploader(
                _logsDir,
                new HttpTransport(cfg.ServerUrl),
                registrar: registrar);
            _l0Uploader = new L0Uploader(
                _logsDir,
                new L0HttpTransport(cfg.ServerUrl, () => registrar.InstallId),
                null,
                () => registrar.InstallId);

            // 仅在用户同意遥测时启动上传。
            if (cfg.TelemetryEnabled) _uploader.Start();
            // Start is called only here, so the uploaders start only if consent held at
            // construction. Later cycles flush them only while consent is currently on.
            if (cfg.TelemetryEnabled) _l0Uploader.Start();

            // Tray icon is only useful in attended user mode; 无 --tray 时无托盘。
            _tray = showTray ? BuildTray() : null;

            _timer = new System.Windows.Forms.Timer();
            _timer.Interval = 30 * 60 * 1000;
            _timer.Tick += (_, _) => RunCycle();
            _timer.Start();
            // 按需上传：启动 90s 后跑一次哨兵。
            _sentinel = new System.Windows.Forms.Timer();
            _sentinel.Interval = 90 * 1000; // tick 时复核 Consent（会话中途可改）
            // Stopping the timer before the check keeps it one-shot, even if RunSentinel takes
            // long.
            _sentinel.Tick += (_, _) => { _sentinel.Stop(); RunSentinel(); };
            _sentinel.Start();
            // The first cycle runs synchronously inside the constructor, before Application.Run
            // starts the loop, so startup waits for both update checks.
            RunCycle();
        }

        /// <summary>
        /// 按需上传哨兵：启动后未见 OnLoad 才补报一次 `daemon` 行；判据只认 OnLoad 时间戳，
        /// 看到启动后的 OnLoad 即 ready。
        /// </summary>
        private void RunSentinel()
        {
            try
            {
                AppConfig.Load().Refresh();
                if (!AppConfig.Load().TelemetryEnabled) return; // consent 关掉：哨兵不动
                var onLoad = LastOnLoadAt();
                // An OnLoad stamped up to 5 seconds before daemon start still counts as ready. For
                // example, with a start at 10:00:00.000, an OnLoad at 09:59:55.000 passes but one
                // at 09:59:54.999 does not.
                if (onLoad.HasValue && onLoad.Value >= _startedAt.AddSeconds(-5)) return; // ready
                var last = onLoad.HasValue ? onLoad.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") : "none";
                var detail = "report-only|no-onload-since:" + _startedAt.ToString("yyyy-MM-dd HH:mm:ss.fff")
                                + "|last-onload:" + last;
                // The report line is written before the flushes below, so they can send it now
                // instead of at the next 30-minute cycle.
                new JsonlEventWriter(_logsDir, "ops-")
                    .AppendRaw(DaemonEventLines.SentinelSuspect(
                        AppConfig.Load().InstallId, detail, DateTime.UtcNow));
                try { _uploader.FlushAsync().GetAwaiter().GetResult(); }
                catch { /* best-effort */ }
                // L0 通道也刷一次。
                try { _l0Uploader.FlushAsync().GetAwaiter().GetResult(); }
                catch { /* best-effort */ }
            }
            catch { /* best-effort */ }
        }

        /// <summary>按文件名顺序扫 logs 目录全部 startup-*.jsonl，找最后一条 OnLoad 时间戳。</summary>
        private DateTime? LastOnLoadAt()
        {
            try
            {
                DateTime? best = null;
                // Files are read in name order, and each later match overwrites best. The result
                // is therefore the last OnLoad in the last file, not the largest timestamp.
                foreach (var f in Directory.GetFiles(_logsDir, "startup-*.jsonl").OrderBy(x => x))
                    foreach (var line in File.ReadAllLines(f))
                    {
                        if (!line.Contains("\"step\":\"OnLoad\"")) continue;
                        int i = line.IndexOf("\"t\":\"", StringComparison.Ordinal);
                        // Takes the 23 characters after the opening quote of the t field, the
                        // length of a yyyy-MM-dd HH:mm:ss.fff stamp. A line too short for that
                        // slice throws, and the outer catch then turns the whole scan into null.
                        if (i >= 0 && DateTime.TryParse(line.Substring(i + 5, 23), out var t)) best = t;
                    }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// ExitThread ends Application.Run, after which Program disposes this context and, with it,
        /// the tray icon.
        /// </summary>
        private NotifyIcon BuildTray()
        {
            var menu = new ContextMenuStrip();
            // 状态只显示（enabled=false 灰字、无点击）
            var status = new ToolStripMenuItem("无忧办公助手 · 每 30 分钟自动处理") { Enabled = false };
            menu.Items.Add(status);
            menu.Items.Add(new ToolStripSeparator());
            // 唯一退出路径（仅显式选择）
            menu.Items.Add("退出", null, (_, _) => ExitThread());

            return new NotifyIcon
            {
                Icon = LoadIcon(),
                Text = "无忧办公助手",
                ContextMenuStrip = menu,
                Visible = true
            };
        }

        private static Icon LoadIcon()
        {
            try
            {
                var icoPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
                // Any load failure, or a missing app.ico next to the executable, falls back to the
                // generic application icon.
                if (File.Exists(icoPath)) return new Icon(icoPath);
            }
            catch { }
            return SystemIcons.Application;
        }

        private void RunCycle()
        {
            // Consent gates only the flushes and the heartbeat. Both update checks below run
            // whether or not consent is on.
            AppConfig.Load().Refresh();
            if (AppConfig.Load().TelemetryEnabled)
            {
                // Each flush failure is swallowed, so one failing uploader cannot stop the other
                // flush, the heartbeat or the update checks.
                try { _uploader.FlushAsync().GetAwaiter().GetResult(); }
                catch { /* best-effort */ }
                try { _l0Uploader.FlushAsync().GetAwaiter().GetResult(); }
                catch { /* best-effort */ }
                Heartbeat();
            }
            // The client check runs before the pdf check. Each catches its own exceptions and logs
            // an outcome, so a failed client check still lets the pdf check run.
            CheckUpdate();
            CheckPdfUpdate();
        }

        /// <summary>
        /// pdf 引擎补丁拉取-应用：探测 UpdateChecker.BuildPdfCheckUrls → 解析 manifest →
        /// 隔离检查 → UpdateOrchestrator（PdfUpdateEnv + PdfSignedDownload）。
        /// 失效路径：无 server / HTTP 失败 / 解析失败 / 已隔离 / 异常 → 记 Skipped 到 ops-*.jsonl 供观测。
        /// </summary>
        private void CheckPdfUpdate()
        {
            try
            {
                var cfg = AppConfig.Load();
                // An empty ServerUrl is still logged as a skip, so the missing endpoint shows up
                // in the ops logs.
                if (cfg.ServerUrl.Length == 0) { LogPdfUpdateOutcome(UpdateOutcome.Skipped, "no-server"); return; }
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                var stateDir = Path.Combine(localAppData, "DratetraOffice");
                // vsto\pdf\ 即运行面 pdf 目录
                var pdfEnv = new PdfUpdateEnv(Path.Combine(localAppData, "Programs", "DratetraOffice", "vsto"), stateDir);
                string manifestJson, url;
                manifestJson = EndpointTry.FirstSuccess(
                    UpdateChecker.BuildPdfCheckUrls(cfg.ServerUrl, cfg.InstallId, pdfEnv.InstalledVersion()),
                    TryDownloadText, out url);
                // A null body means no candidate URL succeeded. The url that FirstSuccess set is
                // logged with the skip.
                if (manifestJson == null) { LogPdfUpdateOutcome(UpdateOutcome.Skipped, "http-fail|" + url); return; }
                var manifest = UpdateChecker.ParseManifest(manifestJson);
                // Unparseable bodies are logged cut to 80 characters; for example, a 200-character
                // error page keeps only its first 80.
                if (manifest == null) { LogPdfUpdateOutcome(UpdateOutcome.Skipped, "no-manifest|" + (manifestJson.Length > 80 ? manifestJson.Substring(0, 80) : manifestJson)); return; }
                // 下载前隔离跳过点：!HasReplaced() && quarantine == manifest.latest 时跳过。
                if (!pdfEnv.HasReplaced() && PdfUpdateEnv.IsQuarantined(stateDir, manifest.LatestVersion))
                { LogPdfUpdateOutcome(UpdateOutcome.Skipped, "quarantined|" + manifest.LatestVersion); return; }
                var orch = new UpdateOrchestrator(pdfEnv, new PdfSignedDownload());
                var outcome = orch.RunAsync(manifest, pdfEnv.InstalledVersion()).GetAwaiter().GetResult();
                LogPdfUpdateOutcome(outcome, manifest.LatestVersion);
            }
            catch (Exception ex) { LogPdfUpdateOutcome(UpdateOutcome.Skipped, "ex|" + ex.GetType().Name + "|" + ex.Message); }
        }

        private void LogPdfUpdateOutcome(UpdateOutcome outcome, string latest)
        {
            try
            {
                new JsonlEventWriter(_logsDir, "ops-")
                    .AppendRaw(DaemonEventLines.PdfUpdateOutcome(AppConfig.Load().InstallId, latest, outcome.ToString(), DateTime.UtcNow));
            }
            catch { }
        }

        /// <summary>
        /// 拉取并应用一次客户端更新。失效路径：
        /// - 无 server / HTTP 探测未成功 / manifest 解析失败 / 异常 → 记 Skipped
        /// - 其余结果由 UpdateOrchestrator 给出的 Outcome 原样记录
        /// 结果写 ops-*.jsonl，由 TelemetryUploader 管线上传。
        /// </summary>
        private void CheckUpdate()
        {
            try
            {
                var cfg = AppConfig.Load();
                if (cfg.ServerUrl.Length == 0) { LogUpdateOutcome(UpdateOutcome.Skipped, "no-server"); return; }

                string manifestJson, url;
                manifestJson = EndpointTry.FirstSuccess(
                    UpdateChecker.BuildCheckUrls(cfg.ServerUrl, cfg.InstallId, DaemonVersion()),
                    TryDownloadText, out url);
                if (manifestJson == null) { LogUpdateOutcome(UpdateOutcome.Skipped, "http-fail|" + url); return; }

                var manifest = UpdateChecker.ParseManifest(manifestJson);
                if (manifest == null) { LogUpdateOutcome(UpdateOutcome.Skipped, "no-manifest|" + (manifestJson.Length > 80 ? manifestJson.Substring(0, 80) : manifestJson)); return; }

                // The client path has no quarantine check and goes straight to the orchestrator
                // with RealUpdateEnv and SignedDownload.
                var env = new RealUpdateEnv();
                var orch = new UpdateOrchestrator(env, new SignedDownload());
                var outcome = orch.RunAsync(manifest, env.InstalledVersion()).GetAwaiter().GetResult();
                LogUpdateOutcome(outcome, manifest.LatestVersion);
            }
            catch (Exception ex) { LogUpdateOutcome(UpdateOutcome.Skipped, "ex|" + ex.GetType().Name + "|" + ex.Message); }
        }

        /// <summary>
        /// 获取 DaemonVersion（本进程的 ProductVersion）：用于 UpdateChecker.BuildCheckUrls 拼到 query 参数上。
        /// </summary>
        private static string DaemonVersion()
        {
            try
            {
                // Reads the version resource of this assembly's file. An empty ProductVersion, or
                // any failure, gives 0.0.0, which is then sent in the check URLs.
                var fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return string.IsNullOrEmpty(fvi.ProductVersion) ? "0.0.0" : fvi.ProductVersion;
            }
            catch { return "0.0.0"; }
        }

        /// <summary>独立 10s HttpClient 拉 manifest；非成功状态返回 (false, 状态码)，成功返回 (true, body)。</summary>
        private static (bool ok, string body) TryDownloadText(string url)
        {
            // Creates a new client per call with a 10-second timeout. Network and timeout
            // exceptions are not caught here and pass to FirstSuccess and its caller.
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
            {
                var resp = http.GetAsync(url).GetAwaiter().GetResult();
                // On failure the second item is the status code as text, not a body; for example,
                // a 404 yields (false, "404").
                if (!resp.IsSuccessStatusCode) return (false, ((int)resp.StatusCode).ToString());
                return (true, resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Write failures are swallowed, so an unwritable logs directory never turns an update
        /// check into an exception.
        /// </summary>
        private void LogUpdateOutcome(UpdateOutcome outcome, string latest)
        {
            try
            {
                new JsonlEventWriter(_logsDir, "ops-")
                    .AppendRaw(DaemonEventLines.UpdateOutcome(AppConfig.Load().InstallId, latest, outcome.ToString(), DateTime.UtcNow));
            }
            catch { }
        }

        private void Heartbeat()
        {
            try
            {
                var cfg = AppConfig.Load();

                // Called only from RunCycle's consent branch, so no heartbeat line is written
                // while consent is off.
                new JsonlEventWriter(_logsDir, "ops-").AppendRaw(DaemonEventLines.Heartbeat(cfg.InstallId, DateTime.UtcNow));
            }
            catch { /* best-effort */ }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timers are disposed before the uploaders so no tick runs against them. The
                // tray icon goes last, which removes it from the notification area.
                _timer?.Dispose();
                _sentinel?.Dispose();
                _uploader?.Dispose();
                _l0Uploader?.Dispose();
                _tray?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
