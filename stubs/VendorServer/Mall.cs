// Stand-in vendor server area: the module mall — catalog.txt packed from the module DLLs in mall/, files/<name>, and a lease service that always refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Modules;

namespace VendorServer
{
    // Layout under the state folder: mall/*.dll are the modules to sell (IDratetraModule plug-ins);
    // each is packed once per content into mall/files/<id>.enc (ModuleCrypto.EncryptBlob with
    // DeriveModuleKey(id)) beside a manual mall/files/<id>.html; other files put in mall/files/ are served as they are.
    // Routes work with or without the "/modules" prefix that mall_server_url carries.
    public static class Mall
    {
        /// <summary>
        /// Serves the catalog and module files and answers the lease route. A file request first
        /// runs Catalog, so the .enc and .html of a newly added or changed DLL exist before the
        /// lookup. Catalog caches each result in a static dictionary keyed by state folder and DLL
        /// hash, so a failed pack is stored as an empty line and that DLL stays out of the catalog
        /// until its bytes change. Pack loads the assembly and instantiates the first concrete
        /// IDratetraModule type. It rounds the blob size up to whole kilobytes with a floor of one,
        /// so 1500 bytes gives "2 KB".
        /// </summary>
        private static readonly Regex FileName = new Regex(@"^[A-Za-z0-9._-]+$");
        private static readonly Dictionary<string, string> Packed = new Dictionary<string, string>(StringComparer.Ordinal); // state dir|dll sha → catalog line

        public static bool Handle(HttpListenerContext ctx, ServerState st)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path.StartsWith("/modules/", StringComparison.Ordinal)) path = path.Substring("/modules".Length);
            string method = ctx.Request.HttpMethod;
            if (method == "POST" && path == "/api/v1/module/lease") { Lease(ctx); return true; }
            if (method != "GET") return false;
            if (path == "/catalog.txt")
            {
                ServerState.ReplyBytes(ctx, 200, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(Catalog(st)));
                return true;
            }
            if (!path.StartsWith("/files/", StringComparison.Ordinal)) return false;
            string name = Uri.UnescapeDataString(path.Substring("/files/".Length));
            Catalog(st);
            string file = st.PathOf("mall", "files", name);
            if (!FileName.IsMatch(name) || name.StartsWith(".", StringComparison.Ordinal) || !File.Exists(file))
                ServerState.Reply(ctx, 404, "{\"error\":\"no_file\"}");
            else
                ServerState.ReplyBytes(ctx, 200, name.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                    ? "text/html; charset=utf-8" : "application/octet-stream", File.ReadAllBytes(file));
            return true;
        }

        // The lease service is a licence server: this stand-in refuses every request (403 = refused/revoked for LeaseGate).
        private static void Lease(HttpListenerContext ctx)
        {
            using var doc = ServerState.ReadJson(ctx);
            string module = doc == null ? "" : ServerState.Str(doc.RootElement, "module");
            Console.WriteLine("lease refused: module=" + module);
            ServerState.Reply(ctx, 403, "{\"error\":\"lease_refused\",\"module\":\"" + module.Replace("\"", "") + "\"}");
        }

        /// <summary>Packs new or changed module DLLs and returns the catalog, one line per module (ServerCatalogParser format).</summary>
        public static string Catalog(ServerState st)
        {
            string dir = st.PathOf("mall");
            var sb = new StringBuilder("# id|name|desc|file|sha256|size|category|badge|manual|license|features\n");
            if (!Directory.Exists(dir)) return sb.ToString();
            var files = Directory.GetFiles(dir, "*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            lock (st.Gate)
            {
                foreach (string dll in files)
                {
                    byte[] image = File.ReadAllBytes(dll);
                    string key = st.Dir + "|" + ModuleCrypto.Sha256Hex(image);
                    if (!Packed.TryGetValue(key, out string line))
                    {
                        try { line = Pack(st, image); }
                        catch (Exception ex) { Console.Error.WriteLine("mall: skip " + Path.GetFileName(dll) + ": " + ex.Message); line = ""; }
                        Packed[key] = line;
                    }
                    if (line.Length > 0) sb.Append(line).Append('\n');
                }
            }
            return sb.ToString();
        }

        private static string Pack(ServerState st, byte[] image)
        {
            Assembly asm = Assembly.Load(image);
            Type type = asm.GetTypes().First(t => typeof(IDratetraModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            var module = (IDratetraModule)Activator.CreateInstance(type);
            string id = module.ModuleId;
            if (!ModuleScanner.IsValidEncFile(id + ".enc")) throw new InvalidOperationException("bad module id " + id);
            ModuleManifest m = module.Manifest;
            var meta = asm.GetCustomAttributes<AssemblyMetadataAttribute>().ToDictionary(a => a.Key, a => Clean(a.Value));
            string Meta(string k) => meta.TryGetValue(k, out string v) ? v : "";
            var features = m.FeatureIds.Select(f => (Id: Clean(f).Replace(",", "").Replace(":", ""), Name: Meta("feature:" + f))).ToList();

            byte[] enc = ModuleCrypto.EncryptBlob(image, ModuleCrypto.DeriveModuleKey(id));
            Directory.CreateDirectory(st.PathOf("mall", "files"));
            File.WriteAllBytes(st.PathOf("mall", "files", id + ".enc"), enc);
            var manual = new StringBuilder();
            manual.Append("<!DOCTYPE html><meta charset=\"utf-8\"><title>").Append(Html(m.DisplayName)).Append("</title>\n")
                  .Append("<h1>").Append(Html(m.DisplayName)).Append("</h1>\n<p>").Append(Html(Meta("desc"))).Append("</p>\n<ul>\n");
            foreach (var f in features)
                manual.Append("<li>").Append(Html(f.Name.Length > 0 ? f.Name : f.Id)).Append("（").Append(f.Id).Append("）：先选中区域，再从功能区或商城运行。</li>\n");
            manual.Append("</ul>\n");
            File.WriteAllText(st.PathOf("mall", "files", id + ".html"), manual.ToString(), new UTF8Encoding(false));

            string license = Meta("license");
            return string.Join("|", id, Clean(m.DisplayName), Meta("desc"), id + ".enc", ModuleCrypto.Sha256Hex(enc),
                Math.Max(1, (enc.Length + 1023) / 1024) + " KB", Clean(m.Category), Meta("badge"), id + ".html",
                license.Length > 0 ? license : "free",
                string.Join(",", features.Select(f => f.Name.Length > 0 ? f.Id + ":" + f.Name.Replace(",", "，") : f.Id)));
        }

        private static string Html(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

        private static string Clean(string? s) => (s ?? "").Replace("|", "/").Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
