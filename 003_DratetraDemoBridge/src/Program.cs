/*
 * Starts the bridge as a single instance per session, guarded by a named mutex. It resolves its
 * port, starts a JobManager whose builds go through BridgeBuilder.Build, serves it over HttpServer
 * and then blocks. A launch with --shutdown signals the running instance through a named event
 * instead. BridgeBuilder routes each spec to the sheet, document or deck builder by the format
 * mapped from its Pick.
 */
using System;
using System.Globalization;
using System.Threading;

namespace Dratetra.DemoBridge {
    // 文档生成服务：在桌面会话进程中驱动 WPS/Office 自动化。
    // 监听端口 8770；端口可用环境变量 DRATETRA_BRIDGE_PORT 覆盖。
    internal static class Program {
        public const int DefaultPort = 8770;
        private const string ShutdownEventName = @"Local\DratetraDemoBridge-Shutdown";

        [STAThread]
        private static void Main(string[] args) {
            // --shutdown may appear anywhere in args, and such a launch never takes the mutex.
            if (args != null && Array.IndexOf(args, "--shutdown") >= 0) { RequestShutdown(); return; }
            bool createdNew;
            // Created owned; createdNew is false when another process in the same Local session
            // namespace already holds the name.
            var instance = new Mutex(true, @"Local\DratetraDemoBridge", out createdNew);
            try {
                if (!createdNew) { Log.Write("已有实例在运行，退出"); return; }
                ListenForShutdown();
                AppDomain.CurrentDomain.UnhandledException += delegate(object _, UnhandledExceptionEventArgs e) {
                    Log.Write("未处理异常: " + e.ExceptionObject);
                };
                int port = ResolvePort();
                Log.Write("Dratetra.DemoBridge 启动，端口 " + port.ToString(CultureInfo.InvariantCulture));
                // Mono 没有 COM：改用 stubs/Wps 的 WPS 自动化替身。
                if (Type.GetType("Mono.Runtime") != null) OfficeCom.Factory = WpsStandIn.WpsApps.Create;
                // The Factory swap above happens before the worker thread exists, so every
                // connection the worker makes uses it.
                var jobs = new JobManager(BridgeBuilder.Build);
                new HttpServer(jobs, port).Start();
                // The main thread parks here, and the process ends through Environment.Exit on the
                // shutdown thread.
                Thread.Sleep(Timeout.Infinite);
            } finally {
                if (instance != null) instance.Dispose();
            }
        }

        private static void RequestShutdown() {
            try {
                EventWaitHandle ev;
                // With no event there is no running instance, so there is nothing to signal.
                if (!EventWaitHandle.TryOpenExisting(ShutdownEventName, out ev)) return;
                using (ev) { ev.Set(); }
            } catch { /* 旧实例可能已经退出 */ }
        }

        private static void ListenForShutdown() {
            try {
                // If creating the event throws, this instance runs without a --shutdown path.
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ShutdownEventName);
                new Thread(delegate() {
                    try { ev.WaitOne(); } catch { /* 等待失败也照常退出 */ }
                    try { Environment.Exit(0); } catch { /* 进程可能已经退出 */ }
                }) { IsBackground = true, Name = "dratetra-demo-bridge-shutdown" }.Start();
            } catch { /* 创建事件失败不影响构建服务 */ }
        }

        private static int ResolvePort() {
            string env = Environment.GetEnvironmentVariable("DRATETRA_BRIDGE_PORT");
            int port;
            // Values such as "0", "70000" or "abc" fall back to 8770.
            if (!string.IsNullOrWhiteSpace(env) && int.TryParse(env, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) && port >= 1 && port <= 65535) return port;
            return DefaultPort;
        }
    }

    internal static class BridgeBuilder {
        public static BuildResult Build(Spec spec, ProgressFn progress) {
            string pick = spec.Pick;
            string format;
            // An unmapped Pick builds a pptx deck, and pdf shares the docx builder.
            if (!SpecValidator.PickFormat.TryGetValue(pick, out format)) format = "pptx";
            Log.Write("build " + pick + " → " + format + "：" + spec.Title);
            switch (format) {
                case "xlsx": return SheetBuilder.Build(spec, progress);
                case "docx": case "pdf": return DocBuilder.Build(spec, progress);
                default: return DeckBuilder.Build(spec, progress);
            }
        }
    }
}
