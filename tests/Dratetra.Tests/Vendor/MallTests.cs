/*
 * Drives the mall window's catalog, manual, download, run, feature and AI-chat messages through
 * VendorStand, then checks the files, registry and sheet cells they leave behind. Downloads take
 * their SHA-256 from the server catalog, so install tests depend on the catalog's pipe-separated
 * format. Sheet reads and writes go through v.Ui, the add-in's UI thread.
 */
using System.IO;
using System.Linq;
using Dratetra.Core.Modules;
using Microsoft.Office.Core;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.Vendor
{
    /// <summary>The mall window's messages, posted through the WebView2 stand-in as the page posts them, against the stand-in server.</summary>
    [Collection("Vendor")]
    public sealed class MallTests
    {
        /// <summary>
        /// A minimal IRibbonControl for GetCatContent: Id is the only settable member, Context is
        /// null and Tag is empty.
        /// </summary>
        private sealed class Control : IRibbonControl
        {
            public string Id { get; set; } = "";
            public object Context => null!;
            public string Tag => "";
        }

        /// <summary>
        /// Fetches the server catalog and takes the sample-amount line; First throws if that line
        /// is absent. The callers read field index 4 of it as the SHA-256.
        /// </summary>
        private static string MallCatalogLine(VendorStand v) =>
            new System.Net.Http.HttpClient().GetStringAsync(v.Url + "/modules/catalog.txt").Result.Split('\n').First(l => l.StartsWith("sample-amount|"));

        /// <summary>
        /// The name, file and SHA-256 travel in the message. Only the SHA-256 varies between calls.
        /// </summary>
        private static string Download(VendorStand v, string sha) =>
            v.PostForStatus("{\"type\":\"download\",\"name\":\"金额工具\",\"file\":\"sample-amount.enc\",\"sha\":\"" + sha + "\"}");

        [Fact]
        public void LoadCatalog_ListsServerModules_ThenDiskCache_ThenInstalledModules()
        {
            using var v = VendorStand.Enter();
            string state = v.PostForStatus("{\"type\":\"loadCatalog\"}");
            Assert.Contains("服务器目录已加载 · 共 1 个功能", state);
            Assert.Contains("id:'sample-amount',name:'金额工具（示例）'", state);
            Assert.Contains("manual:'sample-amount.html'", state);

            // The manual arrives as its own push type, so this waits for that push instead of a
            // state push.
            string manual = v.Post("{\"type\":\"getManual\",\"file\":\"sample-amount.html\"}", s => s.Contains("type:'manual'"));
            Assert.Contains("金额大写（sample.amount-cn）", manual);

            // The mall URL now points at a port with nothing listening. The catalog still lists
            // the module from catalog-cache.txt; once the cache is deleted, only installed modules
            // remain, and there are none here.
            Dratetra.Core.Services.AppConfig.Load().MallServerUrl = "http://127.0.0.1:9/modules";
            Assert.Contains("id:'sample-amount'", v.PostForStatus("{\"type\":\"loadCatalog\"}"));
            File.Delete(v.Data("catalog-cache.txt"));
            string local = v.PostForStatus("{\"type\":\"loadCatalog\"}");
            Assert.Contains("已下载功能 · 共 0 个", local);
            Assert.DoesNotContain("id:'sample-amount'", local);
        }

        [Fact]
        public void Download_RefusesBadSha_InstallsSample_RibbonShowsItsFeatures()
        {
            using var v = VendorStand.Enter();
            v.PostForStatus("{\"type\":\"loadCatalog\"}");
            string sha = MallCatalogLine(v).Split('|')[4];

            // Sixty-four zeros cannot match the real hash, and the refused download leaves no
            // file.
            Assert.Contains("SHA-256 不符", Download(v, new string('0', 64)));
            Assert.False(File.Exists(Path.Combine(v.Data("modules"), "sample-amount.enc")));

            Assert.Contains("「金额工具」已下载，功能区已出现", Download(v, sha));
            // The registry holds exactly one entry, with the hash taken from the catalog.
            Assert.Equal(sha, UserModuleRegistry.Read(v.Data("user-modules.json")).Single().Sha);
            // A new ribbon built on the UI thread lists the downloaded module's features in
            // category bCat11.
            string menu = v.Ui(() => new DratetraRibbon().GetCatContent(new Control { Id = "bCat11" }));
            Assert.Contains("金额大写", menu);
            Assert.Contains("sample.amount-en", menu);
        }

        [Fact]
        public void InstalledModule_RunAndAiFeature_EndAtTheLeaseRefusal()
        {
            using var v = VendorStand.Enter();
            v.PostForStatus("{\"type\":\"loadCatalog\"}");
            Download(v, MallCatalogLine(v).Split('|')[4]);
            v.Ui(() => { v.Sheet.Range["A1"].Value2 = 100; v.Sheet.Range["A1"].Select(); });
            string enc = Path.Combine(v.Data("modules"), "sample-amount.enc").Replace("\\", "\\\\");

            // Running the package and invoking its feature both end at a revoked licence. B1 stays
            // empty and no lease file is written.
            Assert.Contains("模块授权已被吊销", v.PostForStatus("{\"type\":\"run\",\"path\":\"" + enc + "\"}"));
            Assert.Contains("模块授权已被吊销", v.PostForStatus("{\"type\":\"execAction\",\"action\":\"feature\",\"range\":\"A1\",\"feature\":\"sample.amount-cn\"}"));
            Assert.Null(v.Ui(() => (object)v.Sheet.Range["B1"].Value2));
            Assert.False(File.Exists(v.Data("lease-sample-amount.json")));
        }

        [Fact]
        public void UserModule_Run_WritesChineseCapitalsBesideTheSelection()
        {
            using var v = VendorStand.Enter();
            Directory.CreateDirectory(v.Data("modules"));
            string dll = Path.Combine(v.Data("modules"), "amount.dll");
            File.Copy(v.SampleDll, dll);
            // A1 holds a number and A2 holds the text "100", both selected, so the module's result
            // for each row lands in column B beside it.
            v.Ui(() => { v.Sheet.Range["A1"].Value2 = 1234.5; v.Sheet.Range["A2"].Value2 = "100"; v.Sheet.Range["A1:A2"].Select(); });

            // A plain .dll copied into modules runs and succeeds, unlike the registered .enc
            // package in the test above.
            Assert.Contains("执行成功", v.PostForStatus("{\"type\":\"run\",\"path\":\"" + dll.Replace("\\", "\\\\") + "\"}"));
            Assert.Equal("壹仟贰佰叁拾肆元伍角", v.Ui(() => (object)v.Sheet.Range["B1"].Value2));
            Assert.Equal("壹佰元整", v.Ui(() => (object)v.Sheet.Range["B2"].Value2));
        }

        [Fact]
        public void AiChat_StreamsTheGatewayReply_ThenQuotaRefuses()
        {
            using var v = VendorStand.Enter();
            // A quota of one, so the second chat must be refused.
            File.WriteAllText(Path.Combine(v.StateDir, "ai-quota.json"), "{\"limit\":1}");
            // Waits until the stream ends with either done or error, so a failure does not hang
            // until the timeout.
            string chat = v.Post("{\"type\":\"ai-chat\",\"query\":\"12 加 30 是多少\",\"kind\":\"user\",\"chatId\":\"c1\"}",
                s => s.Contains("'done'") || s.Contains("'error'"));
            Assert.Contains("__dratetraAi('delta'", chat);
            // The reply reports two numbers summing to 42: 12 + 30.
            Assert.Contains("收到你的问题：「12 加 30 是多少」。其中有 2 个数字，合计 42", chat);

            // After one chat the quota shows one used out of one, with no error.
            Assert.Contains("\"used\":1,\"limit\":1,\"error\":false", v.Post("{\"type\":\"ai-quota\"}", s => s.Contains("'quota'")));
            string refused = v.Post("{\"type\":\"ai-chat\",\"query\":\"再问一次\",\"kind\":\"user\",\"chatId\":\"c2\"}",
                s => s.Contains("'quota_exhausted'") || s.Contains("'done'") || s.Contains("'error'"));
            // The second chat is refused for its own chatId with quota_exhausted, and carries the
            // used and limit counts.
            Assert.Contains("__dratetraAi('quota_exhausted',{\"chatId\":\"c2\",\"used\":1,\"limit\":1", refused);
        }
    }
}
