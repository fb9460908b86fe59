/*
 * Runs a feature by finding the installed module that declares its id and passing that module's id
 * to ModuleLoader.RunInstalled. An empty id, a missing host or an unmatched feature yields a
 * failed result instead.
 */
using System;
using System.Linq;
using Dratetra.Core.Abstractions;

namespace Dratetra.Core.Modules
{
    public static class FeatureRouter
    {
        public static ModuleRunResult Execute(string featureId, IDratetraHost host, string modulesDir, string registryPath)
        {
            if (string.IsNullOrEmpty(featureId))
            {
                return ModuleRunResult.Fail("功能 id 为空，无法路由。");
            }
            if (host == null)
            {
                return ModuleRunResult.Fail("宿主未初始化，无法执行功能。");
            }

            bool catalogStale;
            // Matching is ordinal and case-sensitive, and the first manifest that lists the id
            // wins.
            var manifest = ModuleLoader.LoadInstalledCached(modulesDir, registryPath, out catalogStale)
                .FirstOrDefault(m => m.FeatureIds != null && m.FeatureIds.Contains(featureId, StringComparer.Ordinal));
            if (manifest == null)
            {
                // With a stale catalog, a missing feature is reported as a version mismatch rather
                // than as not installed.
                return ModuleRunResult.Fail(catalogStale
                    ? ModuleFailureText.VersionMismatchMessage  // 版本不匹配 → 升级引导
                    : "该功能未安装，请在商城下载。");
            }
            return ModuleLoader.RunInstalled(manifest.ModuleId, host, modulesDir, registryPath);
        }
    }
}
