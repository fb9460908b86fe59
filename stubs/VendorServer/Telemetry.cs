// Stand-in vendor server area: ops telemetry (POST /) and L0 lines (POST /api/l0/batch), stored deduplicated, replying {"confirmed":N}.
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;

namespace VendorServer
{
    public static class Telemetry
    {
        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            if (ServerState.Is(ctx, "POST", "/")) { Ops(ctx, st); return true; }
            if (ServerState.Is(ctx, "POST", "/api/l0/batch")) { L0(ctx, st); return true; }
            return false;
        }

        // Body: [line, …], each an object with "id" and a numeric "seq". The leading run of valid
        // lines is confirmed; a line already held (same id and seq) is confirmed but not stored again.
        private static void Ops(HttpListenerContext ctx, ServerState st)
        {
            using var doc = ServerState.ReadJson(ctx);
            if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Array)
            { ServerState.Reply(ctx, 400, "{\"error\":\"bad_batch\"}"); return; }
            int confirmed;
            lock (st.Gate)
                confirmed = Store(st.PathOf("ops.jsonl"), doc.RootElement, line => KeyOf(line, "id", "seq"));
            ServerState.Reply(ctx, 200, "{\"confirmed\":" + confirmed + "}");
        }

        // Body: {"install_id":…,"lines":[…]}; each line is an ai_chat or behavior record.
        private static void L0(HttpListenerContext ctx, ServerState st)
        {
            using var doc = ServerState.ReadJson(ctx);
            var id = doc == null ? "" : ServerState.Str(doc.RootElement, "install_id");
            if (!ServerState.IsHex(id, 32) || !doc!.RootElement.TryGetProperty("lines", out var lines)
                || lines.ValueKind != JsonValueKind.Array)
            { ServerState.Reply(ctx, 400, "{\"error\":\"bad_batch\"}"); return; }
            int confirmed;
            lock (st.Gate)
            {
                Directory.CreateDirectory(st.PathOf("l0"));
                // The client numbers msg_seq/evt_seq per file, so a line is known by its whole text.
                confirmed = Store(st.PathOf("l0", id + ".jsonl"), lines, line =>
                {
                    var kind = ServerState.Str(line, "t");
                    return kind == "ai_chat" || kind == "behavior" ? line.GetRawText() : null;
                });
            }
            ServerState.Reply(ctx, 200, "{\"confirmed\":" + confirmed + "}");
        }

        private static string? KeyOf(JsonElement line, string idField, string seqField)
        {
            var id = ServerState.Str(line, idField);
            if (id.Length == 0 || !line.TryGetProperty(seqField, out var seq) || !seq.TryGetInt64(out var n)) return null;
            return id + "#" + n;
        }

        /// <summary>Appends the new lines of the leading valid run to file; returns how many were confirmed.</summary>
        private static int Store(string file, JsonElement array, System.Func<JsonElement, string?> key)
        {
            var held = new HashSet<string>();
            if (File.Exists(file))
                foreach (var old in File.ReadAllLines(file))
                {
                    using var d = JsonDocument.Parse(old);
                    var k = key(d.RootElement);
                    if (k != null) held.Add(k);
                }
            var add = new List<string>();
            int confirmed = 0;
            foreach (var line in array.EnumerateArray())
            {
                var k = line.ValueKind == JsonValueKind.Object ? key(line) : null;
                if (k == null) break;
                if (held.Add(k)) add.Add(line.GetRawText());
                confirmed++;
            }
            File.AppendAllLines(file, add);
            return confirmed;
        }
    }
}
