/*
 * Production IUpdateEnv that works on the add-in's install folder. It reads the installed version
 * from SelneZo.dll and copies the folder to a backup before an update. It then extracts a package
 * over the folder through ZipPatchReplacer and records the replacement time in a state file.
 * Whether the new version loaded is judged by scanning startup-*.jsonl logs for the first session
 * that began at or after that time. RestoreBackup and CleanupBackup end the cycle by deleting the
 * backup folder and the state file. Replace and RestoreBackup stop a running Dratetra.DemoBridge
 * first and start it again afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dratetra.Core.Services;

namespace WelneZo
{
    // 真实更新环境（生产）。
    internal sealed class RealUpdateEnv : IUpdateEnv
    {
        /// <summary>
        /// Install folder chosen once in the constructor; version reads, backups, replacement and
        /// bridge restarts all use it.
        /// </summary>
        private readonly string _vstoDir;
        /// <summary>
        /// Holds the replacement time in round-trip "O" format; its existence is what HasReplaced
        /// reports, and ReplacedTs parses it as the lower bound for log sessions.
        /// </summary>
        private readonly string _stateFile;
        /// <summary>
        /// Full copy of the install folder: Backup rewrites it and RestoreBackup copies it back.
        /// </summary>
        private readonly string _backupDir;
        private readonly string _logsDir;

        public RealUpdateEnv()
        {
            // The state, backup and log paths all sit under LocalApplicationData, so they are per
            // user.
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            _logsDir = Path.Combine(localAppData, "DratetraOffice", "logs");
            _stateFile = Path.Combine(localAppData, "DratetraOffice", "update-state.txt");
            _backupDir = Path.Combine(localAppData, "DratetraOffice", "update-backup");
            // per-user 安装的 VSTO 文件落 %LocalAppData%\Programs\DratetraOffice\vsto；
            // 该目录不存在时回退到公共目录 C:\Users\Public\DratetraOffice\vsto（老的 per-machine 安装）。
            var perUser = Path.Combine(localAppData, "Programs", "DratetraOffice", "vsto");
            // Takes the parent of the user profile folder, e.g. C:\Users\someone gives
            // C:\Users\Public\DratetraOffice\vsto; if GetDirectoryName returns null, the empty
            // string leaves a relative path.
            var publicDir = Path.Combine(
                Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? "",
                "Public", "DratetraOffice", "vsto");
            // The choice is fixed at construction; a per-user folder created later is not picked
            // up by this instance.
            _vstoDir = Directory.Exists(perUser) ? perUser : publicDir;
        }

        public string InstalledVersion()
        {
            try
            {
                var f = Path.Combine(_vstoDir, "SelneZo.dll");
                // A missing dll, and any exception below, yields the sentinel "0.0.0".
                if (!File.Exists(f)) return "0.0.0";
                var fv = FileVersionInfo.GetVersionInfo(f);
                var v = string.IsNullOrEmpty(fv.ProductVersion) ? fv.FileVersion : fv.ProductVersion;
                return (v ?? "0.0.0").Replace(',', '.');
            }
            catch { return "0.0.0"; }
        }

        // 只看宿主进程（et 金山 / EXCEL 微软）。
        // 不管用户其它 Office 文档（Word/WPS 文字/PPT）。
        public bool IsHostRunning()
        {
            // If process enumeration throws, the answer is true, so the host is reported as
            // running.
            try
            {
                return Process.GetProcessesByName("et").Length > 0
                    || Process.GetProcessesByName("EXCEL").Length > 0;
            }
            catch { return true; }
        }

        /// <summary>
        /// Only the folder's existence is tested, so a partial copy left by a failed Backup also
        /// counts.
        /// </summary>
        public bool BackupExists() => Directory.Exists(_backupDir);

        public void Backup()
        {
            // With nothing installed there is nothing to copy, and no backup folder is created.
            if (!Directory.Exists(_vstoDir)) return;
            // The old backup is removed first so that files absent from the current install do not
            // linger in the new copy.
            if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true);
            CopyDir(_vstoDir, _backupDir);
        }

        public void Replace(byte[] pkg, DateTime ts)
        {
            // DemoBridge 进程可能占用 vsto 目录里的文件，替换前必须停掉，
            // 否则替换会因文件被锁而失败。
            if (!Directory.Exists(_vstoDir)) return;
            // Remembered so that only a bridge this call actually stopped is started again.
            bool bridgeStopped = StopDemoBridge();
            try
            {
                ZipPatchReplacer.Replace(pkg, _vstoDir);
                // Written only after the extraction returns without throwing; "O" keeps the
                // DateTimeKind, so a UTC ts reads back as UTC and ReplacedTs converts it.
                File.WriteAllText(_stateFile, ts.ToString("O"));
            }
            finally
            {
                // 无论成功失败，只要之前停了就把 DemoBridge 拉起来。
                if (bridgeStopped) StartDemoBridge();
            }
        }

        // 结束正在运行的 DemoBridge；返回是否真的停过进程，
        // 调用方用这个布尔决定是否回头拉起。
        private static bool StopDemoBridge()
        {
            bool stopped = false;
            try
            {
                // Every matching process sets stopped to true, even one that had already exited or
                // could not be killed.
                foreach (var p in Process.GetProcessesByName("Dratetra.DemoBridge"))
                {
                    stopped = true;
                    // Waits up to 1.5 s per process; errors from Kill or the wait are swallowed,
                    // and each Process handle is disposed.
                    try { if (!p.HasExited) { p.Kill(); p.WaitForExit(1500); } } catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
            return stopped;
        }

        // 与 StopDemoBridge 对称：从 vsto 目录无窗口启动 DemoBridge；找不到 exe 或启动失败都静默忽略。
        private void StartDemoBridge()
        {
            try
            {
                var exe = Path.Combine(_vstoDir, "Dratetra.DemoBridge.exe");
                if (!File.Exists(exe)) return;
                // Starts hidden with the install folder as working directory; the returned Process
                // is not kept.
                var psi = new ProcessStartInfo(exe)
                {
                    WorkingDirectory = _vstoDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                Process.Start(psi);
            }
            catch { }
        }

        public bool HasReplaced() => File.Exists(_stateFile);

        // 替换时间戳（_stateFile 的内容）。读不到或解析失败时返回 MinValue。
        private DateTime ReplacedTs()
        {
            try
            {
                // A read or parse failure gives MinValue, which SessionAfterReplacement treats as
                // no replacement having happened.
                if (!DateTime.TryParse(File.ReadAllText(_stateFile), out var ts))
                    return DateTime.MinValue;
                // UTC 时间换算成本地时间，与日志时间比较。
                return ts.Kind == DateTimeKind.Utc ? ts.ToLocalTime() : ts;
            }
            catch { return DateTime.MinValue; }
        }

        // 替换之后的首次会话是否已到 OnLoad（= 新版真实加载成功）。
        // 只看 >= 替换时间的首次 StaticCtor 会话，不沿用替换前的旧记录。
        // 没有替换后的会话时返回 false（"还拿不到证词"）。
        public bool NewVersionLoadSucceeded() => SessionAfterReplacement(true);

        // 只有"有 StaticCtor 且无 OnLoad 且间隔足够长"才判 failed。
        public bool NewVersionLoadFailed() => SessionAfterReplacement(false);

        // 核心：定位替换之后的首次会话，看它是否到了 OnLoad。
        //   reachedOnLoad == true  -> 新版成功加载（OnLoad 存在）
        //   reachedOnLoad == false -> 新版失败（StaticCtor 之后间隔足够长却没到 OnLoad）
        // 只认 step=="StaticCtor"；替换之前的会话一律排除。
        private bool SessionAfterReplacement(bool reachedOnLoad)
        {
            try
            {
                if (!Directory.Exists(_logsDir)) return false;
                var replaced = ReplacedTs();
                if (replaced == DateTime.MinValue) return false;   // 没做过替换，没有"替换之后"
                // Files are visited in file-name order, and the first file with a qualifying
                // StaticCtor line decides the answer; later files are not read.
                var files = Directory.GetFiles(_logsDir, "startup-*.jsonl")
                                     .OrderBy(f => f)   // 按文件名排序
                                     .ToArray();
                foreach (var f in files)
                {
                    var lines = File.ReadAllLines(f);
                    int staticIdx = -1;
                    // The session start is the first StaticCtor line whose "t" time is at or after
                    // the replacement; a line without a parseable time gets MinValue and never
                    // qualifies.
                    for (int i = 0; i < lines.Length; i++)
                        if (lines[i].Contains("\"step\":\"StaticCtor\"") && LineTime(lines[i]) >= replaced)
                        { staticIdx = i; break; }
                    if (staticIdx < 0) continue;                 // 本文件没有替换之后的 StaticCtor；看下一个文件
                    bool onLoad = false; DateTime lastTs = DateTime.MinValue;
                    // Walks from that StaticCtor to the next StaticCtor or to OnLoad, keeping in
                    // lastTs the newest time seen; the OnLoad line's own time is not counted.
                    for (int i = staticIdx; i < lines.Length; i++)
                    {
                        if (i > staticIdx && lines[i].Contains("\"step\":\"StaticCtor\"")) break;   // 下一个会话开始
                        if (lines[i].Contains("\"step\":\"OnLoad\"")) { onLoad = true; break; }
                        var ts = LineTime(lines[i]);
                        if (ts > lastTs) lastTs = ts;
                    }
                    // Example: with the last logged time 10:00, both queries return false at
                    // 10:03; at 10:06 a session with OnLoad makes Succeeded true and one without
                    // makes Failed true. The wait also applies when OnLoad was found.
                    if (DateTime.Now - lastTs < TimeSpan.FromMinutes(5)) return false;   // 会话还在跑
                    return onLoad == reachedOnLoad;
                }
            }
            catch { }
            // A missing log folder, no qualifying session, or any exception makes both queries
            // false.
            return false;
        }

        public void RestoreBackup()
        {
            if (!Directory.Exists(_backupDir)) return;
            // 回滚会整体删除重建 vsto 目录，
            // 必须先停 DemoBridge，否则 Directory.Delete 会因文件被占用而失败。
            bool bridgeStopped = StopDemoBridge();
            try
            {
                // The whole folder is deleted before copying so that files added by the update do
                // not remain.
                if (Directory.Exists(_vstoDir)) Directory.Delete(_vstoDir, true);
                CopyDir(_backupDir, _vstoDir);
                // The backup and state file are removed only after the copy succeeds; if it
                // throws, both stay for another attempt.
                Directory.Delete(_backupDir, true);
                if (File.Exists(_stateFile)) File.Delete(_stateFile);
            }
            finally
            {
                if (bridgeStopped) StartDemoBridge();
            }
        }

        public void CleanupBackup()
        {
            try
            {
                // Errors are swallowed, but a failure deleting the folder also skips the
                // state-file deletion.
                if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true);
                if (File.Exists(_stateFile)) File.Delete(_stateFile);
            }
            catch { }
        }

        private static DateTime LineTime(string line)
        {
            try
            {
                // Finds the first "t":" key and parses the 23 characters after it, the length of a
                // yyyy-MM-ddTHH:mm:ss.fff value; a shorter remainder throws in Substring and
                // yields MinValue.
                int i = line.IndexOf("\"t\":\"", StringComparison.Ordinal);
                if (i < 0) return DateTime.MinValue;
                return DateTime.TryParse(line.Substring(i + 5, 23), out var t) ? t : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        private static void CopyDir(string from, string to)
        {
            // Recursive copy that overwrites same-named files; extra files already in the target
            // are left in place.
            Directory.CreateDirectory(to);
            foreach (var f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(from))
                CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
        }
    }
}
