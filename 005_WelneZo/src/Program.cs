using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace WelneZo
{
    internal static class Program
    {
        // --shutdown 通过这个事件通知后台实例退出。
        private const string ShutdownEventName = @"Local\WelneZo-Shutdown";

        [STAThread]
        private static void Main(string[] args)
        {
            // Ensure modern TLS for the register/telemetry endpoints on .NET 4.8
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // Handshake mode runs before the single-instance mutex, so it works while the daemon
            // is already running.
            if (args != null && Array.IndexOf(args, "--handshake") >= 0)
            {
                bool? telemetryConsent = null;
                // If both flags are given, --telemetry-consent wins.
                if (Array.IndexOf(args, "--telemetry-consent") >= 0) telemetryConsent = true;
                else if (Array.IndexOf(args, "--telemetry-off") >= 0) telemetryConsent = false;
                Environment.ExitCode = HandshakeRunner.Run(telemetryConsent);
                return;
            }

            // 仅转发 shutdown 信号后立即退出，不进消息循环
            if (args != null && Array.IndexOf(args, "--shutdown") >= 0)
            {
                RequestShutdown();
                return;
            }

            var trayMode = args != null && Array.IndexOf(args, "--tray") >= 0;
            var parentPid = ParseParentPid(args ?? Array.Empty<string>());

            // The mutex lives for the whole of Main through the using, so it is held until the
            // message loop ends.
            using var singleInstance = new Mutex(true, @"WelneZo-SingleInstance", out var createdNew);
            if (!createdNew)
            {
                // 已有实例在跑：直接退出，避免多份守护/多 NotifyIcon。
                return;
            }

            // 监听 shutdown 信号：--shutdown 转发方设置该事件后，后台实例立即退出。
            ListenForShutdown();
            // With --parent, this process exits as soon as the given parent exits.
            if (parentPid > 0) WatchParent(parentPid);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Disposing the context removes the tray icon before exit (under Mono its finalizer
            // would otherwise crash the process with exit code 255).
            using var context = new DaemonContext(trayMode);
            Application.Run(context);
        }

        /// <summary>向后台实例发 shutdown 信号并立即返回（best-effort；无后台实例则 no-op）。</summary>
        private static void RequestShutdown()
        {
            try
            {
                // No existing event means no background instance is listening, so nothing is done.
                if (!EventWaitHandle.TryOpenExisting(ShutdownEventName, out var ev)) return;
                using (ev) { ev.Set(); }
            }
            catch { }
        }

        /// <summary>起后台线程等 shutdown 事件触发，然后本进程自行结束。</summary>
        private static void ListenForShutdown()
        {
            try
            {
                // AutoReset named event; the waiting thread calls Environment.Exit, which ends the
                // process without going through the message loop.
                var ev = new EventWaitHandle(false, EventResetMode.AutoReset, ShutdownEventName);
                var t = new Thread(() =>
                {
                    try { ev.WaitOne(); } catch { }
                    try { Environment.Exit(0); } catch { }
                })
                { IsBackground = true, Name = "welnezo-shutdown" };
                t.Start();
            }
            catch { }
        }

        private static int ParseParentPid(string[] args)
        {
            if (args == null) return 0;
            var i = Array.IndexOf(args, "--parent");
            if (i < 0 || i + 1 >= args.Length) return 0;
            // Missing, non-numeric or non-positive values give 0, which disables parent watching.
            return int.TryParse(args[i + 1], out var v) && v > 0 ? v : 0;
        }

        private static void WatchParent(int pid)
        {
            var t = new Thread(() =>
            {
                try
                {
                    // HasExited is polled: under Mono WaitForExit returns at once for a process
                    // that is not our child.
                    using (var parent = Process.GetProcessById(pid))
                        while (!parent.HasExited) Thread.Sleep(1000);
                }
                catch { /* parent already gone or not accessible — still exit */ }
                try { Environment.Exit(0); } catch { }
            })
            { IsBackground = true, Name = "welnezo-parent-watch" };
            t.Start();
        }
    }
}
