using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Dratetra.Core.Services;
using Dratetra.Tests.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SelneZo;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Dratetra.Tests.Vendor
{
    /// <summary>These tests move LocalApplicationData and share one add-in, so they run alone.</summary>
    [CollectionDefinition("Vendor", DisableParallelization = true)]
    public sealed class VendorCollection : ICollectionFixture<VendorCollection.Teardown>
    {
        /// <summary>Ends the stand-in server once the collection has run.</summary>
        public sealed class Teardown : IDisposable
        {
            public void Dispose() => VendorStand.Stop();
        }
    }

    /// <summary>
    /// One stand-in vendor server (its own process, 127.0.0.1, free port) with the sample module in its mall, one temporary
    /// LocalApplicationData whose config.json and bridge.conf point at it, and one add-in (stand-in Excel, mall window
    /// through the WebView2 stand-in) on its own UI thread. <see cref="Enter"/> gives each test a clean start.
    /// </summary>
    internal sealed class VendorStand : IDisposable
    {
        public const string Email = "alice@test.local", Password = "pw-alice";
        private static readonly Lazy<Shared> Instance = new Lazy<Shared>(() => new Shared());
        private readonly string _previousXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly ThisAddIn _previousAddIn = Globals.ThisAddIn;

        private VendorStand()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", S.Root);
            Assert.Equal(S.Root, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            foreach (string name in new[] { "modules", "catalog-cache.txt", "user-modules.json", "account-session.json" })
            {
                string p = Data(name);
                if (Directory.Exists(p)) Directory.Delete(p, true);
                else if (File.Exists(p)) File.Delete(p);
            }
            foreach (string lease in Directory.GetFiles(Path.Combine(S.Root, "DratetraOffice"), "lease-*.json")) File.Delete(lease);
            foreach (string state in new[] { "wallet.json", "ai-quota.json" }) File.Delete(Path.Combine(S.StateDir, state));
            Globals.ThisAddIn = S.AddIn;
            var cfg = AppConfig.Load(); // process-wide: it may have been read from another test's folder first
            cfg.ServerUrl = S.Url;
            cfg.MallServerUrl = S.Url + "/modules";
            Ui(() =>
            {
                Sheet.Cells.Clear();
                Sheet.Range["A1"].Select();
                DratetraRibbon.RefreshModules();
            });
        }

        private static Shared S => Instance.Value;

        public static VendorStand Enter() => new VendorStand();

        public static void Stop()
        {
            if (!Instance.IsValueCreated) return;
            try { S.Server.Kill(); } catch (InvalidOperationException) { }
        }

        public string Url => S.Url;
        public string StateDir => S.StateDir;
        public string SampleDll => S.SampleDll;
        public Excel.Worksheet Sheet => S.Sheet;

        public string Data(string name) => Path.Combine(S.Root, "DratetraOffice", name);

        public string Log() => Logs(S.Root);

        public void Ui(Action action) => S.UiForm.Invoke(action);

        public T Ui<T>(Func<T> fn) => (T)S.UiForm.Invoke(fn);

        /// <summary>Posts a message as the page would and returns the scripts the host pushed until one matches.</summary>
        public string Post(string json, Func<string, bool> until, int seconds = 60)
        {
            CoreWebView2 core = S.Core;
            int from = core.PushedScripts.Count;
            Ui(() => core.PostMessageFromPage(json));
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                var pushed = core.PushedScripts.Skip(from).ToList();
                var hit = pushed.FirstOrDefault(until);
                if (hit != null) return string.Join("\n", pushed);
                Thread.Sleep(50);
            }
            throw new TimeoutException("no matching push after " + json + ":\n" + string.Join("\n", core.PushedScripts.Skip(from)) + "\n" + Logs(S.Root));
        }

        /// <summary>Posts and waits for the state push with a status other than busy; returns its script.</summary>
        public string PostForStatus(string json) =>
            Post(json, s => s.StartsWith("onNative({type:'state'", StringComparison.Ordinal) && !s.Contains("kind:'busy'"))
                .Split('\n').Last(s => s.StartsWith("onNative({type:'state'", StringComparison.Ordinal) && !s.Contains("kind:'busy'"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousXdg);
            Globals.ThisAddIn = _previousAddIn;
        }

        /// <summary>The add-in's own log, for failure messages.</summary>
        private static string Logs(string root)
        {
            string dir = Path.Combine(root, "DratetraOffice", "logs");
            return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir, "selnezo-*.log").Select(File.ReadAllText)) : "";
        }

        private sealed class Shared
        {
            public readonly string Root = Path.Combine(Path.GetTempPath(), "dratetra-vendor-" + Guid.NewGuid().ToString("N"));
            public readonly string StateDir, Url, SampleDll;
            public readonly Process Server;
            public readonly Form UiForm;
            public Excel.Worksheet Sheet = null!;
            public ThisAddIn AddIn = null!;
            public CoreWebView2 Core = null!;

            public Shared()
            {
                AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
                Directory.CreateDirectory(Path.Combine(Root, "DratetraOffice"));
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

                // The server's mall sells the sample module; its users file holds one account.
                StateDir = Path.Combine(Root, "server");
                Directory.CreateDirectory(Path.Combine(StateDir, "mall"));
                SampleDll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dratetra.SampleModule.dll");
                File.Copy(SampleDll, Path.Combine(StateDir, "mall", "Dratetra.SampleModule.dll"));
                File.WriteAllText(Path.Combine(StateDir, "users.txt"), Email + "|" + Password + "|爱丽丝\n");
                string port = LoopbackServer.FreePort().ToString();
                Url = "http://127.0.0.1:" + port;
                // A process of its own: the OCR engine it loads and its sessions stay out of this test process.
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VendorServer.exe");
                bool mono = Type.GetType("Mono.Runtime") != null;
                var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + port + " \"" + StateDir + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["HOME"] = Path.Combine(Root, "server-home");
                start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Root, "server-home", "data");
                Server = Process.Start(start);
                using (var http = new HttpClient())
                    for (int i = 0; ; i++)
                    {
                        try { if (http.GetAsync(Url + "/modules/catalog.txt").Result.IsSuccessStatusCode) break; }
                        catch (AggregateException) when (i < 300) { Thread.Sleep(100); }
                    }

                File.WriteAllText(Path.Combine(Root, "DratetraOffice", "config.json"),
                    "{\"install_id\":\"" + Guid.NewGuid().ToString("N") + "\",\"telemetry_enabled\":false,\"server_url\":\"" + Url
                    + "\",\"mall_server_url\":\"" + Url + "/modules\"}");
                File.WriteAllText(Path.Combine(Root, "DratetraOffice", "bridge.conf"),
                    "{\"url\":\"" + Url + "/v1/chat/completions\",\"url_fallback\":\"" + Url + "/v1/chat/completions\",\"model\":\"stand-in\",\"token\":\"\"}");

                // The add-in on a UI thread of its own: stand-in Excel with one sheet, the mall window open.
                Form ui = null!;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    ui = new Form { ShowInTaskbar = false };
                    ui.Load += (s, e) =>
                    {
                        // Mono's WindowsFormsSynchronizationContext posts every await's continuation to one control, made on
                        // the first thread that touched WinForms; another test's thread may have made it and pump no more.
                        var post = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static);
                        var here = new Control();
                        here.CreateControl();
                        post?.SetValue(null, here);
                        var app = new Excel.Application();
                        app.Workbooks.Add();
                        Sheet = (Excel.Worksheet)app.ActiveSheet;
                        Globals.ThisAddIn = AddIn = new ThisAddIn(app);
                        _ = app.Hwnd;
                        MallFormV2.ShowSingleton();
                        ready.Set();
                    };
                    Application.Run(ui);
                }) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Assert.True(ready.Wait(30000), "UI thread did not start");
                UiForm = ui;
                // The page's first message, repeated until the window has wired its handlers.
                for (int i = 0; Core == null || Core.PushedScripts.Count == 0; i++)
                {
                    Assert.True(i < 100, "mall window did not answer\n" + Logs(Root));
                    Core = (CoreWebView2)UiForm.Invoke(new Func<CoreWebView2>(() =>
                    {
                        var core = Application.OpenForms.OfType<MallFormV2>().First().Controls.OfType<WebView2>().First().CoreWebView2;
                        core?.PostMessageFromPage("{\"type\":\"ai-events\",\"since\":\"0\"}");
                        return core!;
                    }));
                    Thread.Sleep(300);
                }
            }
        }
    }
}
