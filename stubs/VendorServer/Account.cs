// Stand-in vendor server area: the account (sign-in) service — users from users.txt, bearer sessions, web handoff codes, local login link; membership and wallet answer unpaid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VendorServer
{
    // users.txt: one "email|password|display name" a line (# comments). Sessions and codes live in memory.
    // wallet.json {"<email>": <balance cents>} is written only by tests; without it every wallet is 0.
    public static class Account
    {
        private const int SessionDays = 7;
        private const int CodeSeconds = 300;
        private const int LinkStaleSeconds = 120;

        private sealed class Session { public string Email = "", Name = ""; public DateTime Expires; }
        private sealed class LinkEvent { public long Revision; public string Action = "", Code = "", Email = "", Name = ""; public DateTime At, Expires; }

        private static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Session> Codes = new Dictionary<string, Session>(StringComparer.Ordinal);
        private static readonly Dictionary<string, LinkEvent> Links = new Dictionary<string, LinkEvent>(StringComparer.Ordinal); // state dir → last event

        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod == "GET" && path == "/" && ctx.Request.QueryString["handoff"] != null) { Website(ctx); return true; }
            if (ctx.Request.HttpMethod == "GET" && path == "/api/auth/me") { Me(ctx, st); return true; }
            if (ctx.Request.HttpMethod != "POST" || !path.StartsWith("/api/auth/", StringComparison.Ordinal)) return false;
            switch (path)
            {
                case "/api/auth/login": Login(ctx, st); return true;
                case "/api/auth/logout": Logout(ctx); return true;
                case "/api/auth/handoff": Handoff(ctx); return true;
                case "/api/auth/handoff/exchange": Exchange(ctx); return true;
                case "/api/auth/link/publish": Publish(ctx, st); return true;
                case "/api/auth/link/pull": Pull(ctx, st); return true;
                default: return false;
            }
        }

        /// <summary>Email of the valid bearer session of the request; null without one.</summary>
        public static string? SessionEmail(HttpListenerContext ctx) => CurrentSession(ctx, out _)?.Email;

        /// <summary>Balance in cents from wallet.json (0 when absent).</summary>
        public static long Balance(ServerState st, string email)
        {
            lock (st.Gate) return st.Load<Dictionary<string, long>>("wallet.json").TryGetValue(email, out long c) ? c : 0;
        }

        /// <summary>Takes cents from the wallet; false (nothing taken) when the balance is short.</summary>
        public static bool Charge(ServerState st, string email, long cents, out long balance)
        {
            lock (st.Gate)
            {
                var wallet = st.Load<Dictionary<string, long>>("wallet.json");
                balance = wallet.TryGetValue(email, out long c) ? c : 0;
                if (balance < cents) return false;
                wallet[email] = balance -= cents;
                File.WriteAllText(st.PathOf("wallet.json"), JsonSerializer.Serialize(wallet));
                return true;
            }
        }

        private static void Login(HttpListenerContext ctx, ServerState st)
        {
            using var doc = ServerState.ReadJson(ctx);
            string email = doc == null ? "" : ServerState.Str(doc.RootElement, "email").Trim();
            string password = doc == null ? "" : ServerState.Str(doc.RootElement, "password");
            string? name = null;
            string users = st.PathOf("users.txt");
            if (File.Exists(users))
            {
                foreach (string line in File.ReadAllLines(users, Encoding.UTF8))
                {
                    string[] f = line.Split('|');
                    if (line.StartsWith("#", StringComparison.Ordinal) || f.Length < 2) continue;
                    if (string.Equals(f[0].Trim(), email, StringComparison.OrdinalIgnoreCase) && f[1] == password)
                    { email = f[0].Trim(); name = f.Length > 2 ? f[2].Trim() : email; break; }
                }
            }
            if (name == null) { ServerState.Reply(ctx, 401, "{\"error\":\"邮箱或密码错误。\"}"); return; }
            ServerState.Reply(ctx, 200, LoginJson(NewSession(email, name)));
        }

        private static string NewSession(string email, string name)
        {
            string token = RandomHex(24);
            lock (Sessions) Sessions[token] = new Session { Email = email, Name = name, Expires = DateTime.UtcNow.AddDays(SessionDays) };
            return token;
        }

        private static string LoginJson(string token)
        {
            Session s;
            lock (Sessions) s = Sessions[token];
            return "{\"token\":" + J(token) + ",\"expires_at\":" + J(Iso(s.Expires)) + ",\"user\":" + UserJson(s) + "}";
        }

        private static void Me(HttpListenerContext ctx, ServerState st)
        {
            if (!TrySession(ctx, out string token, out Session s)) return;
            ServerState.Reply(ctx, 200, "{\"user\":" + UserJson(s)
                + ",\"membership\":{\"plan\":\"free\",\"active\":false,\"expires_at\":\"\"}"
                + ",\"wallet\":{\"balance_cents\":" + Balance(st, s.Email).ToString(CultureInfo.InvariantCulture) + "}}");
        }

        private static void Logout(HttpListenerContext ctx)
        {
            if (!TrySession(ctx, out string token, out _)) return;
            lock (Sessions) Sessions.Remove(token);
            ServerState.Reply(ctx, 200, "{\"ok\":true}");
        }

        private static void Handoff(HttpListenerContext ctx)
        {
            if (!TrySession(ctx, out _, out Session s)) return;
            string code = NewCode(s);
            ServerState.Reply(ctx, 200, "{\"code\":" + J(code) + ",\"expires_at\":" + J(Iso(DateTime.UtcNow.AddSeconds(CodeSeconds))) + "}");
        }

        private static string NewCode(Session s)
        {
            string code = RandomHex(16);
            lock (Codes) Codes[code] = new Session { Email = s.Email, Name = s.Name, Expires = DateTime.UtcNow.AddSeconds(CodeSeconds) };
            return code;
        }

        /// <summary>Single-use code → session of the same user, or null when unknown or expired.</summary>
        private static Session? TakeCode(string code)
        {
            lock (Codes)
            {
                if (!Codes.TryGetValue(code ?? "", out var s)) return null;
                Codes.Remove(code!);
                return s.Expires > DateTime.UtcNow ? s : null;
            }
        }

        private static void Exchange(HttpListenerContext ctx)
        {
            if (!IsLoopback(ctx)) return;
            using var doc = ServerState.ReadJson(ctx);
            Session? s = TakeCode(doc == null ? "" : ServerState.Str(doc.RootElement, "code"));
            if (s == null) { ServerState.Reply(ctx, 401, "{\"error\":\"跳转凭证无效或已过期。\"}"); return; }
            ServerState.Reply(ctx, 200, LoginJson(NewSession(s.Email, s.Name)));
        }

        // Website stand-in: the page the add-in opens with ?handoff=<code> signs the browser in.
        private static void Website(HttpListenerContext ctx)
        {
            Session? s = TakeCode(ctx.Request.QueryString["handoff"]);
            string body = s == null ? "跳转凭证无效或已过期，请在插件中重新打开。" : "已登录：" + s.Name + "（" + s.Email + "）";
            ServerState.ReplyBytes(ctx, s == null ? 401 : 200, "text/html; charset=utf-8",
                Encoding.UTF8.GetBytes("<!DOCTYPE html><meta charset=\"utf-8\"><title>账号</title><p>" + body.Replace("&", "&amp;").Replace("<", "&lt;") + "</p>"));
        }

        // Local login link between the add-in and the local website: publish the signed-in (or signed-out) state, pull what changed.
        private static void Publish(HttpListenerContext ctx, ServerState st)
        {
            if (!IsLoopback(ctx) || !TrySession(ctx, out _, out Session s)) return;
            using var doc = ServerState.ReadJson(ctx);
            string action = doc == null ? "" : ServerState.Str(doc.RootElement, "action");
            if (action != "login" && action != "logout") { ServerState.Reply(ctx, 400, "{\"error\":\"联动动作非法。\"}"); return; }
            LinkEvent e;
            lock (Links)
            {
                long rev = Links.TryGetValue(st.Dir, out var last) ? last.Revision + 1 : 1;
                e = Links[st.Dir] = new LinkEvent
                {
                    Revision = rev, Action = action, Email = s.Email, Name = s.Name, At = DateTime.UtcNow,
                    Code = action == "login" ? NewCode(s) : "", Expires = DateTime.UtcNow.AddSeconds(CodeSeconds),
                };
            }
            ServerState.Reply(ctx, 200, "{\"revision\":" + e.Revision + "}");
        }

        private static void Pull(HttpListenerContext ctx, ServerState st)
        {
            if (!IsLoopback(ctx)) return;
            using var doc = ServerState.ReadJson(ctx);
            long seen = doc != null && doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("revision", out var r) && r.TryGetInt64(out long v) ? v : 0;
            LinkEvent? e;
            lock (Links) Links.TryGetValue(st.Dir, out e);
            if (e == null || e.Revision <= seen) { ServerState.Reply(ctx, 200, "{\"revision\":" + (e?.Revision ?? 0) + ",\"action\":\"none\",\"stale\":false}"); return; }
            bool stale = (DateTime.UtcNow - e.At).TotalSeconds > LinkStaleSeconds;
            ServerState.Reply(ctx, 200, "{\"revision\":" + e.Revision + ",\"action\":" + J(e.Action) + ",\"stale\":" + (stale ? "true" : "false")
                + ",\"code\":" + J(stale ? "" : e.Code) + ",\"email\":" + J(e.Email) + ",\"display_name\":" + J(e.Name)
                + ",\"expires_at\":" + J(Iso(e.Expires)) + "}");
        }

        private static Session? CurrentSession(HttpListenerContext ctx, out string token)
        {
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
            lock (Sessions) return Sessions.TryGetValue(token, out var s) && s.Expires > DateTime.UtcNow ? s : null;
        }

        private static bool TrySession(HttpListenerContext ctx, out string token, out Session s)
        {
            s = CurrentSession(ctx, out token)!;
            if (s != null) return true;
            ServerState.Reply(ctx, 401, "{\"error\":\"登录已过期，请重新登录。\"}");
            return false;
        }

        private static bool IsLoopback(HttpListenerContext ctx)
        {
            if (IPAddress.IsLoopback(ctx.Request.RemoteEndPoint.Address)) return true;
            ServerState.Reply(ctx, 403, "{\"error\":\"仅限本机。\"}");
            return false;
        }

        private static string UserJson(Session s) => "{\"email\":" + J(s.Email) + ",\"display_name\":" + J(s.Name) + "}";

        private static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        internal static string J(string s) => "\"" + Dratetra.Core.JsonLite.Esc(s ?? "") + "\"";

        private static string RandomHex(int bytes)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return string.Concat(b.Select(x => x.ToString("x2")));
        }
    }
}
