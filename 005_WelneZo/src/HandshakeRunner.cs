/*
 * Persists a requested telemetry consent change, runs one registration handshake, and turns the
 * result into a process exit code.
 */
using Dratetra.Core.Services;

namespace WelneZo
{
    internal static class HandshakeRunner
    {
        public static int Run(bool? telemetryConsent = null)
        {
            try
            {
                var cfg = AppConfig.Load();
                // The config is saved only when a consent value was passed and differs, so a plain
                // handshake never rewrites it.
                if (telemetryConsent.HasValue && cfg.TelemetryEnabled != telemetryConsent.Value)
                {
                    cfg.TelemetryEnabled = telemetryConsent.Value;
                    cfg.Save();
                }
                var reg = new InstallRegistrar(cfg, new HttpRegisterChannel(cfg.ServerUrl, "handshake"), null);
                var registered = reg.EnsureRegisteredAsync(System.Threading.CancellationToken.None, 3, true).GetAwaiter().GetResult();
                // Returns 0 when this call registered or the config already records a
                // registration. Any other result, or any exception, returns 1.
                return (registered || cfg.Registered) ? 0 : 1;
            }
            catch { return 1; }
        }
    }
}
