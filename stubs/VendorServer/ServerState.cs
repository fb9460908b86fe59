// Stand-in vendor server: shared state folder, lock and HTTP/JSON helpers for every route area.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace VendorServer
{
    public sealed class ServerState
    {
        public ServerState(string dir)
        {
            Dir = Path.GetFullPath(dir);
            Directory.CreateDirectory(Dir);
        }

        /// <summary>State folder given on the command line; every area keeps its files below it.</summary>
        public string Dir { get; }

        /// <summary>Requests run on pool threads; take this lock around state reads and writes.</summary>
        public object Gate { get; } = new object();

        public string PathOf(params string[] parts) => Path.Combine(Dir, Path.Combine(parts));

        /// <summary>Reads the JSON state file name of the folder; a new T when it is absent. Callers hold Gate.</summary>
        public T Load<T>(string name) where T : new()
        {
            string path = PathOf(name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? new T() : new T();
        }

        public static bool Is(HttpListenerContext ctx, string method, string path) =>
            ctx.Request.HttpMethod == method && ctx.Request.Url.AbsolutePath == path;

        public static string ReadBody(HttpListenerContext ctx)
        {
            using var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            return r.ReadToEnd();
        }

        /// <summary>Parses the body as JSON; null when it is not valid JSON.</summary>
        public static JsonDocument? ReadJson(HttpListenerContext ctx)
        {
            try { return JsonDocument.Parse(ReadBody(ctx)); }
            catch (JsonException) { return null; }
        }

        public static void Reply(HttpListenerContext ctx, int status, string json) =>
            ReplyBytes(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json));

        public static void ReplyBytes(HttpListenerContext ctx, int status, string contentType, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.OutputStream.Close();
        }

        public static string Str(JsonElement obj, string name) =>
            obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

        public static bool IsHex(string s, int length)
        {
            if (s.Length != length) return false;
            foreach (var c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
