/*
 * Appends timestamped lines to a per-day log file under LocalApplicationData. A process-wide lock
 * serializes the writes, and any write failure is swallowed so logging never throws to callers.
 */
using System;
using System.IO;
using System.Text;

namespace Dratetra.DemoBridge {
    internal static class Log {
        private static readonly object Sync = new object();
        private static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "logs");

        public static void Write(string message) {
            try {
                lock (Sync) {
                    // The folder is recreated on each write in case it was removed.
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path.Combine(Dir, "demo-bridge-" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine, Encoding.UTF8);
                }
            } catch {
                /* 日志目录不可写时忽略 */
            }
        }
    }
}
