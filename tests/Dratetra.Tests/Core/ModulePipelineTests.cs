/*
 * Runs the module pipeline against a LoopbackServer: the test assembly, encrypted with
 * ModuleCrypto, is downloaded, checked by SHA-256, recorded in a registry file, listed, routed to
 * and removed. LeaseGate, the catalog parser and disk cache, the update checks and the gallery
 * menu are checked on their own. All paths lie under CoreTestEnv's temp folders.
 */
using System;
using System.IO;
using System.Linq;
using Dratetra.Core.Common;
using Dratetra.Core.Modules;
using Dratetra.Core.Services;
using Xunit;

namespace Dratetra.Tests.Core
{
    [Collection("LocalAppData")]
    public class ModulePipelineTests
    {
        /// <summary>
        /// Touching Root runs CoreTestEnv's static constructor before any test resolves
        /// LocalApplicationData.
        /// </summary>
        public ModulePipelineTests() => Assert.NotNull(CoreTestEnv.Root);

        private static byte[] ModuleImage() => File.ReadAllBytes(typeof(SampleModule).Assembly.Location);

        [Fact]
        public void Crypto_RoundTrips_And_RefusesTamperedOrForeignPackages()
        {
            byte[] key = ModuleCrypto.DeriveModuleKey("amount");
            byte[] plain = System.Text.Encoding.UTF8.GetBytes("模块内容 module body");
            byte[] blob = ModuleCrypto.EncryptBlob(plain, key);

            Assert.Equal(plain, ModuleCrypto.DecryptBlob(blob, key));
            // The 24-byte UTF-8 text gives an 85-byte blob, asserted as the sum 5+16+32+32, so a
            // change to the package layout fails here.
            Assert.Equal(5 + 16 + 32 + 32, blob.Length);
            Assert.Equal(key, ModuleCrypto.DeriveModuleKey("amount"));
            Assert.NotEqual(key, ModuleCrypto.DeriveModuleKey("amount2"));

            byte[] tampered = (byte[])blob.Clone();
            // Byte 30 lies past the first 5+16 bytes; flipping one bit there is reported as
            // tampering.
            tampered[30] ^= 1;
            Assert.Contains("篡改", Assert.Throws<DratetraException>(() => ModuleCrypto.DecryptBlob(tampered, key)).Message);
            Assert.Throws<DratetraException>(() => ModuleCrypto.DecryptBlob(blob, ModuleCrypto.DeriveModuleKey("other")));
            byte[] badMagic = (byte[])blob.Clone();
            badMagic[0] = (byte)'X';
            Assert.Contains("魔数", Assert.Throws<DratetraException>(() => ModuleCrypto.DecryptBlob(badMagic, key)).Message);
            // The expected value is the well-known SHA-256 digest of abc, so Sha256Hex writes
            // lowercase hex with no separators.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad",
                ModuleCrypto.Sha256Hex(System.Text.Encoding.ASCII.GetBytes("abc")));
        }

        [Fact]
        public void Download_Install_List_Route_StopsAtLease_Uninstall()
        {
            byte[] package = ModuleCrypto.EncryptBlob(ModuleImage(), ModuleCrypto.DeriveModuleKey("sample"));
            string sha = ModuleCrypto.Sha256Hex(package);
            string? installHeader = null;
            using var server = new LoopbackServer((req, body) =>
            {
                // The package is served only at /modules/files/sample.enc, the lease endpoint
                // always answers 403, and anything else gets 404.
                if (req.Url.AbsolutePath == "/modules/files/sample.enc")
                {
                    installHeader = req.Headers["X-Install-Id"];
                    return (200, package);
                }
                if (req.Url.AbsolutePath == "/api/v1/module/lease") return (403, LoopbackServer.Text("{}"));
                return (404, LoopbackServer.Text("no"));
            });
            string mall = server.Url + "/modules";
            string dir = Path.Combine(CoreTestEnv.NewDir(), "modules");
            string reg = Path.Combine(CoreTestEnv.DataDir, "reg-" + Guid.NewGuid().ToString("N") + ".json");

            // A hash that does not match the package fails with a SHA-256 message and leaves
            // neither a file nor a registry entry.
            var bad = ModuleLoader.DownloadAndInstall(mall, "sample", new string('0', 64), "iid", dir, reg, "paid");
            Assert.False(bad.Success);
            Assert.Contains("SHA-256", bad.Message);
            Assert.False(File.Exists(Path.Combine(dir, "sample.enc")));
            Assert.Empty(ModuleUpdateCheck.InstalledHashes(reg));
            // An id with a parent-folder step is refused, and an id the server does not have
            // reports the HTTP 404.
            Assert.False(ModuleLoader.DownloadAndInstall(mall, "../x", sha, "iid", dir, reg, "paid").Success);
            Assert.Contains("404", ModuleLoader.DownloadAndInstall(mall, "missing", sha, "iid", dir, reg, "free").Message);

            // The hash is passed in upper case yet accepted, and the registry keeps it in the
            // lower case Sha256Hex produced; the install id travels in the X-Install-Id header.
            var ok = ModuleLoader.DownloadAndInstall(mall, "sample", sha.ToUpperInvariant(), "iid-1", dir, reg, "paid");
            Assert.True(ok.Success, ok.Message);
            Assert.Equal("iid-1", installHeader);
            Assert.Equal(package, File.ReadAllBytes(Path.Combine(dir, "sample.enc")));
            var entry = Assert.Single(UserModuleRegistry.Read(reg));
            Assert.Equal(("sample.enc", sha, "paid"), (entry.File, entry.Sha, entry.License));
            Assert.Equal(Path.Combine(dir, "sample.enc"), Assert.Single(ModuleScanner.ScanInstalledEnc(dir, reg)));

            var manifest = Assert.Single(ModuleLoader.LoadInstalled(dir, reg));
            Assert.Equal(("sample", "示例模块", "测试"), (manifest.ModuleId, manifest.DisplayName, manifest.Category));
            Assert.Equal(new[] { "sample.run" }, manifest.FeatureIds);

            // Pointing the config at the loopback mall lets the lease check reach the server,
            // whose 403 makes both routing and RunInstalled report the module as revoked.
            AppConfig.Load().MallServerUrl = mall;
            AppDomain.CurrentDomain.SetData(SampleModule.RanKey, null);
            var host = HostProxy.Create();
            Assert.Equal("该功能未安装，请在商城下载。", FeatureRouter.Execute("nope", host, dir, reg).Message);
            var routed = FeatureRouter.Execute("sample.run", host, dir, reg);
            Assert.Equal("模块授权已被吊销。", routed.Message);
            Assert.Equal("模块授权已被吊销。", ModuleLoader.RunInstalled("sample", host, dir, reg).Message);
            // The revoked lease stops the module before Run, so the mark in AppDomain data stays
            // null.
            Assert.Null(AppDomain.CurrentDomain.GetData(SampleModule.RanKey));

            // The registry file name is matched without regard to case, so SAMPLE.enc removes
            // sample.enc.
            UserModuleRegistry.Remove(reg, "SAMPLE.enc");
            Assert.Empty(UserModuleRegistry.Read(reg));
            Assert.Empty(ModuleLoader.LoadInstalledCached(dir, reg, out _));
        }

        [Fact]
        public void Run_UserModuleFile_GetsHost_AndFailuresAreMapped()
        {
            string dir = CoreTestEnv.NewDir();
            string dll = Path.Combine(dir, "mine.dll");
            // The test assembly copied as a plain dll runs without any package step and gets the
            // host, whose address B2 shows up in AppDomain data.
            File.WriteAllBytes(dll, ModuleImage());
            AppDomain.CurrentDomain.SetData(SampleModule.RanKey, null);

            var r = ModuleLoader.Run(dll, HostProxy.Create());
            Assert.True(r.Success, r.Message);
            Assert.Equal("B2", AppDomain.CurrentDomain.GetData(SampleModule.RanKey));
            Assert.Equal(new[] { dll }, ModuleScanner.Scan(dir));

            string junk = Path.Combine(dir, "junk.dll");
            File.WriteAllText(junk, "not an assembly");
            Assert.StartsWith("模块执行失败", ModuleLoader.Run(junk, HostProxy.Create()).Message);
            Assert.False(ModuleLoader.Run(Path.Combine(dir, "gone.dll"), HostProxy.Create()).Success);
            // A MissingMethodException as the inner exception counts as a version mismatch; a
            // plain message does not.
            Assert.True(ModuleFailureText.IsVersionMismatch(new InvalidOperationException("x", new MissingMethodException())));
            Assert.False(ModuleFailureText.IsVersionMismatch(new InvalidOperationException("disk full")));
        }

        [Fact]
        public void LeaseGate_Refuses_NoServer_ExpiredPastGrace_ClockRollback_Frozen_Revoked()
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Leases are stored as lease-<id>.json in the data folder, with issued and expires in
            // Unix seconds and a tier.
            string LeaseFile(string id) => Path.Combine(CoreTestEnv.DataDir, "lease-" + id + ".json");
            void WriteLease(string id, long issued, long expires, string tier)
            {
                Directory.CreateDirectory(CoreTestEnv.DataDir);
                File.WriteAllText(LeaseFile(id), "{\"issued\":" + issued + ",\"expires\":" + expires + ",\"tier\":\"" + tier + "\"}");
            }

            Assert.Contains("无法连接服务器", LeaseGate.Check("lg-none", "iid", "").Message);

            WriteLease("lg-expired", now - 20 * 86400, now - 8 * 86400, "pro");
            Assert.Contains("已过期", LeaseGate.Check("lg-expired", "iid", "").Message);

            string tier = "pro";
            string? requested = null;
            // The handler answers 403 for any body naming lg-revoked, and otherwise a lease valid
            // for a day whose tier is read from the variable at the time of the request.
            using var server = new LoopbackServer((req, body) =>
            {
                requested = body;
                if (body.Contains("lg-revoked")) return (403, LoopbackServer.Text("{}"));
                return (200, LoopbackServer.Text("{\"lease\":{\"issued\":" + now + ",\"expires\":" + (now + 86400) + ",\"tier\":\"" + tier + "\"}}"));
            });

            // An issued time an hour ahead of now is reported as the clock having been turned
            // back, even though the gate did post to the server, as the recorded body shows.
            WriteLease("lg-rollback", now + 3600, now - 10, "pro");
            Assert.Contains("时间回拨", LeaseGate.Check("lg-rollback", "iid", server.Url + "/modules").Message);
            Assert.Equal("{\"install_id\":\"iid\",\"module\":\"lg-rollback\"}", requested);

            // Changing tier changes what the server hands out: a frozen lease is refused, saved to
            // the lease file, and refused again from that file with no server.
            tier = "frozen";
            Assert.Contains("冻结", LeaseGate.Check("lg-frozen", "iid", server.Url + "/modules").Message);
            Assert.Contains("\"tier\":\"frozen\"", File.ReadAllText(LeaseFile("lg-frozen")));
            Assert.Contains("冻结", LeaseGate.Check("lg-frozen", "iid", "").Message);

            Assert.Equal("模块授权已被吊销。", LeaseGate.Check("lg-revoked", "iid", server.Url).Message);
            Assert.Equal("http://h/api/v1/module/lease", LeaseGate.BuildLeaseUrl("http://h/modules/"));
        }

        [Fact]
        public void Catalog_ParsesLines_CachesOnDisk_AndFlagsStaleInstalls()
        {
            // Fields are split on | in the order id, name, a third text, file, hash, size,
            // category, badge, manual, license and features; of these six lines only the two full
            // module lines survive, and the trailing \r does not reach the last feature name.
            string text = "# 商城目录\n"
                + "amount|金额工具|金额大写|amount.enc|ABC123|12 KB|财务|新|amount.html||amount.cn:金额大写, amount.en:英文金额\r\n"
                + "\n"
                + "broken line\n"
                + "noid||x|\n"
                + "ocr|识别|拍照识别|ocr.enc|ff|1 MB|办公|||paid\n";
            var list = ServerCatalogParser.Parse(text);
            Assert.Equal(new[] { "amount", "ocr" }, list.Select(m => m.Id));
            var a = list[0];
            Assert.Equal(("金额工具", "amount.enc", "ABC123", "财务", "新", "amount.html", "free"),
                (a.Name, a.File, a.Sha256, a.Category, a.Badge, a.Manual, a.License));
            // An empty license field defaults to free, and features are comma-separated id:name
            // pairs, trimmed around each pair.
            Assert.Equal(new[] { "amount.cn=金额大写", "amount.en=英文金额" }, a.Features.Select(f => f.Id + "=" + f.Name));
            Assert.Equal("paid", list[1].License);
            Assert.Empty(list[1].Features);
            Assert.Empty(ServerCatalogParser.Parse("<html>502 Bad Gateway</html>"));

            string path = Path.Combine(CoreTestEnv.NewDir(), "sub", "catalog-cache.txt");
            Assert.False(CatalogDiskCache.TryLoad(path, out string none));
            Assert.Equal("", none);
            CatalogDiskCache.Save(text, path);
            // Saving a blank text leaves the earlier cache in place; the first Save also created
            // the missing sub folder.
            CatalogDiskCache.Save("   ", path);
            Assert.True(CatalogDiskCache.TryLoad(path, out string loaded));
            Assert.Equal(text, loaded);
            // A UTF-8 byte-order mark at the start of the file is dropped on load, so the first id
            // reads x.
            File.WriteAllText(path, "\uFEFF" + "x|y|z|x.enc", new System.Text.UTF8Encoding(false));
            Assert.True(CatalogDiskCache.TryLoad(path, out loaded));
            Assert.Equal("x", Assert.Single(ServerCatalogParser.Parse(loaded)).Id);

            // Hashes compare without regard to case; an empty first value needs an update and an
            // empty second value does not.
            Assert.True(ModuleUpdateCheck.NeedsUpdate("abc", "ABD"));
            Assert.False(ModuleUpdateCheck.NeedsUpdate("abc", "ABC"));
            Assert.True(ModuleUpdateCheck.NeedsUpdate("", "abc"));
            Assert.False(ModuleUpdateCheck.NeedsUpdate("abc", ""));
            // Valid names use letters, digits, dash, underscore and dots and end in .enc; path
            // steps, a bare .enc and other extensions fail.
            Assert.True(ModuleScanner.IsValidEncFile("a-b_c.1.enc"));
            Assert.False(ModuleScanner.IsValidEncFile("../a.enc"));
            Assert.False(ModuleScanner.IsValidEncFile(".enc"));
            Assert.False(ModuleScanner.IsValidEncFile("a.dll"));

            string reg = Path.Combine(CoreTestEnv.NewDir(), "user-modules.json");
            UserModuleRegistry.Set(reg, "amount.enc", "abc123", "");
            // LoadInstalledCached compares the registry with the catalog in the default cache:
            // abc123 matches the catalog's ABC123 despite case, while 0ld does not, so stale turns
            // true.
            CatalogDiskCache.Save(text, CatalogDiskCache.DefaultPath());
            ModuleLoader.LoadInstalledCached(CoreTestEnv.NewDir(), reg, out bool stale);
            Assert.False(stale);
            UserModuleRegistry.Set(reg, "amount.enc", "0ld", "free");
            ModuleLoader.LoadInstalledCached(CoreTestEnv.NewDir(), reg, out stale);
            Assert.True(stale);
        }

        [Fact]
        public void DynamicGallery_BuildsWellFormedMenu_AndMergesFeatures()
        {
            var groups = new[]
            {
                new DynamicGallery.GalleryGroup { Name = "财务", Key = "fin", Items =
                {
                    new DynamicGallery.GalleryItem { FeatureId = "amount.cn", Label = "金额<大写>" },
                    new DynamicGallery.GalleryItem { FeatureId = "iit", Label = "个税 & 社保" },
                    new DynamicGallery.GalleryItem { FeatureId = "", Label = "丢弃" },
                } },
                new DynamicGallery.GalleryGroup { Name = "单项", Key = "one", Items = { new DynamicGallery.GalleryItem { FeatureId = "ocr", Label = "识别" } } },
            };
            // Labels containing < and & still give XML that parses, and the item with an empty
            // feature id gets no button.
            var menu = System.Xml.Linq.XElement.Parse(DynamicGallery.BuildMenuXml(groups, "cat1"));
            var buttons = menu.Descendants().Where(e => e.Name.LocalName == "button").ToList();
            Assert.Equal(new[] { "金额<大写>", "个税 & 社保", "识别" }, buttons.Select(b => (string)b.Attribute("label")));
            Assert.Equal(new[] { "amount.cn", "iit", "ocr" }, buttons.Select(b => (string)b.Attribute("tag")));
            Assert.All(buttons, b => Assert.Equal("OnCatItemClick", (string)b.Attribute("onAction")));
            // Button ids are built from the menu id passed in (cat1) and the feature id, not from
            // the group key.
            Assert.Equal("dyn_cat1_ocr", (string)buttons[2].Attribute("id"));
            Assert.Equal("ocr", (string)menu.Elements().Last().Attribute("tag"));

            var empty = System.Xml.Linq.XElement.Parse(DynamicGallery.BuildMenuXml(null, "cat2"));
            Assert.Equal("false", (string)empty.Elements().Single().Attribute("enabled"));

            // Feature ids and group keys match without regard to case: ocr moves to the end of the
            // fin group, iit keeps its place because no group has the key missing, and the empty
            // item stays.
            DynamicGallery.MergeFeatures(groups, new System.Collections.Generic.Dictionary<string, string> { ["OCR"] = "FIN", ["iit"] = "missing" });
            Assert.Equal(new[] { "amount.cn", "iit", "", "ocr" }, groups[0].Items.Select(i => i.FeatureId));
            Assert.Empty(groups[1].Items);
        }
    }
}
