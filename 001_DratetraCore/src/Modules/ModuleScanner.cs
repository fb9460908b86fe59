/*
 * Finds module files on disk: unencrypted .dll files by directory listing, and .enc packages
 * through the registry, keeping only registered names that are valid and exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Dratetra.Core.Modules
{
    /// <summary>本地模块文件：用户自带的 .dll 模块，与登记在册的 .enc 安装包。</summary>
    public static class ModuleScanner
    {
        // 纯文件名：字母数字开头，只含字母、数字、点、下划线、短横，以 .enc 结尾（不能拼出路径）。
        private static readonly Regex EncName = new Regex(@"^[A-Za-z0-9_-][A-Za-z0-9._-]*\.enc$", RegexOptions.IgnoreCase);

        /// <summary>模块目录下用户自己放入的 .dll 模块（完整路径，按名排序）。</summary>
        public static IEnumerable<string> Scan(string modulesDir)
        {
            if (string.IsNullOrEmpty(modulesDir) || !Directory.Exists(modulesDir)) return new string[0];
            string[] files = Directory.GetFiles(modulesDir, "*.dll", SearchOption.TopDirectoryOnly);
            // Sorted case-insensitively so the order does not depend on the file system.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>登记文件中、且在模块目录里确实存在的 .enc 安装包（完整路径）。</summary>
        public static IEnumerable<string> ScanInstalledEnc(string modulesDir, string registryPath)
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(modulesDir)) return result;
            foreach (var e in UserModuleRegistry.Read(registryPath))
            {
                // Names that fail the pattern are skipped before being joined to the directory.
                if (!IsValidEncFile(e.File)) continue;
                string path = Path.Combine(modulesDir, e.File);
                if (File.Exists(path)) result.Add(path);
            }
            return result;
        }

        public static bool IsValidEncFile(string file)
        {
            return !string.IsNullOrEmpty(file) && EncName.IsMatch(file);
        }
    }
}
