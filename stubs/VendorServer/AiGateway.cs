// Stand-in vendor server area: the AI gateway — streamed chat completions (SSE) whose reply is composed from the request, and a per-install daily quota.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VendorServer
{
    // ai-quota.json: {"limit": <rounds a day per install, default 30>, "used": {"<install>|<yyyy-MM-dd>": n}}.
    // User rounds count; system rounds (X-Round-Kind: system) are refused when the quota is used up but do not count.
    public static class AiGateway
    {
        private const long DefaultLimit = 30;
        private static readonly Regex Number = new Regex(@"-?\d+(?:\.\d+)?");

        private sealed class Quota
        {
            [JsonPropertyName("limit")] public long Limit { get; set; } = DefaultLimit;
            [JsonPropertyName("used")] public Dictionary<string, long> Used { get; set; } = new Dictionary<string, long>();
        }

        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            if (ServerState.Is(ctx, "POST", "/v1/chat/completions")) { Chat(ctx, st); return true; }
            if (ServerState.Is(ctx, "GET", "/api/ai/quota")) { QuotaReply(ctx, st); return true; }
            return false;
        }

        private static void QuotaReply(HttpListenerContext ctx, ServerState st)
        {
            string install = ctx.Request.Headers["X-Install-Id"] ?? "";
            if (install.Length == 0) { ServerState.Reply(ctx, 400, "{\"error\":\"missing_install_id\"}"); return; }
            lock (st.Gate)
            {
                var q = st.Load<Quota>("ai-quota.json");
                ServerState.Reply(ctx, 200, "{\"used\":" + Used(q, install) + ",\"limit\":" + q.Limit + "}");
            }
        }

        private static void Chat(HttpListenerContext ctx, ServerState st)
        {
            string install = ctx.Request.Headers["X-Install-Id"] ?? "";
            bool system = ctx.Request.Headers["X-Round-Kind"] == "system";
            using var doc = ServerState.ReadJson(ctx);
            if (install.Length == 0 || doc == null || doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("messages", out var messages) || messages.ValueKind != JsonValueKind.Array)
            {
                ServerState.Reply(ctx, 400, "{\"error\":\"bad_request\"}");
                return;
            }
            lock (st.Gate)
            {
                var q = st.Load<Quota>("ai-quota.json");
                long used = Used(q, install);
                if (used >= q.Limit)
                {
                    ServerState.Reply(ctx, 429, "{\"type\":\"quota_exhausted\",\"used\":" + used + ",\"limit\":" + q.Limit + "}");
                    return;
                }
                if (!system)
                {
                    q.Used[Key(install)] = used + 1;
                    File.WriteAllText(st.PathOf("ai-quota.json"), JsonSerializer.Serialize(q));
                }
            }

            // The reply comes from Compose, built from the request text rather than by a model,
            // and the request's "stream" field is never read. The chat completions API streams
            // only when "stream" is true and otherwise answers with one JSON chat.completion
            // object, but this stub always streams.
            string reply = Compose(messages, ServerState.Str(doc.RootElement, "model"));
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/event-stream; charset=utf-8";
            ctx.Response.SendChunked = true;
            var output = ctx.Response.OutputStream;
            void Send(string data)
            {
                byte[] b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
                output.Write(b, 0, b.Length);
                output.Flush();
            }
            string id = "chatcmpl-" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // Each chunk carries only id and choices. Chunks from the chat completions API also
            // carry "object":"chat.completion.chunk", "created" and "model", so clients that read
            // those fields will not find them here.
            Send("{\"id\":\"" + id + "\",\"choices\":[{\"index\":0,\"delta\":{\"role\":\"assistant\",\"content\":\"\"}}]}");
            for (int i = 0; i < reply.Length; i += 8)
                Send("{\"id\":\"" + id + "\",\"choices\":[{\"index\":0,\"delta\":{\"content\":" + Account.J(reply.Substring(i, Math.Min(8, reply.Length - i))) + "}}]}");
            Send("{\"id\":\"" + id + "\",\"choices\":[{\"index\":0,\"delta\":{},\"finish_reason\":\"stop\"}]}");
            Send("[DONE]");
            output.Close();
        }

        // The reply restates the last user message and works out what it can from it: the numbers it holds and the conversation so far.
        private static string Compose(JsonElement messages, string model)
        {
            var turns = messages.EnumerateArray().Where(m => m.ValueKind == JsonValueKind.Object).ToList();
            string query = turns.Where(m => ServerState.Str(m, "role") == "user").Select(m => ServerState.Str(m, "content")).LastOrDefault() ?? "";
            var sb = new StringBuilder();
            sb.Append("收到你的问题：「").Append(query.Trim()).Append("」。");
            var numbers = Number.Matches(query).Cast<Match>()
                .Select(m => decimal.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
            if (numbers.Count > 1)
                sb.Append("其中有 ").Append(numbers.Count).Append(" 个数字，合计 ").Append(numbers.Sum().ToString(CultureInfo.InvariantCulture))
                  .Append("，平均 ").Append(Math.Round(numbers.Average(), 4).ToString(CultureInfo.InvariantCulture)).Append("。");
            else if (numbers.Count == 1)
                sb.Append("其中的数字是 ").Append(numbers[0].ToString(CultureInfo.InvariantCulture)).Append("。");
            sb.Append("这是本次对话的第 ").Append(turns.Count(m => ServerState.Str(m, "role") == "user")).Append(" 个问题");
            if (model.Length > 0) sb.Append("（模型 ").Append(model).Append("）");
            sb.Append("。");
            return sb.ToString();
        }

        private static string Key(string install) => install + "|" + DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        private static long Used(Quota q, string install) => q.Used.TryGetValue(Key(install), out long n) ? n : 0;
    }
}
