/*
 * Checks, on small in-memory grids, how RangeBulkPlan, RangeRestorePlan and RangeFormatBlocks turn
 * a matrix of cell values or number formats into writes. The three shapes are one whole-range
 * write, runs of one value kind, or rectangles of one format. Each test builds its input arrays
 * inline and compares the planned matrices, runs and blocks with expected literals, so the tests
 * share no state.
 */
using System;
using System.Linq;
using Dratetra.Core.Common;
using Xunit;

namespace Dratetra.Tests.Core
{
    public class RangePlanTests
    {
        [Fact]
        public void BulkPlan_WholeWrite_TypesAndFormats()
        {
            var originals = new object?[,] { { "old", "" }, { 1.0, "keep" } };
            var output = new object?[,] { { "new", null }, { 7, new DateTime(2024, 1, 2) } };
            var formats = new string?[,] { { "General", "0.0" }, { "@", null } };
            Assert.True(RangeBulkPlan.TryBuildWholeWritePlan(originals, output, formats, out var m, out var f, out bool final));
            // The null output keeps the original blank, the int 7 becomes 7.0, and the DateTime
            // becomes its OA date double, so the written matrix holds only strings and doubles.
            Assert.Equal(new object?[,] { { "new", "" }, { 7.0, new DateTime(2024, 1, 2).ToOADate() } }, m);
            // Formats follow the written value: text over General gets "@", a number over "@" gets
            // General, and the date over a null format gets "yyyy/m/d". The cell left untouched
            // keeps "0.0".
            Assert.Equal(new string?[,] { { "@", "0.0" }, { "General", "yyyy/m/d" } }, f);
            Assert.True(final);
            // A plain object has no cell kind, so no whole-write plan can be built.
            Assert.False(RangeBulkPlan.TryBuildWholeWritePlan(originals, new object?[,] { { new object(), null }, { null, null } }, formats, out _, out _, out _));
            Assert.False(RangeBulkPlan.CanWrite(originals, output));
            // Matching compares by value rather than by type: the text "1.0" matches the int 1,
            // and a double matches the OA date of the DateTime beside it.
            Assert.True(RangeBulkPlan.Matches(new object?[,] { { "1.0", 45293.0 } }, new object?[,] { { 1, new DateTime(2024, 1, 2) } }));
            Assert.False(RangeBulkPlan.Matches(new object?[,] { { "", 1 } }, new object?[,] { { "x", null } }));
        }

        [Fact]
        public void BulkPlan_Runs_SplitByKind_SkipNull_SpanBlankFill()
        {
            var output = new object?[,] { { "a" }, { "b" }, { null }, { 1 }, { 2.5 }, { true } };
            var originals = new object?[,] { { "" }, { "" }, { "" }, { "" }, { "" }, { "" } };
            // The null output over a blank original becomes the shared BlankFill instance, which
            // the run planner can then fold into a neighbouring run.
            var filled = RangeBulkPlan.FillBlankOutputs(output, originals)!;
            Assert.Same(RangeBulkPlan.BlankFill, filled[2, 0]);
            Assert.True(RangeBulkPlan.TryBuildRunWritePlan(filled, out var plan));
            Assert.True(plan!.Vertical);
            // Traced: rows 0 and 1 are text and the filled row 2 joins them, giving 3 rows. The
            // values 1 and 2.5 form one number run, and true starts a bool run.
            Assert.Equal(new[] { (0, 3, BulkRunKind.Text), (3, 2, BulkRunKind.Number), (5, 1, BulkRunKind.Bool) },
                plan.Runs.Select(r => (r.Row, r.Rows, r.Kind)));
            // The blank fill is written back as an empty string.
            Assert.Equal(new object?[,] { { "a" }, { "b" }, { "" } }, RangeBulkPlan.BuildRunMatrix(filled, plan.Runs[0]));

            // Without the fill the null is skipped, yet the runs still start at rows 0, 3 and 5.
            Assert.True(RangeBulkPlan.TryBuildRunWritePlan(output, out plan));
            Assert.Equal(new[] { 0, 3, 5 }, plan!.Runs.Select(r => r.Row));
            // Only the first of the two formats is "@", so the method reports that some text
            // format exists but sets all to false.
            Assert.True(RangeBulkPlan.HasAnyTextFormat(new string?[,] { { "@" }, { "General" } }, new BulkRun(0, 0, 2, 1, BulkRunKind.Text), out bool all));
            Assert.False(all);
        }

        [Fact]
        public void RestorePlan_CoversEveryCell_AndNormalisesFormats()
        {
            var values = new object?[,] { { "a", null, 1, 2 } };
            Assert.True(RangeRestorePlan.TryBuildRestorePlan(values, out var plan));
            Assert.False(plan!.Vertical);
            // A single row gives a horizontal plan. The null in column 1 extends the text run to
            // two columns, and 1 and 2 share one number run.
            Assert.Equal(new[] { (0, 2, BulkRunKind.Text), (2, 2, BulkRunKind.Number) }, plan.Runs.Select(r => (r.Col, r.Cols, r.Kind)));
            Assert.Equal(new object?[,] { { "a", "" } }, RangeRestorePlan.BuildRestoreRunMatrix(values, plan.Runs[0]));
            // The whole-range restore turns null into "" and ints into doubles.
            Assert.True(RangeRestorePlan.TryBuildWholeRestore(values, out var whole));
            Assert.Equal(new object?[,] { { "a", "", 1.0, 2.0 } }, whole);
            Assert.False(RangeRestorePlan.TryBuildRestorePlan(new object?[,] { { new object() } }, out _));

            // A non-string format becomes General. A format list whose length differs from rows
            // times columns (1 here against 2) gives null.
            Assert.Equal(new string?[,] { { "@", "General" } }, RangeRestorePlan.NormalizeFormats(new object[] { "@", 5 }, 1, 2));
            Assert.Null(RangeRestorePlan.NormalizeFormats(new object[] { "@" }, 1, 2));
        }

        [Fact]
        public void FormatBlocks_SplitsIntoUniformRectangles_WithinCap()
        {
            var formats = new string?[,] { { "@", "@", "0.0", "0.0" }, { "@", "@", "0.0", null } };
            Assert.True(RangeFormatBlocks.TryBuild(formats, 10, out var blocks));
            // Columns 0 and 1 hold "@" in both rows and form one 2x2 block, and column 2 is one
            // 2x1 "0.0" block. Column 3 splits in two because its null reads as General.
            Assert.Equal(new[] { "0,0,2,2,@", "0,2,2,1,0.0", "0,3,1,1,0.0", "1,3,1,1,General" },
                blocks!.Select(b => $"{b.Row},{b.Col},{b.Rows},{b.Cols},{b.Format}"));
            // A cap of 3 is below the 4 blocks needed, so building fails and the out list is null
            // rather than partial.
            Assert.False(RangeFormatBlocks.TryBuild(formats, 3, out blocks));
            Assert.Null(blocks);
            // An empty grid gives no plan.
            Assert.False(RangeFormatBlocks.TryBuild(new string?[0, 0], 5, out _));
        }
    }
}
