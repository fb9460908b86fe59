/*
 * Drives AI chat actions through the add-in's Execute entry point on an in-memory workbook, then
 * checks both the returned parts and the cells afterwards. Exec returns a list of (text, kind)
 * parts: "ok", "error", "busy", or a confirmId and confirm pair for destructive actions. The cells
 * are set up with the Book helper, and several tests select a cell first to give actions an active
 * sheet. The tests share the "SelneZo" collection, so they never run in parallel with each other.
 */
using System.Linq;
using Microsoft.Office.Interop.Excel;
using SelneZo;
using Xunit;

namespace Dratetra.Tests.SelneZo
{
    /// <summary>AI actions as the chat panel sends them, through MallFormV2.Execute on a stand-in workbook.</summary>
    [Collection("SelneZo")]
    public class AiActionTests
    {
        /// <summary>
        /// Header row plus three scored rows at A1:B4, with scores 30, 10 and 20 in B2:B4.
        /// </summary>
        private static Book Scores() => new Book().Rows("A1",
            new object[] { "姓名", "分数" }, new object[] { "甲", 30.0 }, new object[] { "乙", 10.0 }, new object[] { "丙", 20.0 });

        [Fact]
        public void Read_Query_Ledger_AndWritesWaitWhileACellIsEdited()
        {
            // An empty target makes "read" describe the current selection, A1:B3.
            var b = Scores();
            b.R("A1:B3").Select();
            Assert.Contains("格式类型：A列=", b.Exec("read", "").Single().text);   // the selection snapshot describes each column's format
            var read = Assert.Single(b.Exec("read", "A1:B2"));
            Assert.Equal("ok", read.kind);
            Assert.Contains("甲", read.text);
            // queryCell is given a two-by-two range and comes back as an error, while queryRange
            // over a range succeeds.
            Assert.Equal("error", b.Exec("queryCell", "A1:B2").Single().kind);
            var q = b.Exec("queryRange", "A2:B3").Single();
            Assert.Equal("ok", q.kind);
            Assert.Contains("乙", q.text);

            // The format applied here is what the ledger for A1 is expected to list.
            b.Exec("fmt", "A1:B1", feature: "bold", arg: "1");
            Assert.Contains("bold", b.Exec("ledger", "A1").Single().text);

            // With Interactive off, as while a cell is being edited, a write returns "busy" but a
            // read still goes through; Interactive is turned back on so the later steps can run.
            b.App.Interactive = false;
            Assert.Equal("busy", b.Exec("fmt", "A1", feature: "bold", arg: "0").Single().kind);
            Assert.Equal("ok", b.Exec("read", "A1").Single().kind);
            b.App.Interactive = true;

            ((Worksheet)b.Wb.Worksheets.Add()).Range["A1"].Select();
            Assert.Contains("请先切换到目标表", b.Exec("fmt", "Sheet1!A1", feature: "bold", arg: "1").Single().text);
        }

        [Fact]
        public void Fmt_SubActions_SetTheFormats()
        {
            var b = Scores();
            b.R("A1").Select();
            // Each of the 13 features is applied in turn to B2:B4, and every one must report "ok".
            foreach (var (feature, arg) in new[] { ("fill", "红色"), ("fontcolor", "#0000FF"), ("border", ""), ("center", ""), ("numfmt", "百分比"),
                         ("size", "14"), ("italic", "1"), ("wrap", "1"), ("rowheight", "25"), ("colwidth", "12"), ("validation", "男,女"), ("comment", "注"), ("condfmt", ">15 红") })
                Assert.Equal("ok", b.Exec("fmt", "B2:B4", feature: feature, arg: arg).Single().kind);
            var r = b.R("B2:B4");
            // Colours use Excel's BGR order: red is 255 and #0000FF reads back as 16711680
            // (0xFF0000); -4108 is xlCenter.
            Assert.Equal((255.0, 16711680.0, (int)XlLineStyle.xlContinuous, -4108), ((double)r.Interior.Color, (double)r.Font.Color, (int)r.Borders[XlBordersIndex.xlEdgeTop].LineStyle, (int)r.HorizontalAlignment));
            Assert.Contains("%", (string)r.NumberFormat);
            Assert.Equal((14.0, true, true, 25.0, 12.0), ((double)r.Font.Size, (bool)r.Font.Italic, (bool)r.WrapText, (double)r.RowHeight, (double)r.ColumnWidth));
            Assert.Equal(("男,女", "注"), (b.R("B3").Validation.Formula1, b.R("B2").Comment.Text()));
            Assert.Equal(1, r.FormatConditions.Count);

            // An unknown colour name and a non-numeric size are both rejected as errors.
            var bad = b.Exec("fmt", "B2", feature: "fill", arg: "不是颜色").Single();
            Assert.Equal("error", bad.kind);
            Assert.Equal("error", b.Exec("fmt", "B2", feature: "size", arg: "大").Single().kind);

            // By condition: only the rows whose 分数 > 15 get bold.
            var c = b.Exec("fmt", "A1:B4", feature: "bold", arg: "1", condition: "{\"field\":\"B\",\"op\":\">\",\"value\":\"15\"}").Single();
            // Scores 30 and 20 pass > 15 but 10 does not, so rows 2 and 4 become bold across the
            // range and row 3 is left alone.
            Assert.Contains("匹配 2 行", c.text);
            Assert.Equal((true, false, true), ((bool)b.R("A2").Font.Bold, (bool)b.R("A3").Font.Bold, (bool)b.R("A4").Font.Bold));
        }

        [Fact]
        public void Sort_KeepsMergedBlocksTogether_AndPlainSortUsesExcel()
        {
            // Row 5 is empty and A4:A5 is merged, so the 20-score row and the blank row below it
            // must move together.
            var b = new Book().Rows("A1", new object[] { "名称", "分数" }, new object[] { "甲", 30.0 }, new object[] { "乙", 10.0 }, new object[] { "丙", 20.0 }, new object[] { null, null });
            b.R("A4:A5").Merge();
            b.R("A1").Select();
            var r = b.Exec("fmt", "A1:B5", feature: "sort", arg: "{\"key\":\"B\",\"order\":\"asc\"}").Single();
            Assert.Contains("含合并单元格安全排序", r.text);
            // In ascending order the result is 10, then the 20 block with its blank row, then 30,
            // so the merged block ends up at A3:A4.
            Assert.Equal(new object[] { "名称", "乙", "丙", null, "甲" }, Enumerable.Range(1, 5).Select(i => b.V("A" + i)));
            Assert.Equal(new object[] { "分数", 10.0, 20.0, null, 30.0 }, Enumerable.Range(1, 5).Select(i => b.V("B" + i)));
            Assert.Equal("A3:A4", ((string)b.R("A3").MergeArea.Address).Replace("$", ""));

            var plain = Scores();
            plain.R("A1").Select();
            // With no merged cells the header stays in place, and the data sorts 30, 20, 10 in
            // descending order.
            Assert.Contains("首行表头不参与", plain.Exec("fmt", "A1:B4", feature: "sort", arg: "{\"key\":\"B\",\"order\":\"desc\"}").Single().text);
            Assert.Equal(new object[] { "甲", "丙", "乙" }, new[] { plain.V("A2"), plain.V("A3"), plain.V("A4") });
        }

        [Fact]
        public void WriteValue_WritesRowsAndText_AndRefusesAMismatchedShape()
        {
            var b = new Book();
            b.R("A1").Select();
            // The tab-split parts land in A1:C1: "1" becomes a number, "007" stays text, and
            // "=1+1" is stored as a formula.
            var w = b.Exec("write_value", "A1:C1", value: "1\t007\t=1+1").Single();
            Assert.True(w.kind == "ok", w.text);
            Assert.Equal((1.0, "007", "=1+1"), (b.V("A1"), b.V("B1"), (string)b.R("C1").Formula));
            // Keeping "007" as text also sets the cell's format to "@".
            Assert.Equal("@", b.R("B1").NumberFormat);
            // Three parts do not fit the 2 by 2 target, so nothing is written.
            Assert.Equal("error", b.Exec("write_value", "A2:B3", value: "1\t2\t3").Single().kind);
            b.Exec("write_value", "D1", value: "0012");
            Assert.Equal("0012", b.V("D1"));
        }

        [Fact]
        public void Destructive_AsksFirst_RunsAfterConfirm_AndIsUndoable()
        {
            var b = Scores();
            b.R("A1").Select();
            // The first call only asks: ask[0] carries the pending id and the sheet is left
            // unchanged.
            var ask = b.Exec("clear", "A2:B3");
            Assert.Equal(new[] { "confirmId", "confirm" }, ask.Select(p => p.kind));
            Assert.Equal("甲", b.V("A2"));
            // Confirming with that id runs the clear; the next Book.Undo puts the values back.
            var done = b.Exec("clear", "A2:B3", confirmed: true, actionId: ask[0].text).Single();
            Assert.Equal("ok", done.kind);
            Assert.Null(b.V("A2"));
            Book.Undo();
            Assert.Equal(("甲", 10.0), (b.V("A2"), b.V("B3")));
            // The pending id was issued for A2, so confirming it with target A3 still clears A2.
            string id0 = b.Exec("clear", "A2")[0].text;
            Assert.Equal("ok", b.Exec("clear", "A3", confirmed: true, actionId: id0).Single().kind);   // the pending id replays its own range
            Assert.Equal((null, "乙"), (b.V("A2"), b.V("A3")));
            Book.Undo();

            string id = b.Exec("fmt", "A1:B4", feature: "dedup", arg: "{\"cols\":[\"B\"]}")[0].text;
            // Cancelling reports the pending action, and the callback checks that its text names
            // dedup.
            MallFormV2.CancelDestructive((t, k) => Assert.Contains("dedup", t), id);
            Assert.Equal("ok", b.Exec("fmt", "A1:B4", feature: "dedup", arg: "{\"cols\":[\"B\"]}", confirmed: true, actionId: id).Single().kind);
            Assert.Equal(4, (int)b.Ws.UsedRange.Rows.Count);   // the cancelled id no longer replays: it ran with its own (same) arguments
            // Row 5 repeats the score 30 from row 2, so deduplicating on column B now has a
            // duplicate to remove.
            b.Rows("A5", new object[] { "丁", 30.0 });
            string id2 = b.Exec("fmt", "A1:B5", feature: "dedup", arg: "{\"cols\":[\"B\"]}")[0].text;
            // Even with an empty arg, the confirm uses the columns stored with id2, so row 5 is
            // removed and the header is kept.
            Assert.Contains("首行表头保留", b.Exec("fmt", "A1:B5", feature: "dedup", arg: "", confirmed: true, actionId: id2).Single().text);
            Assert.Null(b.V("A5"));
            Book.Undo();
            Assert.Equal("丁", b.V("A5"));

            b.Rows("D1", new object[] { "a,b", "c,d" });
            const string splitBoth = "{\"delimiter\":\",\",\"cols\":[\"A\",\"B\"]}";
            // Both cells are listed for splitting on commas, so splitting D1 would spill into E1.
            string id3 = b.Exec("fmt", "D1:E1", feature: "split", arg: splitBoth)[0].text;
            Assert.Equal("error", b.Exec("fmt", "D1:E1", feature: "split", arg: splitBoth, confirmed: true, actionId: id3).Single().kind);
            Assert.Equal("c,d", b.V("E1"));   // splitting D would have overwritten E, also listed
        }

        [Fact]
        public void Feature_RoutesThroughTheModuleHost()
        {
            var b = Scores();
            b.R("A1").Select();
            // An unknown feature id returns this exact error message.
            Assert.Equal(("执行失败：该功能未安装，请在商城下载。", "error"), b.Exec("feature", "A1", feature: "no.such").Single());
            // A known destructive module feature answers with a confirm part in second place, as
            // the built-in destructive actions do.
            Assert.Equal("confirm", b.Exec("feature", "A1", feature: "delete.remove-blank-rows")[1].kind);
        }
    }
}
