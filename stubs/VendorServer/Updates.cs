// Stand-in vendor server area: update manifests (GET /api/update/check, /api/update/pdf/check) and packages (GET /pkg/<channel>/<file>.zip) from releases/<channel>/<version>.zip.
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace VendorServer
{
    /// <summary>
    /// Manifest picks the zip whose name parses as the highest System.Version, skipping names that
    /// do not parse, and builds its URL on the request's own host. The /pkg route accepts only
    /// channel client or pdf plus a bare .zip name, else it answers 404.
    /// </summary>
    public static class Updates
    {
        // Channel "client": releases/client/<ver>.zip holds root SelneZo.dll, Dratetra*.dll/.exe …;
        // channel "pdf": releases/pdf/<ver>.zip holds pdf/** with pdf/MileRex.exe.
        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            if (ServerState.Is(ctx, "GET", "/api/update/check")) { Manifest(ctx, st, "client"); return true; }
            if (ServerState.Is(ctx, "GET", "/api/update/pdf/check")) { Manifest(ctx, st, "pdf"); return true; }
            var path = ctx.Request.Url.AbsolutePath;
            if (ctx.Request.HttpMethod != "GET" || !path.StartsWith("/pkg/", StringComparison.Ordinal)) return false;
            var parts = path.Substring(5).Split('/');
            var file = parts.Length == 2 && (parts[0] == "client" || parts[0] == "pdf")
                       && parts[1] == Path.GetFileName(parts[1]) && parts[1].EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                ? st.PathOf("releases", parts[0], parts[1]) : null;
            if (file == null || !File.Exists(file)) ServerState.Reply(ctx, 404, "{\"error\":\"no_package\"}");
            else ServerState.ReplyBytes(ctx, 200, "application/zip", File.ReadAllBytes(file));
            return true;
        }

        // {"latest":"<highest release>","url":"http://<host>/pkg/<channel>/<file>"}; 404 when the channel has none.
        // The query (install_id, version) is only logged: the client compares versions itself.
        private static void Manifest(HttpListenerContext ctx, ServerState st, string channel)
        {
            Console.WriteLine("update check " + channel + " install_id=" + ctx.Request.QueryString["install_id"]
                              + " version=" + ctx.Request.QueryString["version"]);
            var dir = st.PathOf("releases", channel);
            var best = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.zip")
                    .Select(f => new { File = Path.GetFileName(f), Ver = Parse(Path.GetFileNameWithoutExtension(f)) })
                    .Where(x => x.Ver != null).OrderByDescending(x => x.Ver).FirstOrDefault()
                : null;
            if (best == null) { ServerState.Reply(ctx, 404, "{\"error\":\"no_release\"}"); return; }
            var url = "http://" + ctx.Request.Url.Authority + "/pkg/" + channel + "/" + Uri.EscapeDataString(best.File);
            ServerState.Reply(ctx, 200, "{\"latest\":\"" + Path.GetFileNameWithoutExtension(best.File) + "\",\"url\":\"" + url + "\"}");
        }

        private static Version? Parse(string s) => Version.TryParse(s, out var v) ? v : null;
    }
}
