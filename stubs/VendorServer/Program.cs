// Stand-in for the vendor API server: HttpListener on 127.0.0.1 for local runs and tests (not the real service).
//
// Usage: mono VendorServer.exe <port> <stateDir>
//
// Extension point: every area of the server is a static class in its own file with
//     public static bool Handle(HttpListenerContext ctx, ServerState st)
// that answers the request and returns true when the method+path is its own, else returns false
// without touching the response. Program finds these classes by reflection (ordered by class
// name) and tries them in turn, so a new area (mall, account, AI gateway, cloud OCR ...) is added
// by dropping in a new file; nothing here needs to change. Areas must not claim each other's
// paths. Shared helpers (body reading, JSON replies, state folder, lock) are in ServerState.cs.
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;

namespace VendorServer
{
    internal static class Program
    {
        private delegate bool Handler(HttpListenerContext ctx, ServerState st);

        private static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: VendorServer.exe <port> <stateDir>");
                return 2;
            }
            var st = new ServerState(args[1]);
            var handlers = FindHandlers();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("VendorServer listening on http://127.0.0.1:" + port + "/ state=" + st.Dir
                              + " areas=" + string.Join(",", handlers.Select(h => h.Method.DeclaringType!.Name)));
            while (listener.IsListening)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx, st, handlers));
            }
            return 0;
        }

        private static Handler[] FindHandlers() =>
            typeof(Program).Assembly.GetTypes()
                .OrderBy(t => t.Name, StringComparer.Ordinal)
                .Select(t => t.GetMethod("Handle", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(HttpListenerContext), typeof(ServerState) }, null))
                .Where(m => m != null && m.ReturnType == typeof(bool))
                .Select(m => (Handler)Delegate.CreateDelegate(typeof(Handler), m!))
                .ToArray();

        private static void Serve(HttpListenerContext ctx, ServerState st, Handler[] handlers)
        {
            var path = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
            try
            {
                if (!handlers.Any(h => h(ctx, st))) ServerState.Reply(ctx, 404, "{\"error\":\"not_found\"}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(path + " -> " + ex.GetType().Name + ": " + ex.Message);
                try { ServerState.Reply(ctx, 500, "{\"error\":\"" + ex.GetType().Name + "\"}"); } catch { }
            }
            Console.WriteLine(path + " -> " + ctx.Response.StatusCode);
        }
    }
}
