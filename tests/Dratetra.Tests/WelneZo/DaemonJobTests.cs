/*
 * Runs the WelneZo executable and the telemetry uploaders against a LoopbackServer whose handler
 * records each request and decides the reply. The config starts with the Legacy id. The tests
 * check that registration replaces it with the Issued id and keeps the old one as LegacyInstallId.
 * Each test works in a fresh directory from CoreTestEnv.NewDir.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Dratetra.Core.Services;
using Dratetra.Tests.Core;
using Xunit;

namespace Dratetra.Tests.WelneZo
{
    public class DaemonJobTests
    {
        /// <summary>
        /// The id written into config.json before registration.
        /// </summary>
        private const string Legacy = "0123456789abcdef0123456789abcdef";
        /// <summary>
        /// The id the server issues. The two values differ, so any replacement shows in configs and
        /// payloads.
        /// </summary>
        private const string Issued = "fedcba9876543210fedcba9876543210";

        /// <summary>
        /// Writes a config with telemetry off and no registration, so the handshake's consent flag
        /// must turn telemetry on.
        /// </summary>
        private static string WriteConfig(string dir, string serverUrl)
        {
            var path = Path.Combine(dir, "config.json");
            File.WriteAllText(path, "{\"install_id\":\"" + Legacy + "\",\"telemetry_enabled\":false,\"server_url\":\"" + serverUrl + "\"}");
            return path;
        }

        /// <summary>
        /// HOME and XDG_DATA_HOME point into the temporary home, so the process reads the config
        /// under .local/share/DratetraOffice. The test fails if the process has not exited within
        /// 60 seconds.
        /// </summary>
        private static int RunWelneZo(string home, string args)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WelneZo.exe"), args) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
            using var p = Process.Start(psi)!;
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }

        [Fact]
        public void HandshakeRegistersWithConsentAndExitCodeTellsTheResult()
        {
            var bodies = new ConcurrentQueue<string>();
            // The handler answers 503 while up is false and 200 with the Issued id once it is set
            // between runs.
            bool up = false;
            using var server = new LoopbackServer((req, body) =>
            {
                bodies.Enqueue(req.HttpMethod + " " + req.Url.AbsolutePath + " " + body);
                return up ? (200, LoopbackServer.Text("{\"install_id\":\"" + Issued + "\"}")) : (503, LoopbackServer.Text("{}"));
            });
            var home = CoreTestEnv.NewDir();
            var dataDir = Path.Combine(home, ".local", "share", "DratetraOffice");
            Directory.CreateDirectory(dataDir);
            var cfgPath = WriteConfig(dataDir, server.Url);

            // Every attempt is refused, so the run exits 1 after three requests.
            Assert.Equal(1, RunWelneZo(home, "--handshake --telemetry-consent"));   // 3 tries, all refused
            Assert.Equal(3, bodies.Count);
            up = true;
            Assert.Equal(0, RunWelneZo(home, "--handshake --telemetry-consent"));

            var cfg = AppConfig.LoadAt(cfgPath);
            Assert.True(cfg.Registered);
            Assert.True(cfg.TelemetryEnabled);
            Assert.Equal(Issued, cfg.InstallId);
            Assert.Equal(Legacy, cfg.LegacyInstallId);
            // Index 3 is the first request of the second run. Its body carries a 64-hex
            // fingerprint and the source handshake.
            Assert.Matches("^POST /api/register \\{\"fingerprint\":\"[0-9a-f]{64}\",\"source\":\"handshake\"\\}$", bodies.ToArray()[3]);
        }

        [Fact]
        public void TelemetryFlushRegistersThenUploadsValidOpsLinesUnderTheIssuedId()
        {
            var posts = new ConcurrentQueue<string>();
            using var server = new LoopbackServer((req, body) =>
            {
                // Registration always answers with the Issued id. Only the other requests are
                // recorded.
                if (req.Url.AbsolutePath == "/api/register") return (200, LoopbackServer.Text("{\"install_id\":\"" + Issued + "\"}"));
                posts.Enqueue(req.Url.AbsolutePath + " " + body);
                return (200, LoopbackServer.Text("{\"confirmed\":2}"));
            });
            var dir = CoreTestEnv.NewDir();
            var cfg = AppConfig.LoadAt(WriteConfig(dir, server.Url));
            var logs = Path.Combine(dir, "logs");
            Directory.CreateDirectory(logs);
            var ops = Path.Combine(logs, "ops-20260101.jsonl");
            var first = "{\"t\":\"2026-01-01 10:00:00\",\"id\":\"" + Legacy + "\",\"seq\":5,\"type\":\"click\"}";
            // The unparseable middle line must not be sent; the two valid lines remain.
            File.WriteAllLines(ops, new[] { first, "not json", first.Replace("\"seq\":5", "\"seq\":6") });

            // A fixed fingerprint source keeps registration deterministic.
            var registrar = new InstallRegistrar(cfg, new HttpRegisterChannel(cfg.ServerUrl, "register"), () => "machine-a");
            using (var up = new TelemetryUploader(logs, new HttpTransport(cfg.ServerUrl), registrar: registrar))
                up.FlushAsync().GetAwaiter().GetResult();

            Assert.Equal(Issued, cfg.InstallId);
            // Each sent line has the Legacy id replaced by the Issued id. Both lines go to "/" as
            // one JSON array, and the file is gone once the server confirms them.
            var sent = first.Replace(Legacy, Issued);
            Assert.Equal("/ [" + sent + "," + sent.Replace("\"seq\":5", "\"seq\":6") + "]", Assert.Single(posts));
            Assert.False(File.Exists(ops));
        }

        [Fact]
        public void L0FlushSendsPriorDayLinesWithIdAndSeqAndKeepsUnconfirmedOnes()
        {
            var posts = new ConcurrentQueue<string>();
            int confirm = 1;
            using var server = new LoopbackServer((req, body) =>
            {
                posts.Enqueue(req.Url.AbsolutePath + " " + body);
                return (200, LoopbackServer.Text("{\"confirmed\":" + confirm + "}"));
            });
            var logs = CoreTestEnv.NewDir();
            // Only the prior day's file is eligible; today's file must stay untouched.
            var yesterday = Path.Combine(logs, "behavior-" + DateTime.Today.AddDays(-1).ToString("yyyyMMdd") + ".jsonl");
            var today = Path.Combine(logs, "behavior-" + DateTime.Today.ToString("yyyyMMdd") + ".jsonl");
            File.WriteAllLines(yesterday, new[] { "{\"t\":\"behavior\",\"a\":1}", "{\"t\":\"behavior\",\"a\":2}", "{\"t\":\"other\"}" });
            File.WriteAllLines(today, new[] { "{\"t\":\"behavior\",\"a\":3}" });

            using (var up = new L0Uploader(logs, new L0HttpTransport(server.Url, () => Issued), null, () => Issued))
            {
                up.FlushAsync().GetAwaiter().GetResult();
                // Only lines with t behavior are sent, each prefixed with install_id and evt_seq 1
                // and 2. With one line confirmed, the first is removed and the second stays in the
                // file, already stamped.
                Assert.Equal("/api/l0/batch {\"install_id\":\"" + Issued + "\",\"lines\":["
                             + "{\"install_id\":\"" + Issued + "\",\"evt_seq\":1,\"t\":\"behavior\",\"a\":1},"
                             + "{\"install_id\":\"" + Issued + "\",\"evt_seq\":2,\"t\":\"behavior\",\"a\":2}]}", Assert.Single(posts));
                Assert.Equal(new[] { "{\"install_id\":\"" + Issued + "\",\"evt_seq\":2,\"t\":\"behavior\",\"a\":2}", "{\"t\":\"other\"}" },
                             File.ReadAllLines(yesterday));
                // Confirming two on the next flush clears the remaining behavior line, which
                // leaves only the other line.
                confirm = 2;
                up.FlushAsync().GetAwaiter().GetResult();
            }
            Assert.Equal(new[] { "{\"t\":\"other\"}" }, File.ReadAllLines(yesterday));
            Assert.Single(File.ReadAllLines(today));
        }
    }
}
