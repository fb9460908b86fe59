// Stand-in vendor server area: install registration, POST /api/register (one install id per fingerprint, kept in installs.json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VendorServer
{
    /// <summary>
    /// Validates a 64-character lowercase hex fingerprint. Under the state lock it reuses or
    /// creates that fingerprint's install entry, refreshes its source and last-seen time, and
    /// rewrites installs.json before replying.
    /// </summary>
    public static class Register
    {
        public sealed class Install
        {
            [JsonPropertyName("install_id")] public string InstallId { get; set; } = "";
            [JsonPropertyName("source")] public string Source { get; set; } = "";
            [JsonPropertyName("registered_at")] public DateTime RegisteredAt { get; set; }
            [JsonPropertyName("last_seen")] public DateTime LastSeen { get; set; }
        }

        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            if (!ServerState.Is(ctx, "POST", "/api/register")) return false;
            using var doc = ServerState.ReadJson(ctx);
            var fp = doc == null ? "" : ServerState.Str(doc.RootElement, "fingerprint");
            if (!ServerState.IsHex(fp, 64)) { ServerState.Reply(ctx, 400, "{\"error\":\"bad_fingerprint\"}"); return true; }
            var source = ServerState.Str(doc!.RootElement, "source");
            string id;
            lock (st.Gate)
            {
                var all = st.Load<Dictionary<string, Install>>("installs.json");
                if (!all.TryGetValue(fp, out var inst))
                    all[fp] = inst = new Install { InstallId = Guid.NewGuid().ToString("N"), RegisteredAt = DateTime.UtcNow };
                inst.Source = source;
                inst.LastSeen = DateTime.UtcNow;
                File.WriteAllText(st.PathOf("installs.json"), JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
                id = inst.InstallId;
            }
            ServerState.Reply(ctx, 200, "{\"install_id\":\"" + id + "\"}");
            return true;
        }
    }
}
