/*
 * Compares the SHA-256 recorded at install with the one in the store catalog to spot outdated
 * modules.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Modules
{
    /// <summary>已装模块与商城目录的版本比对（按安装包 SHA-256）。</summary>
    public static class ModuleUpdateCheck
    {
        /// <summary>登记的 文件名 → 安装时 SHA-256。</summary>
        public static IEnumerable<KeyValuePair<string, string>> InstalledHashes(string registryPath)
        {
            // Lazy: the registry is read each time the result is enumerated.
            foreach (var e in UserModuleRegistry.Read(registryPath))
            {
                yield return new KeyValuePair<string, string>(e.File, e.Sha);
            }
        }

        /// <summary>目录给出了 SHA 且与安装时记录的不同（未记录也算）→ 需要更新。</summary>
        public static bool NeedsUpdate(string installedSha, string catalogSha)
        {
            if (string.IsNullOrWhiteSpace(catalogSha)) return false;
            // Trimmed and case-insensitive: " ABC" against "abc" is current, while a missing
            // installed hash against "abc" needs an update.
            return !string.Equals((installedSha ?? "").Trim(), catalogSha.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
