/*
 * Holds the chat endpoint settings (a primary and a fallback URL, a model name and a token) and
 * loads them from a small JSON file under the local application data folder. Load starts from the
 * defaults and overrides only the keys the file supplies.
 */
using System;
using System.IO;

namespace Dratetra.Core.Services
{
    /// <summary>
    /// 对话气泡直连配置。从 %LOCALAPPDATA%\DratetraOffice\bridge.conf 读取；
    /// 缺失/解析失败时用下方默认值。
    /// </summary>
    public sealed class ChatConfig
    {
        public const string DefaultGatewayUrl = "https://203.0.113.10:8443/v1/chat/completions";
        public const string DefaultFallbackUrl = "https://api.bridge.example/v1/chat/completions";
        public const string DefaultModel = "deepseek-chat";

        public string Url = DefaultGatewayUrl;
        public string UrlFallback = DefaultFallbackUrl;
        public string Model = DefaultModel;
        public string Token = "";

        public static ChatConfig Load(string? path = null)
        {
            var cfg = new ChatConfig();
            // Any exception, including one from reading the file, returns cfg as it stands at that
            // moment, so keys applied before the failure stay applied.
            try
            {
                path ??= DefaultPath();
                if (!File.Exists(path)) return cfg;
                var raw = File.ReadAllText(path).Trim();
                // The trimmed text must start with { and end with }, otherwise every default is
                // kept. Each key is read on its own, so a file holding only token keeps the
                // default URLs and model.
                if (!raw.StartsWith("{", StringComparison.Ordinal) || !raw.EndsWith("}", StringComparison.Ordinal)) return cfg;
                if (JsonLite.TryGetString(raw, "url", out var url)) cfg.Url = url;
                // 缺省时保留默认值
                if (JsonLite.TryGetString(raw, "url_fallback", out var urlFallback)) cfg.UrlFallback = urlFallback;
                if (JsonLite.TryGetString(raw, "model", out var model)) cfg.Model = model;
                if (JsonLite.TryGetString(raw, "token", out var token)) cfg.Token = token;
                return cfg;
            }
            catch { return cfg; }
        }

        /// <summary>
        /// Resolves to LocalApplicationData\DratetraOffice\bridge.conf for the current user.
        /// </summary>
        public static string DefaultPath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DratetraOffice", "bridge.conf");
    }
}
