/*
 * Runs the demo bridge end to end inside the test process. A shared fixture sets the data and
 * output folders through environment variables, installs an Office factory on OfficeCom, and
 * starts one JobManager and one HttpServer on a free loopback port. Tests submit validated specs
 * to that JobManager directly or over HTTP, poll each job until it is done or failed, and then
 * read the listing files and job fields that the builds report. One spec template, with its pick
 * and title swapped in, feeds the builds, and further tests check refusals from SpecValidator and
 * the HTTP routes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dratetra.DemoBridge;
using Xunit;

namespace Dratetra.Tests.DemoBridge
{
    /// <summary>One bridge as Program.Main joins it under Mono: the WPS stand-in behind OfficeCom.Factory, a JobManager on BridgeBuilder.Build and an HttpServer on loopback.</summary>
    public sealed class BridgeFixture
    {
        /// <summary>
        /// The folder name is unique per fixture, so separate runs never share data or output
        /// folders.
        /// </summary>
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "dratetra-bridge-" + Guid.NewGuid().ToString("N"));
        internal readonly JobManager Jobs;
        internal readonly int Port;

        public BridgeFixture()
        {
            // Environment variables are process-wide and are set before any job exists, so the
            // builds write under Root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("DRATETRA_PPT_OUT", Path.Combine(Root, "out"));
            // Replaces the Office factory for the whole process; nothing in the fixture restores
            // it.
            OfficeCom.Factory = WpsStandIn.WpsApps.Create;
            Jobs = new JobManager(BridgeBuilder.Build);
            Port = Dratetra.Tests.Core.LoopbackServer.FreePort();
            // Nothing here stops the server once it is started.
            new HttpServer(Jobs, Port).Start();
        }
    }

    public sealed class BridgeTests : IClassFixture<BridgeFixture>
    {
        /// <summary>
        /// Other tests alter this template by plain text replacement, so each snippet they replace
        /// must stay unique in it. "value":60 appears only in the mix entry (the kpi value is a
        /// string), and 98000 appears only in trend.values.
        /// </summary>
        private const string SpecJson = @"{""pick"":""PICK"",""title"":""TITLE"",""subtitle"":""华东区"",
 ""kpis"":[{""label"":""销售额"",""value"":""128 万"",""delta"":""+12%""}],
 ""trend"":{""labels"":[""7月"",""8月"",""9月""],""values"":[98000,112500.5,121000],""caption"":""月度销售额""},
 ""mix"":[{""label"":""门店"",""value"":60},{""label"":""外卖"",""value"":40}],
 ""table"":{""columns"":[""品类"",""销售额""],""rows"":[[""茶饮"",52000],[""烘焙"",""38,000""],[""零售"",null]]},
 ""insights"":[""小程序增长最快""],""sources"":[{""name"":""POS 流水"",""qty"":14952,""unit"":""笔""}],""closing"":""完""}";

        private readonly BridgeFixture _f;
        public BridgeTests(BridgeFixture f) { _f = f; }

        private static string Spec(string pick, string title) => SpecJson.Replace("PICK", pick).Replace("TITLE", title);

        // Submits through the validator, as the HTTP route does, and expects the build to finish.
        private Dictionary<string, object> Run(string pick, string title, string kind)
        {
            // Json.Deserialize feeds SpecValidator.Validate, which feeds Submit; the job id that
            // Submit returns is what WaitDone polls.
            var job = WaitDone(_f.Jobs, _f.Jobs.Submit(SpecValidator.Validate(Json.Deserialize(Spec(pick, title)))));
            Assert.Equal("done", job["status"]);
            Assert.Equal(kind, job["kind"]);
            return job;
        }

        /// <summary>
        /// Polls every 100 ms for up to 90 seconds. It returns on error as well as on done, so
        /// callers must check the status themselves.
        /// </summary>
        private static Dictionary<string, object> WaitDone(JobManager jobs, string id)
        {
            for (var until = DateTime.UtcNow.AddSeconds(90); DateTime.UtcNow < until; Thread.Sleep(100))
            {
                var job = jobs.Get(id);
                if ((string)job["status"] == "done" || (string)job["status"] == "error") return job;
            }
            throw new TimeoutException("job " + id);
        }

        [Fact]
        public void DeckJob_WritesEverySlideThePdfAndTheCharts()
        {
            // A null kind is expected for the deck pick.
            var job = Run("sale", "Q3 销售", null);
            Assert.Equal(6, job["slides"]);
            string listing = File.ReadAllText((string)job["file"]);
            // The listing file has one line per slide starting with "slide ", so six such lines
            // must match the slides count.
            Assert.Equal(6, listing.Split('\n').Count(l => l.StartsWith("slide ")));
            Assert.Contains("picture " + Path.Combine(OutputPaths.WorkDir(), "_charts", "trend.png"), listing);
            Assert.True(OutputPaths.FileOk((string)job["pdf"]));
            // A chart file over 10 000 bytes is taken as a drawn chart.
            foreach (var png in new[] { "trend.png", "mix.png" })
                Assert.True(new FileInfo(Path.Combine(OutputPaths.WorkDir(), "_charts", png)).Length > 10000, png + " is not drawn");
        }

        [Fact]
        public void SheetJob_WritesRowsWithNumbersAsNumbers()
        {
            var job = Run("loss", "门店损耗", "xlsx");
            // The three table rows of the spec become three sheet rows.
            Assert.Equal(3, job["rows"]);
            string listing = File.ReadAllText((string)job["file"]);
            // 52000 is a JSON number, so it is written as a number with a grouping format.
            // "38,000" is a JSON string, so it stays text under "@".
            Assert.Contains("B6 = 52000 format=\"#,##0.##\"", listing);
            Assert.Contains("B7 = \"38,000\" format=\"@\"", listing);
            Assert.Contains("freeze=A6", listing);
            // At least one recorded step must sit at 20 percent with no note.
            Assert.Contains((List<Dictionary<string, object>>)job["steps"], s => (int)s["percent"] == 20 && s["note"] == null);
        }

        [Fact]
        public void DocJob_WritesDocxWithTableAndPages()
        {
            var job = Run("staffdoc", "员工说明", "docx");
            Assert.Equal(1, job["pages"]);
            Assert.Null(job["pdf"]);
            string listing = File.ReadAllText((string)job["file"]);
            // In the docx listing, row 2 of the table shows the number 52000 quoted, that is, as
            // text.
            Assert.Contains("row 2: \"茶饮\" | \"52000\"", listing);
            // Insights are listed numbered from 1.
            Assert.Contains("\"1. 小程序增长最快\"", listing);
        }

        [Fact]
        public void PdfJob_ExportsPdfAndKeepsTheDocx()
        {
            var job = Run("pdf", "经营报告", "pdf");
            Assert.EndsWith(".pdf", (string)job["file"]);
            // For the pdf pick, the file and pdf fields name the same path, and the docx it was
            // exported from is kept.
            Assert.Equal(job["file"], job["pdf"]);
            Assert.EndsWith(".docx", (string)job["docx"]);
            Assert.True(OutputPaths.FileOk((string)job["docx"]) && OutputPaths.FileOk((string)job["pdf"]));
        }

        [Fact]
        public void JobManager_FailedBuildKeepsStepsAndNamesTheError()
        {
            // This builder reports 60 and then 40, then throws with an empty message, which
            // isolates how JobManager records a failure.
            var jobs = new JobManager(delegate(Dratetra.DemoBridge.Spec s, ProgressFn progress) {
                progress("a", 60);
                progress("b", 40);
                throw new InvalidOperationException("");
            });
            var job = WaitDone(jobs, jobs.Submit(new Dratetra.DemoBridge.Spec { Pick = "sale", Title = "x" }));
            Assert.Equal("error", job["status"]);
            // The error field is the exception's full type name.
            Assert.Equal(typeof(InvalidOperationException).FullName, job["error"]);
            // Percent stays at 60 after the lower report of 40, while both steps are still kept.
            Assert.Equal(60, job["percent"]);
            Assert.Equal(2, ((List<Dictionary<string, object>>)job["steps"]).Count);
            Assert.NotNull(job["finished_at"]);
        }

        [Fact]
        public void HttpRoutes_SubmitPollHealthAndRefusals()
        {
            var (status, body) = Http("POST", "/build", Spec("loss", "接口"));
            Assert.Equal(200, status);
            string id = (string)body["job_id"];
            // Waiting through JobManager before the GET keeps the route from being read while the
            // build is still running.
            WaitDone(_f.Jobs, id);
            (status, body) = Http("GET", "/job/" + id);
            Assert.Equal(200, status);
            Assert.Equal("done", body["status"]);
            Assert.Equal(3, body["rows"]);
            (status, body) = Http("GET", "/health");
            Assert.Equal(200, status);
            Assert.True(body.ContainsKey("queue"));

            (status, body) = Http("POST", "/build", Spec("loss", "接口").Replace("98000", "\"98000\""));
            // Quoting the first trend value turns it into a string, which validation refuses with
            // 400 and an error that names the field path.
            Assert.Equal(400, status);
            Assert.Contains("trend.values[0]", (string)body["error"]);
            // Truncated JSON also gives 400, while an unknown job id or an unknown path gives 404.
            Assert.Equal(400, Http("POST", "/build", "{\"pick\":").Item1);
            Assert.Equal(404, Http("GET", "/job/000000000000").Item1);
            Assert.Equal(404, Http("GET", "/nothing").Item1);
        }

        [Fact]
        public void Validate_RefusesNamingTheBadField()
        {
            // Each variant breaks one field, and the value is text that the exception message must
            // contain. The broken fields are an unsupported pick, a 61-character title, a row one
            // cell short, a mix value of 160, a negative qty and an empty trend label.
            var cases = new Dictionary<string, string>
            {
                { Spec("slides", "x"), "不支持的目标类型" },
                { Spec("sale", new string('长', 61)), "title 超过 60" },
                { Spec("sale", "x").Replace("[\"零售\",null]", "[\"零售\"]"), "table.rows[2]" },
                { Spec("sale", "x").Replace("\"value\":60", "\"value\":160"), "mix[0].value" },
                { Spec("sale", "x").Replace("14952", "-1"), "sources[0].qty" },
                { Spec("sale", "x").Replace("\"9月\"", "\"\""), "trend.labels[2] 不能为空" },
            };
            foreach (var c in cases)
                Assert.Contains(c.Value, Assert.Throws<SpecException>(() => SpecValidator.Validate(Json.Deserialize(c.Key))).Message);
        }

        private (int, Dictionary<string, object>) Http(string method, string path, string body = null)
        {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + _f.Port + path);
            req.Method = method;
            // Setting Proxy to null keeps the loopback requests off any system proxy.
            req.Proxy = null;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                using (var s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return ((int)resp.StatusCode, (Dictionary<string, object>)Json.Deserialize(reader.ReadToEnd()));
        }
    }
}
