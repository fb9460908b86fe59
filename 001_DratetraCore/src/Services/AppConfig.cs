/*
 * Persists per-install settings as a flat JSON file under the local application data folder, and
 * Load caches one process-wide instance. LoadAt reads the file; when no valid install ID was
 * found, it generates one and tries to create the file exclusively, rereading it if another writer
 * got there first. Read and Field parse with plain string searches, so only the flat layout
 * BuildJson writes is understood. Save writes a uniquely named temp file and swaps it into place,
 * deleting the temp file on any failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Dratetra.Core.Services;

public sealed class AppConfig
{
    public const string DefaultMallServerUrl = "https://203.0.113.10:8443/modules";

    public string ServerUrl { get; set; } = "https://203.0.113.10:8443/,https://api.gateway-host.example";
    public string InstallId { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string LegacyInstallId { get; set; } = "";
    public string MallServerUrl { get; set; } = DefaultMallServerUrl;
    public bool TelemetryEnabled { get; set; } = false;
    public bool Registered { get; set; } = false;
    public bool BypassSignatureCheck { get; set; } = false;

    private static readonly object Gate = new();
    private static AppConfig? _instance;
    /// <summary>
    /// Only LoadAt sets this; with it null, Read, Refresh, Save and TryBootstrap do nothing.
    /// </summary>
    private string? _path;

    public static AppConfig Load()
    {
        lock (Gate)
        {
            // Later calls return the cached instance, so its settings go stale until Refresh is
            // called.
            if (_instance != null) return _instance;
            _instance = LoadAt(DefaultPath());
            return _instance;
        }
    }

    public static AppConfig LoadAt(string path)
    {
        var c = new AppConfig { _path = path };
        c.Read();
        // Empty here means the file was missing, unreadable, or failed the ID and closing-brace
        // check, so every other field still holds its default.
        if (c.InstallId.Length == 0)
        {
            c.InstallId = Guid.NewGuid().ToString("N");
            c.TryBootstrap();
        }
        return c;
    }

    public static string DefaultPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DratetraOffice", "config.json");

    public void Refresh()
    {
        // Failures are ignored and the current values stay; Read changes fields only when the file
        // passes its checks.
        try { if (_path != null) Read(); } catch { }
    }

    public void Save()
    {
        string? tmp = null;
        try
        {
            if (_path == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, BuildJson());
            // File.Replace needs an existing target, so a missing file falls back to a plain move;
            // an IOException gets one more Replace attempt before moving.
            try { File.Replace(tmp, _path, null); }
            catch (FileNotFoundException) { File.Move(tmp, _path); }
            catch (IOException) { try { File.Replace(tmp, _path, null); } catch (IOException) { File.Move(tmp, _path); } }
        }
        catch
        {
            try { if (tmp is { Length: > 0 } && File.Exists(tmp)) File.Delete(tmp); } catch { }
        }
    }

    private void TryBootstrap()
    {
        if (_path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // CreateNew fails with an IOException if the file already exists, and Read then adopts
            // the install ID already stored there if it is valid.
            using var fs = new FileStream(_path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            using var w = new StreamWriter(fs, new UTF8Encoding(false));
            w.Write(BuildJson());
        }
        catch (IOException) { Read(); }
        catch { }
    }

    private string BuildJson() =>
        "{\"install_id\":\"" + Esc(InstallId) +
        "\",\"telemetry_enabled\":" + (TelemetryEnabled ? "true" : "false") +
        ",\"server_url\":\"" + Esc(ServerUrl) +
        "\",\"bypass_signature_check\":" + (BypassSignatureCheck ? "true" : "false") +
        ",\"fingerprint\":\"" + Esc(Fingerprint) +
        "\",\"registered\":" + (Registered ? "true" : "false") +
        ",\"legacy_install_id\":\"" + Esc(LegacyInstallId) +
        "\",\"mall_server_url\":\"" + Esc(MallServerUrl) + "\"}";

    public void SetInstalled(string serverId)
    {
        // A server-assigned ID that differs from the local one keeps the old ID as
        // LegacyInstallId; an equal ID leaves LegacyInstallId unchanged.
        if (InstallId.Length > 0 && InstallId != serverId) LegacyInstallId = InstallId;
        InstallId = serverId;
        Registered = true;
        Save();
    }

    private void Read()
    {
        if (_path == null || !File.Exists(_path)) return;
        string json;
        try { json = File.ReadAllText(_path); } catch { return; }
        var id = Field(json, "install_id");
        // A file whose ID is not 32 hex digits, or which does not end with a closing brace, is
        // ignored entirely.
        if (!IsHex32(id) || !json.TrimEnd().EndsWith("}")) return;
        InstallId = id.ToLowerInvariant();
        Fingerprint = Field(json, "fingerprint");
        LegacyInstallId = Field(json, "legacy_install_id");
        var serverUrl = Field(json, "server_url");
        if (serverUrl.Length > 0) ServerUrl = serverUrl;
        // Upgrades the one known plain-http server prefix to https on every read.
        ServerUrl = ServerUrl.Replace("http://203.0.113.10:8443/", "https://203.0.113.10:8443/");
        var mallUrl = Field(json, "mall_server_url");
        if (mallUrl.Length > 0) MallServerUrl = mallUrl;
        // Flags are true only for the exact unquoted literal true; anything else reads as false.
        TelemetryEnabled = Field(json, "telemetry_enabled") == "true";
        Registered = Field(json, "registered") == "true";
        BypassSignatureCheck = Field(json, "bypass_signature_check") == "true";
    }

    /// <summary>
    /// Matches the 32-digit form that Guid.ToString("N") produces.
    /// </summary>
    private static bool IsHex32(string s) =>
        s.Length == 32 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
    private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");

    /// <summary>
    /// Uses the first ordinal match of "name": anywhere in the text. A quoted value runs to the
    /// next double quote and is unescaped, while an unquoted value runs to the next comma or
    /// closing brace and is trimmed, e.g. "registered": true, gives "true".
    /// </summary>
    private static string Field(string json, string name)
    {
        var key = "\"" + name + "\":";
        int i = json.IndexOf(key, StringComparison.Ordinal);
        if (i < 0) return "";
        int j = i + key.Length;
        while (j < json.Length && (json[j] == ' ' || json[j] == '\t')) j++;
        if (j < json.Length && json[j] == '"')
        {
            int e = json.IndexOf('"', j + 1);
            if (e < 0) return "";
            return Unesc(json.Substring(j + 1, e - j - 1));
        }
        int end = json.IndexOfAny(new[] { ',', '}' }, j);
        if (end < 0) end = json.Length;
        return json.Substring(j, end - j).Trim();
    }

    /// <summary>
    /// Reverses Esc, restoring quotes first and then backslashes.
    /// </summary>
    private static string Unesc(string s) => s.Replace("\\\"", "\"").Replace("\\\\", "\\");
}
