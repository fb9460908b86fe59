/*
 * Finds where an installed file lives by trying a fixed chain of directory sources in order: the
 * assembly's CodeBase and Location, the AppDomain base directory, the add-in Manifest registry
 * value, a per-user local application data folder, and two fixed machine paths. Resolve joins the
 * relative parts. CandidateDirs produces directories lazily through SafeDir, and FirstExisting
 * stops at the first directory holding the file. Every source reached and every probe go into one
 * trail, so a failed lookup shows what each candidate yielded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace SelneZo
{
    /// <summary>
    /// 统一安装布局解析：按固定的候选目录顺序定位安装目录下的文件，并记录逐条试探轨迹供诊断。
    /// </summary>
    internal static class InstallLayout
    {
        /// <summary>解析结果：候选目录的试探轨迹 + 本文件实际取到的那一条。</summary>
        internal sealed class Resolution
        {
            /// <summary>目标文件（相对路径拼好后）实际存在那条候选目录下的完整路径；未命中为 null。</summary>
            public string FilePath;
            /// <summary>试探轨迹（诊断用）：无任何路径判据时整个流程都"析不出布局"，必须能看出每条候选各是什么情况。</summary>
            public readonly List<string> Trail = new List<string>();
        }

        /// <summary>
        /// 解析相对路径（形如 "sidecar","wow.cfg"）在本机的完整路径。候选目录顺序见 CandidateDirs。
        /// </summary>
        internal static Resolution Resolve(params string[] relativeParts)
        {
            var r = new Resolution();
            string rel = "";
            try
            {
                // Path.Combine throws ArgumentException on illegal characters; that input, like
                // null or no parts, becomes an empty relative path, so FirstExisting returns null
                // without enumerating candidates and the trail stays empty.
                if (relativeParts != null && relativeParts.Length > 0)
                    rel = Path.Combine(relativeParts);
            }
            catch (ArgumentException) { rel = ""; }
            // CandidateDirs is an iterator, so its sources run only as FirstExisting pulls them;
            // after a hit, later sources are neither queried nor logged. Source lines ('== ') and
            // probe lines ('OK ' or '-- ') interleave in the trail.
            r.FilePath = FirstExisting(CandidateDirs(r.Trail), rel, r.Trail);
            return r;
        }

        /// <summary>
        /// 按顺序拿每个候选目录与相对路径组合，返回第一条存在的完整路径，
        /// 并把逐条试探结果追加到 trail（trail 可为 null）。
        /// </summary>
        internal static string FirstExisting(IEnumerable<string> dirs, string relativePath, List<string> trail)
        {
            // A null directory sequence or an empty relative path means there is nothing to probe.
            if (dirs == null || string.IsNullOrEmpty(relativePath)) return null;
            // Case-insensitive dedup: when CodeBase and Location give the same folder, the second
            // identical path is not probed again and adds no probe line.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in dirs)
            {
                if (string.IsNullOrEmpty(d)) continue;
                string combo;
                try { combo = Path.Combine(d, relativePath); }
                catch (ArgumentException) { continue; }   // 相对段含非法字符时跳过该候选，不让单条坏候选拖垮解析
                if (!seen.Add(combo)) continue;
                bool exists;
                // Any exception from File.Exists counts as not found, and the next candidate is
                // tried.
                try { exists = File.Exists(combo); } catch { exists = false; }
                if (trail != null) trail.Add((exists ? "OK " : "-- ") + combo);
                if (exists) return combo;
            }
            return null;
        }

        /// <summary>
        /// 七个候选目录（DratetraOffice.vsto 所在）——顺序：自身 → 宿主 → manifest 宿主侧留痕 → 本地可写 → 机器级。
        /// 前两条是本 dll 自身的位置（CodeBase / Location），其余各条是独立判据：
        /// assembly 取不到路径时，其余候选目录仍能救回。
        /// </summary>
        private static IEnumerable<string> CandidateDirs(List<string> trail)
        {
            // The list order is the priority: a file present under several of these folders
            // resolves to the earliest one. The last two are literal paths and do not depend on
            // the runtime or the user.
            var steps = new List<KeyValuePair<string, Func<string>>>
            {
                new KeyValuePair<string, Func<string>>("CodeBase", CodeBaseDir),
                new KeyValuePair<string, Func<string>>("Location", LocationDir),
                new KeyValuePair<string, Func<string>>("BaseDirectory", BaseDirectoryDir),
                new KeyValuePair<string, Func<string>>("Manifest", ManifestDir),
                new KeyValuePair<string, Func<string>>("LocalAppData", LocalAppDataDir),
                new KeyValuePair<string, Func<string>>("C-DratetraOffice", () => @"C:\DratetraOffice\vsto"),
                new KeyValuePair<string, Func<string>>("Public", () => @"C:\Users\Public\DratetraOffice\vsto"),
            };
            foreach (var step in steps)
            {
                // SafeDir turns exceptions, null and empty results into null, and a null is simply
                // not yielded.
                string d = SafeDir(step.Key, step.Value, trail);
                if (d != null) yield return d;
            }
        }

        /// <summary>
        /// 安全取目录：任一环节异常都当这一条候选"未命中"，绝不向上抛（dll 被直接拷进非 VSTO 目录、
        /// 文件被杀软隔离、路径含控制字符 —— 这类文件系统故障不能让单条候选炸掉整条解析）。
        /// 同时记录试探轨迹，后面的候选就算拿到值，记录里也始终能看出前面的都是什么情况。
        /// </summary>
        private static string SafeDir(string label, Func<string> get, List<string> trail)
        {
            string d = null;
            try { d = get(); }
            catch { d = null; }

            // 归一化：去掉尾部分隔符，保证候选目录拼接时不出现双反斜杠（File.Exists 容忍，但诊断/比对要干净）
            if (!string.IsNullOrEmpty(d))
            {
                // Example: a base directory of 'C:\a\b\' becomes 'C:\a\b', which is what the trail
                // then records.
                try { d = d.TrimEnd('\\', '/'); }
                catch { d = null; }
            }
            // Every source that is reached gets a line, and one that yields nothing shows
            // '(none)'.
            if (trail != null) trail.Add("== " + label + ": " + (string.IsNullOrEmpty(d) ? "(none)" : d));
            return string.IsNullOrEmpty(d) ? null : d;
        }

        /// <summary>本 dll 的磁盘目录，经 CodeBase 回溯（兼容影子拷贝）。</summary>
        private static string CodeBaseDir()
        {
            // CodeBase is a URI string; a 'file:' value goes through Uri.LocalPath, which also
            // decodes escapes such as %20, while any other value is treated as a plain path.
            string cb = typeof(InstallLayout).Assembly.CodeBase;
            if (string.IsNullOrEmpty(cb)) return null;
            return cb.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                ? Path.GetDirectoryName(new Uri(cb).LocalPath)
                : Path.GetDirectoryName(cb);
        }

        /// <summary>本 dll 的磁盘目录，经 Location。</summary>
        private static string LocationDir()
        {
            // Location is empty for an assembly loaded from bytes, and then this source yields
            // nothing.
            string loc = typeof(InstallLayout).Assembly.Location;
            return string.IsNullOrEmpty(loc) ? null : Path.GetDirectoryName(loc);
        }

        /// <summary>AppDomain 基目录，作为独立第三判据放在 assembly 两条之后。</summary>
        private static string BaseDirectoryDir() { return AppDomain.CurrentDomain.BaseDirectory; }

        /// <summary>
        /// HKCU 的 Excel 加载项注册项 Manifest 值 → 宿主侧 .vsto 目录。它完全不依赖 .NET 侧任何 API ——
        /// 即使 CodeBase/Location/BaseDirectory 全部异常，只要注册项在，这条路径仍能给出目录。
        /// 支持 "路径|vstolocal" 形式，并处理 file:// / file:/// 两种前缀。
        /// </summary>
        private static string ManifestDir()
        {
            // Reads the current user's hive only; a missing key, or a Manifest value that is
            // missing or not a string, yields no directory.
            using (var addinKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Excel\Addins\DratetraOfficeV1"))
            {
                if (addinKey == null) return null;
                var man = addinKey.GetValue("Manifest") as string;
                if (string.IsNullOrEmpty(man)) return null;
                // Drops the '|vstolocal' suffix, and anything else after the first bar.
                int bar = man.IndexOf('|');
                if (bar >= 0) man = man.Substring(0, bar);
                man = man.Trim();

                const string fileScheme = "file://";
                const string fileSchemeAlt = "file:";
                if (man.StartsWith(fileScheme + "/", StringComparison.OrdinalIgnoreCase))
                    man = man.Substring(fileScheme.Length + 1);
                else if (man.StartsWith(fileScheme, StringComparison.OrdinalIgnoreCase))
                    man = man.Substring(fileScheme.Length);
                else if (man.StartsWith(fileSchemeAlt, StringComparison.OrdinalIgnoreCase))
                    man = man.Substring(fileSchemeAlt.Length);

                // Removes the extended-length '\\?\' prefix.
                if (man.StartsWith(@"\\?\", StringComparison.Ordinal))
                    man = man.Substring(4);

                man = Uri.UnescapeDataString(man).Replace('/', '\\');
                // 去掉盘符前多余的反斜杠（形如 "\C:"）
                if (man.Length >= 3 && man[0] == '\\' && man[2] == ':')
                    man = man.TrimStart('\\');
                // 兜底：若仍有形如 "/C:" 开头的，也剥掉
                if (man.Length >= 3 && man[0] == '/' && man[2] == ':')
                    man = man.Substring(1);
                // Returns the folder that holds the manifest file; an exception thrown here on a
                // malformed path is absorbed by SafeDir.
                return Path.GetDirectoryName(man);
            }
        }

        private static string LocalAppDataDir()
        {
            string la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Builds <LocalApplicationData>\Programs\DratetraOffice\vsto, and yields nothing when
            // the special folder cannot be resolved.
            return string.IsNullOrEmpty(la) ? null : Path.Combine(la, "Programs", "DratetraOffice", "vsto");
        }
    }
}
