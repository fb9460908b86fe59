/*
 * Entry point that the host drives. The static constructor marks the startup probe. Startup
 * registers the instance, switches telemetry from no-op to JSONL, and starts the uploaders only
 * with consent. It then starts perception, fills the catalog from disk and refreshes it in the
 * background, re-reading the ribbon's modules on the UI thread, and finally marks OnLoad. Shutdown
 * cleans up Spotlight and stops the uploaders. SafeLog is the never-throwing log sink used
 * throughout.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Office.Core;
using Dratetra.Core.Diagnostics;
using Dratetra.Core.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>
    /// 加载项入口：宿主（Excel）创建实例并传入 Application，随后调用 Startup / Shutdown，
    /// 并通过 CreateRibbonExtensibilityObject 取功能区。
    /// </summary>
    public sealed class ThisAddIn
    {
        private static readonly object LogGate = new object();
        /// <summary>
        /// Null if the probe could not be created. Every use goes through ?. for that reason.
        /// </summary>
        private static readonly StartupProbe Probe;

        /// <summary>
        /// Any failure is swallowed, because an exception escaping a static constructor would make
        /// the whole type unusable.
        /// </summary>
        static ThisAddIn()
        {
            // 启动探针：005 读 startup-*.jsonl 的 StaticCtor / OnLoad 判断新版是否真正加载。
            try { Probe = new StartupProbe(LogsDir(), "StaticCtor,OnLoad"); Probe.Mark("StaticCtor"); }
            catch { }
        }

        public ThisAddIn(Excel.Application app) { App = app; }

        /// <summary>宿主 Excel 的 Application。</summary>
        public Excel.Application App { get; }

        /// <summary>A cell is in edit mode, when Excel refuses automation: Interactive stays true
        /// then, but built-in commands such as FileNewDefault are disabled.</summary>
        internal bool CellBeingEdited => !App.Interactive || !App.CommandBars.GetEnabledMso("FileNewDefault");

        /// <summary>埋点（ops-*.jsonl）；Startup 前事件丢弃。</summary>
        internal static ITelemetryService Telemetry { get; private set; } = new NoopTelemetryService();

        internal static string LogsDir() => L0ChatRecorder.DefaultLogsDir();

        /// <summary>写一行诊断日志到 logs/selnezo-yyyyMMdd.log；任何失败都吞掉，绝不抛出。</summary>
        public static void SafeLog(string message)
        {
            try
            {
                string dir = LogsDir();
                // The line carries local time to the millisecond and the managed thread id, so
                // entries from background tasks can be told apart.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + Thread.CurrentThread.ManagedThreadId + "] " + message + Environment.NewLine;
                // The lock serialises appends from different threads within this process.
                lock (LogGate)
                {
                    Directory.CreateDirectory(dir);
                    // One file per local day, written as UTF-8 without a byte-order mark.
                    File.AppendAllText(Path.Combine(dir, "selnezo-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        public void Startup()
        {
            // Set first, so Globals.ThisAddIn is available to anything started below.
            Globals.ThisAddIn = this;
            SafeLog("STARTUP version=" + VersionInfo.ProductVersion);
            // Replaces the no-op service. Events tracked before this point were dropped.
            Telemetry = new JsonlTelemetryService(LogsDir());
            try
            {
                var cfg = AppConfig.Load();
                // 上传器仅在用户同意遥测时启动。
                if (cfg.TelemetryEnabled)
                {
                    // One registrar is shared by both uploaders.
                    var registrar = new InstallRegistrar(cfg, new HttpRegisterChannel(cfg.ServerUrl, "register"), null);
                    var uploader = new TelemetryUploader(LogsDir(), new HttpTransport(cfg.ServerUrl), registrar: registrar);
                    // The lambdas read registrar.InstallId on each call rather than once now, so
                    // uploads pick up the id whenever registration provides it.
                    var l0Uploader = new L0Uploader(LogsDir(), new L0HttpTransport(cfg.ServerUrl, () => registrar.InstallId), null, () => registrar.InstallId);
                    uploader.Start();
                    l0Uploader.Start();
                    // Published only after both uploaders started. If either step throws, nothing
                    // is stored and StopUploaders has nothing to dispose.
                    AppAssembly.SetUploaders(uploader, l0Uploader);
                }
            }
            catch (Exception ex) { SafeLog("STARTUP telemetry FAIL " + ex.GetType().Name + ": " + ex.Message); }
            // Its own try, so a perception failure does not skip the catalog loading below.
            try { PerceptionService.Start(); }
            catch (Exception ex) { SafeLog("STARTUP perception FAIL " + ex.GetType().Name + ": " + ex.Message); }
            // 先用磁盘缓存填目录，再后台拉取服务器最新目录，回到界面线程刷新功能区。
            CatalogCache.EnsureDiskCacheLoaded();
            // Captured on the startup thread, because code inside Task.Run runs under the
            // thread-pool's context instead.
            SynchronizationContext ui = SynchronizationContext.Current;
            Task.Run(() =>
            {
                CatalogCache.EnsureLoaded();
                // Posting runs the refresh on the UI thread. Without a captured context it is
                // called directly on the pool thread.
                if (ui != null) ui.Post(_ => DratetraRibbon.RefreshModules(), null);
                else DratetraRibbon.RefreshModules();
            });
            // Marked last, and reached even when telemetry or perception failed, because both are
            // caught above.
            try { Probe?.Mark("OnLoad"); } catch { }
        }

        public void Shutdown()
        {
            SafeLog("SHUTDOWN");
            SpotlightService.Cleanup();
            // Disposes the uploaders after clearing them, so no further flush can start on them.
            AppAssembly.StopUploaders();
        }

        /// <summary>
        /// Each call constructs a new ribbon object, which becomes DratetraRibbon._current.
        /// </summary>
        public IRibbonExtensibility CreateRibbonExtensibilityObject() => new DratetraRibbon();
    }

    internal static class Globals
    {
        /// <summary>
        /// Set in Startup. Null before that.
        /// </summary>
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
