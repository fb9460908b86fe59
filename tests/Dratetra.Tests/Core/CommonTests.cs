/*
 * Checks core helpers through their outputs only: the sheet-name, file-name and rename checks, the
 * two JSON readers, the OCR plan and usage parsers, and the telemetry path from JsonlEventWriter
 * through TelemetryLineFilter to TelemetryUploader posting to a LoopbackServer. Files go into
 * fresh folders from CoreTestEnv.NewDir, so each test starts empty.
 */
using System;
using System.IO;
using System.Linq;
using Dratetra.Core;
using Dratetra.Core.Common;
using Dratetra.Core.Diagnostics;
using Dratetra.Core.Ocr;
using Dratetra.Core.Services;
using Xunit;

namespace Dratetra.Tests.Core
{
    public class CommonTests
    {
        [Fact]
        public void Sanitizers_And_RenameValidator()
        {
            Assert.Equal("a_b_c_", SheetNameSanitizer.Sanitize("a:b/c*"));
            Assert.Equal("表", SheetNameSanitizer.Sanitize("  "));
            // The callback refuses every 31-character name not ending in ), so the forty x's end
            // up as 28 x's plus (2), still 31 characters, which the callback accepts.
            Assert.Equal(new string('x', 28) + "(2)", SheetNameSanitizer.Sanitize(new string('x', 40), n => n.Length == 31 && !n.EndsWith(")")));
            Assert.Equal("工作簿", FileNameSanitizer.Sanitize(" .. "));
            Assert.Equal("a_b", FileNameSanitizer.Sanitize("a/b"));
            string dir = Path.Combine("d", "e");
            // Every candidate path is reported as taken except the one ending in (3).xlsx, so that
            // is the path returned, with the number in parentheses after a space.
            Assert.Equal(Path.Combine(dir, "报表 (3).xlsx"),
                FileNameSanitizer.UniquePath(dir, "报表", p => !p.EndsWith("(3).xlsx")));

            Assert.Null(SheetRenameValidator.Validate(new[] { "a", "b" }, new[] { "x", "y" }));
            Assert.Equal("工作表列表与当前工作簿不一致，请刷新后重试。", SheetRenameValidator.Validate(new[] { "a" }, new[] { "x", "y" }));
            Assert.Equal("工作表名称不能为空。", SheetRenameValidator.Validate(new[] { "a" }, new[] { " " }));
            Assert.Contains("不允许的字符", SheetRenameValidator.Validate(new[] { "a" }, new[] { "a[1]" }));
            // Data and data count as the same name, so duplicates are found without regard to
            // case.
            Assert.Equal("重命名后会出现重名工作表「Data」。", SheetRenameValidator.Validate(new[] { "a", "b" }, new[] { "Data", "data" }));
        }

        [Fact]
        public void OcrDocPlan_And_Usage_ParseFromJson()
        {
            var plan = OcrDocPlan.Parse(@"{""doc_type"":""table"",""title"":""报销单"",""confidence"":0.93,""warnings"":[""w1"",[""a"",""b""]],
                ""table"":{""header_rows"":1,""cells"":[[""名称"",""金额""],[""餐费"",12.5,true],""skip""],
                  ""merges"":[{""r1"":0,""c1"":0,""r2"":0,""c2"":1}],""style"":{""header_bold"":false,""font_size_pt"":12}},
                ""blocks"":[{""type"":""list"",""ordered"":true,""items"":[""一"",""二""]},3]}");
            Assert.Equal(("table", "报销单", 0.93, "1.0"), (plan.DocType, plan.Title, plan.Confidence, plan.Version));
            // A nested warning array is joined with a newline into a single warning.
            Assert.Equal(new[] { "w1", "a\nb" }, plan.Warnings);
            // Rows are padded with empty strings to the widest row (3 columns here), numbers and
            // booleans become their text, and the row given as a plain string is dropped.
            Assert.Equal(new[,] { { "名称", "金额", "" }, { "餐费", "12.5", "true" } }, plan.Table.Cells);
            Assert.Equal(1, plan.Table.HeaderRows);
            Assert.Equal(1, Assert.Single(plan.Table.Merges).C2);
            Assert.False(plan.Table.Style.HeaderBold);
            Assert.Equal((12.0, "宋体"), (plan.Table.Style.FontSizePt, plan.Table.Style.FontFamily));
            var block = Assert.Single(plan.Blocks);
            Assert.True(block.Ordered);
            Assert.Equal(new[,] { { "a" } }, OcrDocPlan.Parse("{\"cells\":[[\"a\"]]}").Table.Cells);
            Assert.Throws<FormatException>(() => OcrDocPlan.Parse("[1]"));
            Assert.Throws<FormatException>(() => OcrDocPlan.Parse("{\"a\":}"));

            var usage = OcrUsage.Parse("{\"charged_cents\":120,\"balance_cents\":\"9\",\"balance_yuan\":3.0,\"cached\":true,\"model\":\"m\\u00e9\"}");
            Assert.Equal((120L, 0L, "3", true, "mé"), (usage.ChargedCents, usage.BalanceCents, usage.BalanceYuan, usage.Cached, usage.Model));
            // Unlike OcrDocPlan, a root that is not an object does not throw here; the fields keep
            // their zero defaults.
            Assert.Equal(0, OcrUsage.Parse("[]").ChargedCents);
        }

        [Fact]
        public void JsonMini_ReadsValues_RejectsJunk_MissingKeysAreNull()
        {
            var v = JsonMini.Parse(" {\"a\":[1,-2.5e1,\"x\\\"y\\n\",null,false],\"o\":{}} ");
            Assert.Equal(JsonKind.Array, v["a"].Kind);
            Assert.Equal(-25, v["a"].Array[1].NumberValue);
            Assert.Equal("x\"y\n", v["a"].Array[2].StringValue);
            Assert.Equal(JsonKind.Null, v["a"].Array[3].Kind);
            // Indexing a missing key yields the shared JsonValue.Null, which can be indexed again
            // without throwing.
            Assert.Same(JsonValue.Null, v["missing"]["deeper"]);
            Assert.False(v.TryGet("missing", out var none));
            Assert.NotNull(none);
            foreach (var bad in new[] { "", "{", "{\"a\" 1}", "[1,]", "01x", "\"abc", "{} x", "tru" })
                Assert.Throws<FormatException>(() => JsonMini.Parse(bad));
        }

        [Fact]
        public void JsonLite_EscapesAndFindsNestedKeys()
        {
            Assert.Equal("a\\\"b\\\\c\\n\\u0001", JsonLite.Esc("a\"b\\c\n\u0001"));
            Assert.Equal("", JsonLite.Esc(null!));
            string sse = "{\"choices\":[{\"delta\":{\"content\":\"你好\\n\\\"世界\\\"\"}}],\"usage\":{\"used\": 12,\"limit\":-3,\"ratio\":1.5}}";
            // The key is found at any depth of the text, here inside choices and delta, and
            // escapes in the value are decoded.
            Assert.True(JsonLite.TryGetString(sse, "content", out string content));
            Assert.Equal("你好\n\"世界\"", content);
            Assert.True(JsonLite.TryGetLong(sse, "used", out long used));
            Assert.Equal(12, used);
            Assert.True(JsonLite.TryGetLong(sse, "limit", out long limit));
            Assert.Equal(-3, limit);
            Assert.False(JsonLite.TryGetLong(sse, "ratio", out _));
            Assert.False(JsonLite.TryGetString(sse, "used", out _));
            Assert.False(JsonLite.TryGetString("{\"k\":null}", "k", out _));
            // A k that occurs only as a string value does not count as the key; the next case
            // finds it once it appears as a key.
            Assert.False(JsonLite.TryGetString("{\"x\":\"k\"}", "k", out _));
            Assert.True(JsonLite.TryGetString("{\"x\":\"k\",\"k\":\"v\"}", "k", out string v));
            Assert.Equal("v", v);
        }

        [Fact]
        public void TelemetryLines_PassTheUploadFilter()
        {
            string dir = CoreTestEnv.NewDir();
            var evt = new TrackedEvent
            {
                Type = "err", Op = "mall.open", Result = "fail", DurationMs = 42, InstallId = "legacy", Version = "1.2.3",
                Seq = TrackedEvent.NextSeq(),
                Error = new ErrorInfo { Type = "IOException", Message = "磁盘 \"满\"", StackTop = new[] { "at A()" }, InnerChain = "x", Trail = new[] { "f1" } },
            };
            new JsonlEventWriter(dir, "ops-").Append(evt);
            string line = File.ReadAllLines(Directory.GetFiles(dir, "ops-*.jsonl").Single()).Single();
            // The line starts with t as a timestamp to the second, then id, seq and type in that
            // order.
            Assert.Matches("^\\{\"t\":\"\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\",\"id\":\"legacy\",\"seq\":" + evt.Seq + ",\"type\":\"err\",", line);
            var parsed = JsonMini.Parse(line);
            Assert.Equal("磁盘 \"满\"", parsed["err"]["msg"].StringValue);
            Assert.Equal(42, parsed["ms"].NumberValue);

            // The line written under the legacy install id is accepted and rewritten to carry the
            // current id.
            string? prepared = TelemetryLineFilter.PrepareLine(line, "legacy", "current");
            Assert.NotNull(prepared);
            Assert.Contains("\"id\":\"current\"", prepared);
            Assert.NotNull(TelemetryLineFilter.PrepareLine(DaemonEventLines.Heartbeat("current", DateTime.Now), "", "current"));
            // A bare op event with nothing else set is refused, unlike the heartbeat line above.
            Assert.Null(TelemetryLineFilter.PrepareLine(new TrackedEvent { Type = "op" }.ToJson(), "", "current"));

            int posts = 0;
            string? firstBody = null;
            using (var server = new LoopbackServer((req, body) =>
            {
                // Only the first post is confirmed; every later one gets a 500.
                if (++posts > 1) return (500, LoopbackServer.Text(""));
                firstBody = body;
                return (200, LoopbackServer.Text("{\"confirmed\":1}"));
            }))
            {
                var writer = new JsonlEventWriter(dir, "ops-");
                writer.Append(new TrackedEvent { Type = "op", Op = "second", InstallId = "legacy", Seq = TrackedEvent.NextSeq() });
                writer.AppendRaw("{\"t\":\"x\",\"type\":\"no-id\"}");
                var uploader = new TelemetryUploader(dir, new HttpTransport(server.Url), new TelemetryUploaderOptions { BatchSize = 1 });
                uploader.FlushAsync().GetAwaiter().GetResult();
            }
            Assert.Equal(2, posts);
            // The first post is a JSON array holding the stored line unchanged, still with id
            // legacy.
            Assert.Equal("[" + line + "]", firstBody);
            // Afterwards only the event whose post failed is left in the file; the confirmed line
            // and the line without an id are gone.
            Assert.Contains("\"op\":\"second\"", File.ReadAllLines(Directory.GetFiles(dir, "ops-*.jsonl").Single()).Single());

            long a = TrackedEvent.NextSeq(), b = TrackedEvent.NextSeq();
            // Sequence numbers rise, and they exceed the Unix time of a day ago counted in
            // microseconds.
            Assert.True(b > a && a > DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeMilliseconds() * 1000);
        }
    }
}
