/*
 * Tracks the pdf engine's update state in files under a state directory and answers the
 * orchestrator's questions from them. Replace stores a UTC timestamp. Attempt and ok markers,
 * which this class reads but never writes, are compared with that timestamp to decide whether the
 * new engine started or crashed. RestoreBackup copies the backup back over the pdf folder and
 * records the failed version, so IsQuarantined can block it on later checks. The process lookup,
 * version read and clock can be replaced through the internal constructor.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Dratetra.Core.Services;

namespace WelneZo
{
    /// <summary>
    /// pdf 引擎补丁的 IUpdateEnv（文件系统版）。补丁面 = <vsto>\pdf\ 整目录。
    ///   InstalledVersion = pdf\MileRex.exe 的 FileVersion（缺省取 ProductVersion，读不到为 0.0.0）
    ///   IsHostRunning    = 存在进程名 MileRex
    ///   Backup=<vsto>\pdf\ → <state>\update-backup-pdf\
    ///   Replace=ZipPatchReplacer.Replace(pkg, <vsto>) + 写替换时间戳 pdf-update-state.txt
    ///   HasReplaced = 时间戳文件与备份目录同在；NewVersionLoadSucceeded = 新版 ok marker 晚于替换时间
    ///   NewVersionLoadFailed = attempt marker 超 CrashWindow(5min) 无新版 ok marker 且无 host 进程
    ///   RestoreBackup: 记录被替换的版本号到 pdf-update-quarantine.txt，备份目录→<vsto>\pdf\，再 CleanupBackup
    ///   CleanupBackup: 删备份目录、时间戳文件与 attempt/ok marker。
    /// 时间：attempt/ok marker 读 PdfStartupMarker.TryRead(utc)。
    /// 版本比较：数字段补齐后每段等值判定相等。
    /// 隔离：回滚时写下的版本号 == 服务器 latest 时，调用方跳过应用该版本。
    /// </summary>
    internal sealed class PdfUpdateEnv : IUpdateEnv
    {
        private readonly string _vstoDir;
        private readonly string _pdfDir;
        private readonly string _backupDir;
        private readonly string _stateFile;
        private readonly string _attemptMarker;
        private readonly string _okMarker;
        private readonly string _quarantineFile;
        private readonly Func<bool> _isPdfRunning;
        private readonly Func<string> _installedVersion;
        private readonly Func<DateTime> _utcNow;
        /// <summary>
        /// The minimum wait after the attempt marker before a missing ok marker counts as a failed
        /// load.
        /// </summary>
        private static readonly TimeSpan CrashWindow = TimeSpan.FromMinutes(5);

        public PdfUpdateEnv(string vstoDir, string stateDir)
            : this(vstoDir, stateDir, null, null, null) { }

        internal PdfUpdateEnv(string vstoDir, string stateDir,
            Func<bool> isPdfRunning, Func<string> installedVersion = null, Func<DateTime> utcNow = null)
        {
            _vstoDir = vstoDir ?? "";
            _pdfDir = Path.Combine(_vstoDir, "pdf");
            // A null or empty state directory falls back to DratetraOffice under local app data,
            // the same folder DaemonContext passes in.
            if (string.IsNullOrEmpty(stateDir))
                stateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice");
            _backupDir = Path.Combine(stateDir, "update-backup-pdf");
            _stateFile = Path.Combine(stateDir, "pdf-update-state.txt");
            _attemptMarker = Path.Combine(stateDir, "pdf-startup-attempt.txt");
            _okMarker = Path.Combine(stateDir, "pdf-startup-ok.txt");
            _quarantineFile = Path.Combine(stateDir, "pdf-update-quarantine.txt");
            _isPdfRunning = isPdfRunning ?? (() => IsProcessRunning("MileRex"));
            _installedVersion = installedVersion ?? ReadInstalledVersion;
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            Directory.CreateDirectory(stateDir);
        }

        public string InstalledVersion()
        {
            // Blank or failing reads become 0.0.0, which VersionsEqual treats as equal to 0 and to
            // an empty string.
            try { var v = _installedVersion(); return string.IsNullOrWhiteSpace(v) ? "0.0.0" : v.Trim(); }
            catch { return "0.0.0"; }
        }

        public bool IsHostRunning()
        {
            try { return _isPdfRunning(); }
            // 探测失败（进程枚举异常）保守视为运行中，避免在引擎活着时误判崩溃去回滚。
            catch { return true; }
        }

        public bool BackupExists() => Directory.Exists(_backupDir);

        public void Backup()
        {
            // With no pdf folder, no backup directory is created, so HasReplaced stays false even
            // after Replace writes its timestamp.
            if (!Directory.Exists(_pdfDir)) return;
            if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true);
            CopyDir(_pdfDir, _backupDir);
        }

        public void Replace(byte[] pkg, DateTime ts)
        {
            // imageRoot=<vsto>：包内 pdf\** 覆盖到 <vsto>\pdf\，随后写替换时间戳。
            ZipPatchReplacer.Replace(pkg, _vstoDir);
            Directory.CreateDirectory(Path.GetDirectoryName(_stateFile));
            // Stored as a round-trip UTC string, so ReadStateTime can parse it back exactly.
            File.WriteAllText(_stateFile, ts.ToUniversalTime().ToString("O"));
        }

        public bool HasReplaced()
            => File.Exists(_stateFile) && Directory.Exists(_backupDir);

        /// <summary>新版本启动成功：ok marker 晚于替换时间戳且版本等于当前安装版本。</summary>
        public bool NewVersionLoadSucceeded()
        {
            var ts = ReadStateTime();
            // MinValue means there is no readable replace timestamp, so nothing is pending and no
            // success is reported.
            if (ts == DateTime.MinValue) return false;
            var ok = PdfStartupMarker.TryRead(_okMarker);
            // The ok marker must be strictly later than the replace and name the version now on
            // disk. For example, an ok for 7.4.29 written after replacing with 7.4.30 does not
            // count.
            return ok != null && ok.Utc > ts && VersionsEqual(ok.Version, InstalledVersion());
        }

        /// <summary>替换后 attempt marker 超 5min 无 ok marker 且无 host 进程；host 运行视为瞬态。
        /// 只有目标版 ok 才证明新版已加载；旧版历史 ok 不能抵消新版替换。</summary>
        public bool NewVersionLoadFailed()
        {
            var ts = ReadStateTime();
            if (ts == DateTime.MinValue) return false;
            // A running host, or a failed process lookup, postpones the verdict to a later cycle.
            if (IsHostRunning()) return false;
            var attempt = PdfStartupMarker.TryRead(_attemptMarker);
            // No attempt marker after the replace means the new engine has not been launched yet,
            // which does not count as a failure.
            if (attempt == null || attempt.Utc <= ts) return false;
            var ok = PdfStartupMarker.TryRead(_okMarker);
            if (ok != null && ok.Utc > ts && VersionsEqual(ok.Version, InstalledVersion())) return false;
            // Example: replace at 10:00, attempt at 10:02, no matching ok marker, host stopped. At
            // 10:06 the gap is 4 minutes and this returns false; at 10:07 it is 5 minutes and
            // returns true.
            return _utcNow() - attempt.Utc >= CrashWindow;
        }

        public void RestoreBackup()
        {
            // Even without a backup, the state file and markers are cleared, so no stale pending
            // replace remains.
            if (!Directory.Exists(_backupDir)) { CleanupBackup(); return; }
            // 记下被替换的版本号（InstalledVersion 此时仍是刚装的坏版本——先于
            // Delete/CopyDir 读），写 pdf-update-quarantine.txt，之后的检查据此跳过该版本。
            var quarantinedVersion = InstalledVersion();
            // A version read as 0.0.0, such as when MileRex.exe is missing, is not recorded. A
            // failed write is ignored and the restore continues.
            if (!string.IsNullOrEmpty(quarantinedVersion) && !VersionsEqual(quarantinedVersion, "0.0.0"))
            {
                try { File.WriteAllText(_quarantineFile, quarantinedVersion); } catch { }
            }
            // The current folder is deleted before copying back, so files added by the patch do
            // not survive the rollback.
            if (Directory.Exists(_pdfDir)) Directory.Delete(_pdfDir, true);
            CopyDir(_backupDir, _pdfDir);
            CleanupBackup();
        }

        public void CleanupBackup()
        {
            try { if (Directory.Exists(_backupDir)) Directory.Delete(_backupDir, true); } catch { }
            try { if (File.Exists(_stateFile)) File.Delete(_stateFile); } catch { }
            try { if (File.Exists(_attemptMarker)) File.Delete(_attemptMarker); } catch { }
            try { if (File.Exists(_okMarker)) File.Delete(_okMarker); } catch { }
        }

        /// <summary>隔离检查：pdf-update-quarantine.txt 内容 == 目标版本（版本数字段比较）即命中。
        /// 版本检查的下载前跳过点用它：
        /// 调用方 <c>!HasReplaced() &amp;&amp; IsQuarantined(stateDir, latest)</c>。</summary>
        public static bool IsQuarantined(string stateDir, string version)
        {
            try
            {
                if (string.IsNullOrEmpty(stateDir)) return false;
                var quarantineFile = Path.Combine(stateDir, "pdf-update-quarantine.txt");
                if (!File.Exists(quarantineFile)) return false;
                // The stored text is trimmed; for example, a file holding 7.4.30 plus a newline
                // matches a latest of 7.4.30.0.
                return VersionsEqual(File.ReadAllText(quarantineFile).Trim(), version);
            }
            catch { return false; }
        }

        // ---- 内部 ----
        private DateTime ReadStateTime()
        {
            try
            {
                if (!File.Exists(_stateFile)) return DateTime.MinValue;
                DateTime dt;
                // RoundtripKind keeps the stored UTC kind, so ToUniversalTime does not shift the
                // value. Unparseable content yields MinValue.
                return DateTime.TryParse(File.ReadAllText(_stateFile).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out dt) ? dt.ToUniversalTime() : DateTime.MinValue;
            }
            catch { return DateTime.MinValue; }
        }

        private string ReadInstalledVersion()
        {
            try
            {
                var exe = Path.Combine(_pdfDir, "MileRex.exe");
                if (!File.Exists(exe)) return "0.0.0";
                var fvi = FileVersionInfo.GetVersionInfo(exe);
                var v = string.IsNullOrEmpty(fvi.FileVersion) ? fvi.ProductVersion : fvi.FileVersion;
                return string.IsNullOrEmpty(v) ? "0.0.0" : v;
            }
            catch { return "0.0.0"; }
        }

        internal static bool IsProcessRunning(string name)
        {
            try { return Process.GetProcessesByName(name).Length > 0; }
            // 探测失败（枚举异常）保守视为运行中，避免在 host 活着时误判崩溃去回滚。
            catch { return true; }
        }

        /// <summary>版本等于判定：数字段补齐后每段等值判定。
        /// 例 7.4.30.0 vs 7.4.30 → 相等。</summary>
        private static bool VersionsEqual(string a, string b)
        {
            var sa = VersionSegments(a); var sb = VersionSegments(b);
            int n = Math.Max(sa.Length, sb.Length);
            for (int i = 0; i < n; i++)
            {
                long x = i < sa.Length ? sa[i] : 0, y = i < sb.Length ? sb[i] : 0;
                if (x != y) return false;
            }
            return true;
        }

        private static long[] VersionSegments(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return new long[0];
            // A leading v or V is dropped and commas become dots, so v7,4,30 is read as 7.4.30.
            var s = version.Trim().TrimStart('v', 'V').Replace(',', '.');
            var parts = s.Split('.');
            var nums = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var p = parts[i].Trim(); int k = 0;
                while (k < p.Length && char.IsDigit(p[k])) k++;
                // Only a segment's leading digits count: 30beta gives 30, while a segment with no
                // leading digit, or one that overflows a long, gives 0.
                long v; nums[i] = k > 0 && long.TryParse(p.Substring(0, k), out v) ? v : 0;
            }
            return nums;
        }

        private static void CopyDir(string source, string target)
        {
            // Copies recursively and overwrites existing target files, but does not delete extra
            // files already in the target.
            Directory.CreateDirectory(target);
            foreach (var f in Directory.GetFiles(source))
                File.Copy(f, Path.Combine(target, Path.GetFileName(f)), true);
            foreach (var d in Directory.GetDirectories(source))
                CopyDir(d, Path.Combine(target, Path.GetFileName(d)));
        }
    }
}
