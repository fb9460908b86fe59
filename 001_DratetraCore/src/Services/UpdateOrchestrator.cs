/*
 * Runs one step of the update process per RunAsync call, relying on IUpdateEnv for disk state and
 * IUpdateHttp for the download. A previous replacement must be settled before any new download
 * starts. A new package is written only after a backup, so a failed replace can fall back to it.
 */
using System;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>一次更新编排(状态机,落盘细节全在 <see cref="IUpdateEnv"/>,下载+验签在 <see cref="IUpdateHttp"/>):
///   1. 上次已替换:新版加载成功 → CleanupBackup → Committed;加载失败 → RestoreBackup → RolledBack;还没结论 → PendingVerify
///   2. latest 不高于已装版本 → None
///   3. 宿主在运行 → WaitingHost(下一轮再试)
///   4. 下载验签:验签/解包拒绝(InvalidOperationException)→ SignatureFailed;空包 → BadPackage
///   5. Backup → Replace:替换失败 → 有备份就 RestoreBackup → BadPackage;成功 → PendingVerify(等新版加载的证词)</summary>
public sealed class UpdateOrchestrator
{
    private readonly IUpdateEnv _env;
    private readonly IUpdateHttp _http;

    public UpdateOrchestrator(IUpdateEnv env, IUpdateHttp http)
    {
        _env = env ?? throw new ArgumentNullException(nameof(env));
        _http = http ?? throw new ArgumentNullException(nameof(http));
    }

    public async Task<UpdateOutcome> RunAsync(UpdateManifest manifest, string installedVersion)
    {
        if (_env.HasReplaced())
        {
            if (_env.NewVersionLoadSucceeded()) { _env.CleanupBackup(); return UpdateOutcome.Committed; }
            if (_env.NewVersionLoadFailed()) { _env.RestoreBackup(); return UpdateOutcome.RolledBack; }
            return UpdateOutcome.PendingVerify;
        }
        // A null manifest or an equal version stops here; "1.10" beats "1.9" because segments
        // compare as numbers.
        if (manifest == null || CompareVersions(manifest.LatestVersion, installedVersion) <= 0) return UpdateOutcome.None;
        if (_env.IsHostRunning()) return UpdateOutcome.WaitingHost;

        byte[] pkg;
        // Other download errors (HTTP, timeout) propagate; the caller logs them as Skipped.
        try { pkg = await _http.GetAsync(manifest.Url).ConfigureAwait(false); }
        catch (InvalidOperationException) { return UpdateOutcome.SignatureFailed; }
        if (pkg == null || pkg.Length == 0) return UpdateOutcome.BadPackage;

        // Backup runs first so that RestoreBackup has a copy to return to if Replace throws.
        _env.Backup();
        try { _env.Replace(pkg, DateTime.UtcNow); }
        catch
        {
            // Any Replace failure ends as BadPackage; the backup is restored only if it exists.
            if (_env.BackupExists()) _env.RestoreBackup();
            return UpdateOutcome.BadPackage;
        }
        return UpdateOutcome.PendingVerify;
    }

    /// <summary>按数字段比较(缺的段当 0,段内只取前导数字,允许前缀 v 与逗号分隔):a&gt;b → 正数。</summary>
    public static int CompareVersions(string a, string b)
    {
        // The shorter version is padded with 0, so "v1.2" equals "1.2.0".
        var x = Segments(a); var y = Segments(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            long p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
            if (p != q) return p < q ? -1 : 1;
        }
        return 0;
    }

    private static long[] Segments(string v)
    {
        var parts = (v ?? "").Trim().TrimStart('v', 'V').Replace(',', '.').Split('.');
        var r = new long[parts.Length];
        for (int i = 0; i < parts.Length; i++)
        {
            var p = parts[i].Trim(); int k = 0;
            while (k < p.Length && char.IsDigit(p[k])) k++;
            // Only leading digits count, so "0rc1" gives 0. An empty or too-long segment also
            // leaves 0, because TryParse writes 0 on failure.
            long.TryParse(p.Substring(0, k), out r[i]);
        }
        return r;
    }
}
