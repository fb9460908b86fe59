using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Modules;
using Xunit;

namespace Dratetra.Tests.Core
{
    /// <summary>Temp LocalApplicationData (XDG_DATA_HOME / HOME) for the whole test process; a temp one
    /// already set by another test class is kept, so the process never switches folders mid-run.</summary>
    internal static class CoreTestEnv
    {
        /// <summary>
        /// The new GUID gives each process its own folder; reading Root is what runs the static
        /// constructor, which ModulePipelineTests does in its constructor.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dratetra-core-" + Guid.NewGuid().ToString("N"));

        static CoreTestEnv()
        {
            Directory.CreateDirectory(Root);
            // Cleanup at exit ignores an IOException, so a file still held open only leaves the
            // folder behind.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
            Environment.SetEnvironmentVariable("HOME", Root);
            Environment.SetEnvironmentVariable("LOCALAPPDATA", Root);
            string current = Environment.GetEnvironmentVariable("XDG_DATA_HOME") ?? "";
            if (!current.StartsWith(Path.GetTempPath(), StringComparison.Ordinal))
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        }

        public static string DataDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice");
                // The assert stops a test if LocalApplicationData does not resolve under the temp
                // folder, so no test writes into the real user profile.
                Assert.StartsWith(Path.GetTempPath(), dir);
                return dir;
            }
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Small HTTP server on 127.0.0.1 answering each request through a handler.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(Func<HttpListenerRequest, string, (int status, byte[] body)> handler)
        {
            Url = "http://127.0.0.1:" + FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Requests are served one at a time on this background thread, each body read fully as
            // UTF-8 before the handler runs; GetContext throws once Dispose closes the listener,
            // which ends the loop.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    var (status, bytes) = handler(ctx.Request, body);
                    ctx.Response.StatusCode = status;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string Url { get; }

        /// <summary>A port on 127.0.0.1 that is free right now.</summary>
        public static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read back and released so that
            // HttpListener can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static byte[] Text(string s) => Encoding.UTF8.GetBytes(s);

        public void Dispose() => _listener.Close();
    }

    /// <summary>Host handed to modules: SelectionAddress is "B2", every other member answers its default.</summary>
    internal sealed class HostProxy : RealProxy
    {
        private HostProxy() : base(typeof(IDratetraHost)) { }

        public static IDratetraHost Create() => (IDratetraHost)new HostProxy().GetTransparentProxy();

        public override IMessage Invoke(IMessage msg)
        {
            var call = (IMethodCallMessage)msg;
            var ret = ((System.Reflection.MethodInfo)call.MethodBase).ReturnType;
            // Property getters arrive as get_ method calls; value types get their zero value
            // through Activator.CreateInstance, while void and reference types get null.
            object? value = call.MethodName == "get_SelectionAddress" ? "B2"
                : ret.IsValueType && ret != typeof(void) ? Activator.CreateInstance(ret) : null;
            return new ReturnMessage(value, null, 0, call.LogicalCallContext, call);
        }
    }

    /// <summary>Module packaged by the tests (the test assembly itself is the module image).</summary>
    public sealed class SampleModule : IDratetraModule
    {
        public const string RanKey = "dratetra.core.tests.ran";

        public string ModuleId => "sample";

        public ModuleManifest Manifest => new ModuleManifest
        {
            ModuleId = "sample",
            DisplayName = "示例模块",
            Category = "测试",
            FeatureIds = new[] { "sample.run" },
        };

        /// <summary>
        /// Storing the selection address lets a test read back whether the module ran and with
        /// which host.
        /// </summary>
        public void Run(IDratetraHost host) => AppDomain.CurrentDomain.SetData(RanKey, host.SelectionAddress);
    }
}
