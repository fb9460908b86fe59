/*
 * Unit tests for the pure helpers that parse and check AI action input and build receipt text,
 * with no workbook involved. They cover A1 address and span parsing, selection-relative anchors,
 * row conditions over a value grid, turning written text into a typed grid, and the receipt,
 * polish and read-window calculations. Each test only checks returned values and thrown
 * exceptions, so the tests can run in any order.
 */
using System;
using Dratetra.Core.Common;
using Dratetra.Core.Recipe;
using Xunit;

namespace Dratetra.Tests.Core
{
    public class RecipeTests
    {
        [Fact]
        public void A1Range_ParsesNormalisesAndRejects()
        {
            // Dollar signs are dropped and the fields go rows first (1 to 10), then columns (A=1
            // to D=4).
            Assert.Equal(new A1Range(1, 10, 1, 4), A1Range.Parse("$A$1:D10"));
            Assert.Equal("B5", A1Range.Parse("b5").ToString());
            // XFD is accepted and XFE is rejected further down, so XFD is the last column the
            // parser allows.
            Assert.Equal("AA1:XFD3", A1Range.Parse("AA1:XFD3").ToString());
            Assert.Throws<DratetraException>(() => A1Range.Parse("D10:A1"));
            Assert.Throws<DratetraException>(() => A1Range.Parse("A1:B2:C3"));
            Assert.Throws<DratetraException>(() => A1Range.Parse("XFE1"));
            Assert.Throws<DratetraException>(() => A1Range.Parse("A0"));

            // Spans are plain row or column pairs; a reversed order, a span of the wrong kind or a
            // comma list makes the Try method return false.
            Assert.True(A1Range.TryParseRowSpan("3:5", out int r1, out int r2));
            Assert.Equal((3, 5), (r1, r2));
            Assert.False(A1Range.TryParseRowSpan("5:3", out _, out _));
            Assert.False(A1Range.TryParseRowSpan("A:C", out _, out _));
            Assert.True(A1Range.TryParseColSpan("B:D", out int c1, out int c2));
            Assert.Equal((2, 4), (c1, c2));
            Assert.False(A1Range.TryParseColSpan("A1,B2", out _, out _));
            // Column letters run in base 26 with no zero: 26 is Z and 27 rolls over to AA.
            Assert.Equal("AA", A1Range.ColumnLetter(27));
            Assert.Equal("Z", A1Range.ColumnLetter(26));
        }

        [Fact]
        public void AnchorResolver_ResolvesSelectionAnchors()
        {
            // Row and column indices count from 1 inside B3:D8, so row(2) is sheet row 4 and
            // col(3) is D; "below" is the single row after row 8 across the same columns.
            Assert.Equal("B3:D8", AnchorResolver.Resolve("@selection", "B3:D8"));
            Assert.Equal("B4:D4", AnchorResolver.Resolve("@selection.row(2)", "B3:D8"));
            Assert.Equal("D3:D8", AnchorResolver.Resolve("@selection.col(3)", "B3:D8"));
            Assert.Equal("B9:D9", AnchorResolver.Resolve("@selection.below", "B3:D8"));
            // The selection is three columns wide, so col(4) throws, and the message carries 越界.
            Assert.Contains("越界", Assert.Throws<DratetraException>(() => AnchorResolver.Resolve("@selection.col(4)", "B3:D8")).Message);
            Assert.Throws<DratetraException>(() => AnchorResolver.Resolve("@cell(D6)", "B3:D8"));
            Assert.False(AnchorResolver.IsValidAnchor("@selection.row(0)"));
        }

        [Fact]
        public void ConditionSpec_ParsesAndMasksDataRows()
        {
            // Row 0 is the header, so every mask has four entries, one for each data row.
            var values = new object?[,] { { "名称", "金额" }, { "a", 5.0 }, { "b", "12" }, { "c", null }, { "d", " " } };
            // Only the "12" row passes > 10, so the text is compared as a number; 5.0 fails, and
            // the null and blank rows never match.
            Assert.Equal(new[] { false, true, false, false }, ConditionSpec.RowMatchMask(values, ConditionSpec.Parse("{\"field\":\"B\",\"op\":\">\",\"value\":\"10\"}")));
            // The field letter is case-insensitive, and "empty" treats both null and a space-only
            // string as empty.
            Assert.Equal(new[] { false, false, true, true }, ConditionSpec.RowMatchMask(values, ConditionSpec.Parse("{\"field\":\"b\",\"op\":\"empty\"}")));
            Assert.Equal(new[] { true, false, false, false }, ConditionSpec.RowMatchMask(values, ConditionSpec.Parse("{\"field\":\"A\",\"op\":\"==\",\"value\":\"a\"}")));
            Assert.Throws<FormatException>(() => ConditionSpec.Parse("{\"field\":\"A\",\"op\":\"like\",\"value\":\"x\"}"));
            Assert.Throws<FormatException>(() => ConditionSpec.Parse("{not json"));
            // Column C is outside the two-column grid, so the error only shows up when the mask is
            // built, not when the JSON is parsed.
            Assert.Throws<FormatException>(() => ConditionSpec.RowMatchMask(values, ConditionSpec.Parse("{\"field\":\"C\",\"op\":\"empty\"}")));
        }

        [Fact]
        public void AiWriteValue_BuildsGridsScalarsAndMismatches()
        {
            // JSON arrays are flattened row by row, and plain text is split on tabs.
            Assert.Equal(new[] { "1", "x" }, AiWriteValue.SplitWriteParts("[\"1\",\"x\"]"));
            Assert.Equal(new[] { "1", "x", "2", "y" }, AiWriteValue.SplitWriteParts("[[\"1\",\"x\"],[\"2\",\"y\"]]"));
            Assert.Equal(new[] { "a", "b" }, AiWriteValue.SplitWriteParts("a\tb"));

            // "1" and "2.5" become doubles, while "007" stays text so its leading zeros are kept.
            Assert.Equal(WriteGridKind.Grid, AiWriteValue.TryBuildWriteGrid("[[\"1\",\"a\"],[\"007\",\"2.5\"]]", 3, 3, out var grid, out _, out _));
            Assert.Equal(new object?[,] { { 1.0, "a" }, { "007", 2.5 } }, grid);
            // A flat list written into a one-column target is laid out down the rows.
            Assert.Equal(WriteGridKind.Grid, AiWriteValue.TryBuildWriteGrid("x\ty", 5, 1, out grid, out _, out _));
            Assert.Equal(new object?[,] { { "x" }, { "y" } }, grid);
            Assert.Equal(WriteGridKind.Scalar, AiWriteValue.TryBuildWriteGrid("hello", 2, 2, out _, out string scalar, out _));
            Assert.Equal("hello", scalar);
            // Three parts cannot fill a 2 by 2 target, so the result is TooLarge with a reason,
            // not a partial grid.
            Assert.Equal(WriteGridKind.TooLarge, AiWriteValue.TryBuildWriteGrid("a\tb\tc", 2, 2, out _, out _, out string why));
            Assert.Contains("不匹配", why);
            Assert.Equal(WriteGridKind.Mismatch, AiWriteValue.TryBuildWriteGrid("[[\"1\"],[\"2\",\"3\"]]", 5, 5, out _, out _, out why));
            Assert.Contains("不一致", why);
            Assert.Equal("a\"b\\c\nd中", AiWriteValue.JsonUnescape("a\\\"b\\\\c\\nd\\u4e2d"));
            // A 17-digit string stays text, but "0.5" becomes a double.
            Assert.Equal("12345678901234567", AiWriteValue.ClassifyCellValue("12345678901234567"));
            Assert.Equal(0.5, AiWriteValue.ClassifyCellValue("0.5"));
        }

        [Fact]
        public void ReceiptText_And_AutoPolish()
        {
            // With the text format "@", the receipt points out that the formula was stored without
            // being calculated.
            Assert.Equal("已在 A1 写入「=SUM(B1)」；读回=「=SUM(B1)」，格式=文本（格式为文本，公式未计算——可用 numfmt 常规 转格式后重写）",
                ReceiptText.BuildWriteReceipt("A1", "=SUM(B1)", "=SUM(B1)", "@", false));
            Assert.Equal("已在 A1 写入「x」；读回=（读取失败），格式=百分比", ReceiptText.BuildWriteReceipt("A1", "x", null, "0.00%", false));
            Assert.Equal("已把 B2 numfmt「0.00」，读回格式=自定义", ReceiptText.BuildFmtReceipt("B2", "numfmt", "0.00", "0.00"));
            Assert.Equal("【查询回执】target=A1:B2 rows=2 cols=2\nA1=1 | B1=x\nA2= | B2=True",
                ReceiptText.BuildQueryReceipt("A1:B2", 2, 2, new object?[,] { { 1, "x" }, { null, true } }));
            // A 150 by 150 grid has 22500 cells, and the receipt notes that it lists only the
            // first 20000.
            Assert.EndsWith("（共 22500 格，仅示前 20000 格；其余请用 range 分段查询）", ReceiptText.BuildQueryReceipt("A", 150, 150, new object?[150, 150]));

            // The second row has a newline, which should switch on automatic row height.
            var plan = AutoPolishPlan.Compute(new object?[,] { { "ab中", true }, { "abc\nde", 3.5 } });
            Assert.Equal(new[] { 4, 4 }, plan.MinColWidths);
            Assert.True(plan.HeaderBold);
            Assert.True(plan.AutoRowHeight);
            // A single-row grid has no header to make bold.
            Assert.False(AutoPolishPlan.Compute(new object?[,] { { "x" } }).HeaderBold);
            Assert.Equal((666, 30), ReadWindow.Compute(100000, 50));
        }
    }
}
