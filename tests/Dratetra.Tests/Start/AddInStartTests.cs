/*
 * Each test writes a config.json that points the add-in's server URLs at a local port with nothing
 * listening, creates a fresh AppDomain, and runs a static callback inside it. The callback builds
 * an Excel application, constructs ThisAddIn on it and drives its startup and ribbon callbacks.
 * Results come back across the domain boundary only through files under the temporary home and
 * through AppDomain.SetData/GetData. Each test unloads its domain in a finally block, so every
 * load starts with new static state.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml.Linq;
using Dratetra.Core.Modules;
using Dratetra.Tests.SelneZo;
using Dratetra.Tests.SelneZoUi;
using SelneZo;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace Dratetra.Tests.Start
{
    /// <summary>
    /// The add-in as Excel starts it: VSTO loads an add-in into an AppDomain of its own, creates ThisAddIn on the host's
    /// Application, runs its startup and calls its ribbon's callbacks. Each test is one such load under a temporary home.
    /// </summary>
    [Collection("SelneZoUi")]
    public sealed class AddInStartTests
    {
        /// <summary>
        /// config.json is written before the domain exists, so the add-in's startup inside it reads
        /// these URLs. DoCallBack runs the callback to completion, and the caller owns the returned
        /// domain and must unload it.
        /// </summary>
        private static AppDomain Load(TempHome home, CrossAppDomainDelegate run)
        {
            File.WriteAllText(home.DataFile("config.json"),
                "{\"telemetry_enabled\":false,\"server_url\":\"http://127.0.0.1:9\",\"mall_server_url\":\"http://127.0.0.1:9/modules\"}");
            // Reusing the current SetupInformation gives the new domain the same base directory,
            // so it resolves the same add-in and test assemblies.
            AppDomain domain = AppDomain.CreateDomain("SelneZo", null, AppDomain.CurrentDomain.SetupInformation);
            domain.DoCallBack(run);
            return domain;
        }

        /// <summary>
        /// Concatenates every file matching the pattern in the logs folder, in the order GetFiles
        /// returns them. If the logs folder does not exist, GetFiles throws instead of returning an
        /// empty string.
        /// </summary>
        private static string Log(TempHome home, string pattern) =>
            string.Concat(Directory.GetFiles(home.DataFile("logs"), pattern).Select(File.ReadAllText));

        [Fact]
        public void FreshLoad_WritesStaticCtorThenOnLoad()
        {
            using (var home = new TempHome())
            {
                AppDomain domain = Load(home, StartAndStop);
                try
                {
                    string[] steps = { };
                    // Polls at most 100 times at 50 ms, about 5 seconds, and stops as soon as two
                    // steps are read, so a startup log that appears late still passes.
                    for (int i = 0; i < 100 && steps.Length < 2; i++)
                    {
                        Thread.Sleep(50);
                        // Each line containing "step":" is split at that marker and cut at the
                        // next quote. For example, a line with "step":"OnLoad","x":1 yields
                        // OnLoad.
                        steps = Log(home, "startup-*.jsonl").Split('\n').Where(l => l.Contains("\"step\":\""))
                            .Select(l => l.Split(new[] { "\"step\":\"" }, StringSplitOptions.None)[1].Split('"')[0]).ToArray();
                    }
                    // Requires exactly these two steps in this order: the static constructor step
                    // is logged before OnLoad.
                    Assert.Equal(new[] { "StaticCtor", "OnLoad" }, steps);
                }
                finally { AppDomain.Unload(domain); }
            }
        }

        /// <summary>
        /// Runs inside the loaded domain: a workbook exists before ThisAddIn is constructed, then
        /// Startup and Shutdown run back to back.
        /// </summary>
        private static void StartAndStop()
        {
            var app = new Excel.Application();
            app.Workbooks.Add();
            var addIn = new ThisAddIn(app);
            addIn.Startup();
            addIn.Shutdown();
        }

        [Fact]
        public void CategoryItem_RunsInstalledFeatureBehindTheLease_UnknownFeatureSendsToTheMall()
        {
            using (var home = new TempHome())
            {
                // A mall package as a download leaves it: the sample module encrypted under its id, registered with its SHA-256.
                byte[] dll = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Dratetra.SampleModule.dll"));
                // The key is derived from the module id, so the file name, the id and the registry
                // entry must all use the same sample-amount id.
                byte[] enc = ModuleCrypto.EncryptBlob(dll, ModuleCrypto.DeriveModuleKey("sample-amount"));
                Directory.CreateDirectory(home.DataFile("modules"));
                File.WriteAllBytes(Path.Combine(home.DataFile("modules"), "sample-amount.enc"), enc);
                // The registry records the lowercase hex SHA-256 of the encrypted bytes, not of
                // the plain dll, with the plan "free".
                using (var sha = SHA256.Create())
                    UserModuleRegistry.Set(home.DataFile("user-modules.json"), "sample-amount.enc",
                        string.Concat(sha.ComputeHash(enc).Select(b => b.ToString("x2"))), "free");

                AppDomain domain = Load(home, ClickCategoryItems);
                try
                {
                    // The menu XML comes back through SetData. Single throws if no element, or
                    // more than one, carries this feature's tag.
                    XElement item = XElement.Parse((string)domain.GetData("menu")).Descendants().Single(e => (string)e.Attribute("tag") == "sample.amount-cn");
                    Assert.Equal("OnCatItemClick", (string)item.Attribute("onAction"));
                    string log = Log(home, "selnezo-*.log");
                    // With the server unreachable, the installed feature stops at the licence
                    // check, and both the ribbon line and the module result line must record that
                    // failure.
                    Assert.Contains("RIBBON feature sample.amount-cn -> FAIL 模块授权检查失败：", log);
                    Assert.Contains("MODULE result isError=True 模块授权检查失败：", log);
                    // A tag that no installed module provides is logged as a failure of its own
                    // kind, not as a licence failure.
                    Assert.Contains("RIBBON feature sample.unknown -> FAIL 该功能未安装，请在商城下载。", log);
                    // Neither click wrote a result into B1, and no lease file was left behind.
                    Assert.Null(domain.GetData("B1"));
                    Assert.False(File.Exists(home.DataFile("lease-sample-amount.json")));
                }
                finally { AppDomain.Unload(domain); }
            }
        }

        /// <summary>
        /// A1 holds 100 and is selected, so the feature has an input cell. Each click runs inside
        /// its own Answer("OK") scope.
        /// </summary>
        private static void ClickCategoryItems()
        {
            var app = new Excel.Application();
            app.Workbooks.Add();
            var ws = (Excel.Worksheet)app.ActiveSheet;
            ws.Range["A1"].Value2 = 100;
            ws.Range["A1"].Select();
            var addIn = new ThisAddIn(app);
            addIn.Startup();
            var ribbon = (DratetraRibbon)addIn.CreateRibbonExtensibilityObject();
            // The category menu is requested by the Id bCat11. The clicks carry their feature id
            // in Tag, which is the name the log reports for each click.
            AppDomain.CurrentDomain.SetData("menu", ribbon.GetCatContent(new RibbonControl { Id = "bCat11" }));
            using (new Answer("OK")) ribbon.OnCatItemClick(new RibbonControl { Id = "dyn_bCat11_sample.amount-cn", Tag = "sample.amount-cn" });
            using (new Answer("OK")) ribbon.OnCatItemClick(new RibbonControl { Id = "dyn_bCat11_x", Tag = "sample.unknown" });
            // Value2 of B1 is passed back as is; it is null when nothing was written there.
            AppDomain.CurrentDomain.SetData("B1", ws.Range["B1"].Value2);
            addIn.Shutdown();
        }
    }
}
