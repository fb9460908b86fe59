/*
 * Tests for the update pipeline. The orchestrator is run against a temporary pdf install whose
 * host-running flag, version and clock are plain fields, with a fake HTTP source whose delegate
 * either returns a zip built in memory or throws. The fake install is run repeatedly to step
 * through several outcomes: no update, waiting for the host, replace pending verification, commit
 * and rollback. Further tests cover the zip replacer's path rules, signature checks on packages,
 * manifest parsing and check-URL building.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using Dratetra.Core.Services;
using Dratetra.Tests.Core;
using global::WelneZo;
using Xunit;

namespace Dratetra.Tests.WelneZo
{
    public class UpdateTests
    {
        /// <summary>
        /// Each entry's content is "new:" plus its name, so a test can see which file came from the
        /// package. The archive is opened with leaveOpen so the stream survives its disposal. It is
        /// disposed before ToArray so the finished archive is written out.
        /// </summary>
        private static byte[] Zip(params string[] names)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var n in names)
                    using (var w = new StreamWriter(zip.CreateEntry(n).Open())) w.Write("new:" + n);
            return ms.ToArray();
        }

        private sealed class Http : IUpdateHttp
        {
            private readonly Func<byte[]> _get;
            public Http(Func<byte[]> get) { _get = get; }
            /// <summary>
            /// The URL is ignored. The delegate runs inside GetAsync itself, so a throwing delegate
            /// fails the call directly rather than returning a faulted task.
            /// </summary>
            public Task<byte[]> GetAsync(string url) => Task.FromResult(_get());
        }

        /// <summary>A pdf install in a temp folder, driven through the daemon's own PdfUpdateEnv.</summary>
        private sealed class PdfInstall
        {
            /// <summary>
            /// Two fresh directories: one holds the install tree, the other holds markers and
            /// backups.
            /// </summary>
            public readonly string Vsto = CoreTestEnv.NewDir(), State = CoreTestEnv.NewDir();
            public bool Running;
            public string Version = "7.0";
            /// <summary>
            /// The clock is fixed when the install is created and moves only when a test assigns
            /// Now.
            /// </summary>
            public DateTime Now = DateTime.UtcNow;
            public readonly PdfUpdateEnv Env;

            public PdfInstall()
            {
                Directory.CreateDirectory(Path.Combine(Vsto, "pdf"));
                File.WriteAllText(Exe, "old");
                // The lambdas read the fields at each call, so a test can change Running, Version
                // or Now between runs without rebuilding the environment.
                Env = new PdfUpdateEnv(Vsto, State, () => Running, () => Version, () => Now);
            }

            public string Exe => Path.Combine(Vsto, "pdf", "MileRex.exe");

            /// <summary>
            /// The installed version comes from the environment on every run. The manifest URL is
            /// never fetched because the fake HTTP source ignores it. The async run is blocked on
            /// so each call returns a finished outcome.
            /// </summary>
            public UpdateOutcome Run(Func<byte[]> get, string latest = "7.1") =>
                new UpdateOrchestrator(Env, new Http(get)).RunAsync(new UpdateManifest(latest, "http://127.0.0.1:1/p.zip"), Env.InstalledVersion())
                    .GetAwaiter().GetResult();

            /// <summary>
            /// Writes a marker as two lines: "version=..." and the time in round-trip ("O") format.
            /// </summary>
            public void Marker(string name, string version, DateTime utc) =>
                File.WriteAllText(Path.Combine(State, name), "version=" + version + "\ntime=" + utc.ToString("O"));
        }

        [Fact]
        public void OrchestratorStopsBeforeReplacingWhenNotNewerHostRunningUnsignedOrBadPackage()
        {
            var pdf = new PdfInstall();
            // A throwing delegate proves the outcome is decided before any download: equal or
            // older versions, and a running host.
            Func<byte[]> fail = () => throw new Exception("must not download");
            Assert.Equal(UpdateOutcome.None, pdf.Run(fail, "7.0.0"));
            Assert.Equal(UpdateOutcome.None, pdf.Run(fail, "6.9.99"));
            pdf.Running = true;
            Assert.Equal(UpdateOutcome.WaitingHost, pdf.Run(fail));
            pdf.Running = false;
            // The package passes through VerifyPdfPackage, which throws for this content (see the
            // signed-download cases below). The orchestrator reports that as SignatureFailed.
            Assert.Equal(UpdateOutcome.SignatureFailed, pdf.Run(() => SignedDownload.VerifyPdfPackage(Zip("pdf/MileRex.exe"))));
            Assert.Equal(UpdateOutcome.BadPackage, pdf.Run(() => new byte[0]));
            // Replace refuses the package: the backup is restored and nothing escapes the install.
            Assert.Equal(UpdateOutcome.BadPackage, pdf.Run(() => Zip("pdf/MileRex.exe", "../evil.txt")));
            // After a refused replace, the executable still holds "old", nothing exists outside
            // the install root and no replacement is recorded.
            Assert.Equal("old", File.ReadAllText(pdf.Exe));
            Assert.False(File.Exists(Path.Combine(pdf.Vsto, "..", "evil.txt")));
            Assert.False(pdf.Env.HasReplaced());
        }

        [Fact]
        public void OrchestratorReplacesThenCommitsOnTheNewVersionsOkMarker()
        {
            var pdf = new PdfInstall();
            Assert.Equal(UpdateOutcome.PendingVerify, pdf.Run(() => Zip("pdf/MileRex.exe", "pdf/lib/a.dll")));
            Assert.Equal("new:pdf/MileRex.exe", File.ReadAllText(pdf.Exe));
            Assert.True(File.Exists(Path.Combine(pdf.Vsto, "pdf", "lib", "a.dll")));
            // While a replace awaits verification, a second run reports PendingVerify again
            // without downloading.
            Assert.Equal(UpdateOutcome.PendingVerify, pdf.Run(() => throw new Exception("no second download")));
            pdf.Version = "7.1";
            // A startup-ok marker naming the new version, dated after the replace, lets the next
            // run commit. Committing deletes the backup directory.
            pdf.Marker("pdf-startup-ok.txt", "7.1", pdf.Now.AddSeconds(5));
            Assert.Equal(UpdateOutcome.Committed, pdf.Run(() => throw new Exception("no download")));
            Assert.False(pdf.Env.HasReplaced());
            Assert.False(Directory.Exists(Path.Combine(pdf.State, "update-backup-pdf")));
        }

        [Fact]
        public void OrchestratorRollsBackAndQuarantinesWhenTheNewVersionNeverStarts()
        {
            var pdf = new PdfInstall();
            Assert.Equal(UpdateOutcome.PendingVerify, pdf.Run(() => Zip("pdf/MileRex.exe")));
            pdf.Version = "7.1";
            pdf.Marker("pdf-startup-attempt.txt", "7.1", pdf.Now.AddSeconds(5));
            // Only a startup-attempt marker exists and the clock moves six minutes on. The next
            // run restores the old file and quarantines 7.1.
            pdf.Now = pdf.Now.AddMinutes(6);
            Assert.Equal(UpdateOutcome.RolledBack, pdf.Run(() => throw new Exception("no download")));
            Assert.Equal("old", File.ReadAllText(pdf.Exe));
            Assert.True(PdfUpdateEnv.IsQuarantined(pdf.State, "7.1"));
        }

        [Theory]
        [InlineData("../x.txt")]
        [InlineData("/abs.txt")]
        [InlineData("C:/x.txt")]
        [InlineData("a/./b.txt")]
        [InlineData("dup.txt|DUP.TXT")]
        [InlineData("d\\x.txt|d/x.txt")]
        public void ZipReplaceRefusesUnsafeOrAmbiguousNamesAndWritesNothing(string names)
        {
            var root = CoreTestEnv.NewDir();
            // A valid entry is placed first, so the empty-root check shows that nothing is written
            // even for entries before the refused one.
            var pkg = Zip(("ok.txt|" + names).Split('|'));
            Assert.Throws<InvalidOperationException>(() => ZipPatchReplacer.Replace(pkg, root));
            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.Throws<InvalidDataException>(() => ZipPatchReplacer.Replace(Encoding.UTF8.GetBytes("not a zip"), root));
        }

        [Theory]
        [InlineData(false, "SelneZo.dll|selnezo.DLL", "同名条目")]
        [InlineData(false, "readme.txt|sub/SelneZo.dll", "缺少 SelneZo.dll")]
        [InlineData(false, "SelneZo.dll|readme.txt", "验签失败")]
        [InlineData(false, "Dratetra.DemoBridge.exe|SelneZo.dll", "验签失败")]
        [InlineData(true, "pdf/a.txt|PDF/A.TXT|pdf/MileRex.exe", "同名条目")]
        [InlineData(true, "pdf/../x.dll|pdf/MileRex.exe", "非法路径")]
        [InlineData(true, "other.txt|pdf/MileRex.exe", "非 pdf/ 条目")]
        [InlineData(true, "pdf/readme.txt", "缺少 MileRex.exe")]
        [InlineData(true, "pdf/MileRex.exe", "验签失败")]
        public void SignedDownloadRefusesPackagesThatAreNotProvablySigned(bool pdf, string names, string why)
        {
            var pkg = Zip(names.Split('|'));
            Func<byte[], byte[]> verify = pdf ? SignedDownload.VerifyPdfPackage : SignedDownload.VerifyPackage;
            Assert.Contains(why, Assert.Throws<InvalidOperationException>(() => verify(pkg)).Message);
            // Bytes that start like a zip but are not a valid archive are refused with a message
            // for a damaged package.
            Assert.Contains("损坏", Assert.Throws<InvalidOperationException>(() => verify(Encoding.UTF8.GetBytes("PK broken"))).Message);
        }

        [Fact]
        public void ManifestParsingAndCheckUrls()
        {
            var m = UpdateChecker.ParseManifest("{\"latest\":\"1.2.3\",\"url\":\"http://127.0.0.1:9/pkg/client/1.2.3.zip\"}");
            Assert.Equal("1.2.3", m!.LatestVersion);
            Assert.Equal("http://127.0.0.1:9/pkg/client/1.2.3.zip", m.Url);
            Assert.Null(UpdateChecker.ParseManifest("{\"latest\":\"1.2.3\"}"));
            Assert.Null(UpdateChecker.ParseManifest("{\"latest\":\"\",\"url\":\"http://h/p.zip\"}"));
            // Manifests are rejected when the URL is missing or relative, or when latest is empty,
            // and so is a non-JSON body.
            Assert.Null(UpdateChecker.ParseManifest("{\"latest\":\"1.2\",\"url\":\"/pkg/p.zip\"}"));
            Assert.Null(UpdateChecker.ParseManifest("<html>502</html>"));

            // The base list is split on commas and trimmed, and trailing slashes are dropped. Both
            // query values are escaped, so the space becomes %20 and "+" becomes %2B.
            Assert.Equal(new[] { "http://a:1/api/update/check?install_id=i%20d&version=1.0.0%2Bx", "http://b/api/update/check?install_id=i%20d&version=1.0.0%2Bx" },
                         UpdateChecker.BuildCheckUrls("http://a:1/, http://b", "i d", "1.0.0+x"));
            Assert.Equal(new[] { "http://a:1/api/update/pdf/check?install_id=id&version=7.0" },
                         UpdateChecker.BuildPdfCheckUrls("http://a:1/", "id", "7.0"));
            // An empty base list yields no URLs.
            Assert.Empty(UpdateChecker.BuildCheckUrls("", "id", "1"));
        }
    }
}
