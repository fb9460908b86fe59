using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services;

/// <summary>install_id 确保注册编排:EnsureRegistered = 算/缓存指纹 → Register → 落盘。
/// **纯编排(可单测)**:指纹获取器 + 注册通道 + 配置读写全部注入。
///
/// 复用 <see cref="AppConfig"/> 的属性(InstallId/Fingerprint/Registered/LegacyInstallId + SetInstalled)。
/// 全程 try/catch 兜底不抛:读不到机器标识(指纹为 "")→ 静默跳过。</summary>
public sealed class InstallRegistrar
{
    private readonly AppConfig _config;
    private readonly IRegisterChannel _channel;
    private readonly Func<string> _machineGuid;

    /// <param name="machineGuid">可注入的 MachineGuid 获取器;测试传假实现(跨平台测试不依赖真实 HKLM)。缺省
    /// 用 FingerprintComputer.GetMachineGuid(Windows 读注册表 MachineGuid,其他系统读 /etc/machine-id;读不到返回 "",本类整体静默跳过)。</param>
    public InstallRegistrar(AppConfig config, IRegisterChannel channel, Func<string>? machineGuid = null)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _machineGuid = machineGuid ?? FingerprintComputer.GetMachineGuid;
    }

    public string InstallId => _config.InstallId;
    public string LegacyInstallId => _config.LegacyInstallId;

    /// <summary>确保 install 已注册。
    /// 一次完整尝试 = <see cref="EnsureRegisteredOnceAsync"/>(读配置→算指纹→POST→落盘);成功(含已注册/刚注册/强制刷新)即返回 true;
    /// 失败则共最多尝试 <paramref name="maxAttempts"/> 次(两次尝试之间 500ms 冷却),仍全败返回 false。
    /// **默认 maxAttempts=1**:单次、无隐式重试。
    /// **force=true**:首次尝试跳过 Registered/InstallId 命中的短路、无条件重新指纹+注册;
    /// 指纹为空(读不到机器标识)仍静默跳过(→false)。</summary>
    public async Task<bool> EnsureRegisteredAsync(CancellationToken ct, int maxAttempts = 1, bool force = false)
    {
        // maxAttempts>=1:下限保护(0/负数当 1 单次尝试);上限由调用方控制。
        var attempts = Math.Max(1, maxAttempts);
        // attempts is at least 1, so the loop always runs once even for maxAttempts of 0 or less.
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            // 仅第一次尝试带 force;冷却只发生在两次尝试之间。
            if (await EnsureRegisteredOnceAsync(ct, attempt == 0 && force).ConfigureAwait(false)) return true;
            if (attempt < attempts - 1)
            {
                // There are at most attempts-1 delays, for example 3 attempts give at most 1 s of
                // waiting.
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch { return false; }   // Delay 被 ct 取消:剩余重试就地放弃
            }
        }
        return false;
    }

    /// <summary>一次注册请求:已注册(且非强制刷新)直接返回 true;
    /// 否则算/缓存指纹 → Register → 落盘 → true;指纹为空 → false;任何异常 → false(兜底不抛)。
    /// <paramref name="force"/>=true:跳过 Registered/InstallId 命中的短路,无条件重新指纹+注册。</summary>
    private async Task<bool> EnsureRegisteredOnceAsync(CancellationToken ct, bool force = false)
    {
        try
        {
            // 先把磁盘上的最新配置同步进本内存实例,再判定「已注册」:
            // 同机其他进程可能已完成注册,这里在对外使用 InstallId 之前先 Refresh 一次。
            _config.Refresh();
            // An already registered state counts only when an id is also present; Registered with
            // an empty InstallId still triggers registration.
            if (!force && _config.Registered && _config.InstallId.Length > 0) return true;

            var machineGuid = _machineGuid();
            // 仅 MachineGuid 为空才短路(读不到机器标识);force 模式也照常算+POST。
            if (machineGuid.Length == 0) return false;

            // 指纹:已落盘且是 64 位小写 hex 就用缓存,否则现算并保存
            if (!IsHex64(_config.Fingerprint))
            {
                // A malformed or stale cached fingerprint is replaced and saved before posting, so
                // a failed registration still keeps the new fingerprint.
                _config.Fingerprint = FingerprintComputer.Compute(machineGuid);
                _config.Save();
            }

            var id = await _channel.RegisterAsync(_config.Fingerprint, ct).ConfigureAwait(false);
            // An empty id counts as failure and nothing is written to config.
            if (id == null || id.Length == 0) return false;

            _config.SetInstalled(id);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Uppercase hex fails this check, which forces a recompute.
    /// </summary>
    private static bool IsHex64(string s) => s.Length == 64 && System.Linq.Enumerable.All(s, c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
}
