/*
 * Unit checks for the helpers behind sorting, zebra fill and paste-to-visible, run with no Excel.
 * Rows are lists of objects, and merges are MergedCellRegion values with zero-based top, bottom,
 * left and right bounds. Each test feeds a small grid and asserts the exact row order, rebuilt
 * regions, formula text or planned cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dratetra.Core.Algorithms;
using Dratetra.Core.Common;
using Xunit;

namespace Dratetra.Tests.SelneZo
{
    /// <summary>The rules the sort, zebra-fill and paste-to-visible jobs rest on.</summary>
    public class SheetRuleTests
    {
        private static List<IReadOnlyList<object>> Rows(params object[][] rows) => rows.Select(r => (IReadOnlyList<object>)r.ToList()).ToList();

        [Fact]
        public void MergedSort_MovesMergedBlocksWhole_AndRelocatesTheirMerges()
        {
            // Rows 1-2 are tied by a merge in column A (key column B: 30 on the block's top row).
            var rows = Rows(new object[] { "甲", 30.0 }, new object[] { null, null }, new object[] { "乙", 10.0 }, new object[] { "丙", null });
            // The merge covers rows 0-1 and columns 0-1.
            var regions = new List<MergedCellRegion> { new MergedCellRegion(0, 1, 0, 1) };
            // The arguments are key column 1, ascending, the merge regions, and the date-text flag
            // off.
            var r = MergedCellSorter.Sort(rows, 1, false, regions, false);
            // Ascending: 10 sorts first, the block keyed 30 follows whole, and row 3, whose key is
            // null, goes last.
            Assert.Equal(new[] { rows[2], rows[0], rows[1], rows[3] }, r.Rows);   // blanks last
            var m = Assert.Single(r.MergedRegions);
            // The merge moves with its block from rows 0-1 to rows 1-2 and keeps its columns and
            // its span of 2.
            Assert.Equal((1, 2, 0, 1, 2), (m.TopRow, m.BottomRow, m.LeftColumn, m.RightColumn, m.RowSpan));

            var desc = MergedCellSorter.Sort(rows, 1, true, regions, false);
            // Descending puts 30 before 10, and the null-key row still goes last.
            Assert.Equal(new[] { rows[0], rows[1], rows[2], rows[3] }, desc.Rows);   // blanks stay last when descending
        }

        [Fact]
        public void MergedSort_OrdersDateTextByDate_NumbersBeforeText_AndRefusesSplitKeys()
        {
            var dates = Rows(new object[] { "2024/10/1" }, new object[] { "2024/2/1" }, new object[] { "2023-12-31" });
            var byDate = MergedCellSorter.Sort(dates, 0, false, new List<MergedCellRegion>(), true);
            // With the date-text flag on, the strings order by date: 2023-12-31, then 2024/2/1,
            // then 2024/10/1.
            Assert.Equal(new[] { dates[2], dates[1], dates[0] }, byDate.Rows);
            var asText = MergedCellSorter.Sort(dates, 0, false, new List<MergedCellRegion>(), false);
            // With the flag off they order as text, so 2024/10/1 comes before 2024/2/1 because the
            // character 1 precedes 2.
            Assert.Equal(new[] { dates[2], dates[0], dates[1] }, asText.Rows);

            var mixed = Rows(new object[] { "b" }, new object[] { 2.0 }, new object[] { "A" }, new object[] { 1.0 });
            // Numbers come before text whatever their values, and a null region list is accepted.
            Assert.Equal(new object[] { 1.0, 2.0, "A", "b" }, MergedCellSorter.Sort(mixed, 0, false, null, false).Rows.Select(x => x[0]));

            // A merge elsewhere ties rows whose key values differ: sorting them as one block would lie.
            var split = Rows(new object[] { "组", 1.0 }, new object[] { null, 5.0 });
            // Key column 1 holds 1.0 and 5.0 in rows that a column-0 merge ties together, so the
            // sort throws.
            var ex = Assert.Throws<DratetraException>(() => MergedCellSorter.Sort(split, 1, false, new List<MergedCellRegion> { new MergedCellRegion(0, 1, 0, 0) }, false));
            Assert.Contains("无法安全排序", ex.Message);
            // A column-0 region over rows 1-2, sorted on key column 0, is refused as well.
            Assert.Throws<DratetraException>(() => MergedCellSorter.Sort(split, 0, false, new List<MergedCellRegion> { new MergedCellRegion(1, 2, 0, 0) }, false));
        }

        [Fact]
        public void SortHeuristics_HeaderAndDateTextColumns()
        {
            // A text title over numbers counts as a header, and a blank in the body does not count
            // against it.
            Assert.True(SortHeuristics.LooksLikeHeader("金额", new List<object> { 12.0, 30.5, null }));
            Assert.False(SortHeuristics.LooksLikeHeader(100.0, new List<object> { 12.0 }));
            // Date-like text over date text is not a header.
            Assert.False(SortHeuristics.LooksLikeHeader("2024/1/1", new List<object> { "2024/1/2" }));
            Assert.True(SortHeuristics.LooksLikeHeader("编号", new List<object> { "A-001", "A-002" }));    // same-length codes under a shorter title
            // Names over names of the same kind are not a header.
            Assert.False(SortHeuristics.LooksLikeHeader("张三", new List<object> { "李四", "王五" }));
            // Date strings in two formats, a numeric serial and a blank still make a date-text
            // column.
            Assert.True(SortHeuristics.IsDateTextColumn(new List<object> { "2024/3/5", 45000.0, null, "2024年3月6日" }));
            // One non-date string rules the column out, and numbers alone do not qualify either.
            Assert.False(SortHeuristics.IsDateTextColumn(new List<object> { "2024/3/5", "明天" }));
            Assert.False(SortHeuristics.IsDateTextColumn(new List<object> { 1.0, 2.0 }));
        }

        [Fact]
        public void ZebraRules_BuildFromTheRangeStart_AndRecogniseOnlyTheirOwnFormulas()
        {
            // The offset comes from the range's first row: $B$3 gives ROW()-3, so the range's
            // first row gives MOD 0 and is filled. The last argument chooses rows rather than
            // columns.
            Assert.Equal("=MOD(ROW()-3,2)=0", ZebraRules.BuildFormula("$B$3:$D$9", 2, true));
            // Band form: column B gives COLUMN()-2, and with period 4 and band 2 the first two
            // columns of every four are filled.
            Assert.Equal("=MOD(COLUMN()-2,4)<2", ZebraRules.BuildBandFormula("B3:D9", 4, 2, false));
            // Recognition ignores case and spaces, but a row formula is not taken as a column
            // zebra, and a formula of another shape is not taken at all.
            Assert.True(ZebraRules.IsZebraFormula("=mod(ROW() - 3, 2) = 0", true));
            Assert.False(ZebraRules.IsZebraFormula("=MOD(ROW()-3,2)=0", false));
            Assert.False(ZebraRules.IsZebraFormula("=OR(ROW()=CELL(\"row\"),COLUMN()=CELL(\"col\"))", true));
            // A zero period throws, and so does a multi-area address.
            Assert.Throws<DratetraException>(() => ZebraRules.BuildFormula("B3:D9", 0, true));
            Assert.Throws<DratetraException>(() => ZebraRules.BuildFormula("B3,D9", 2, true));
        }

        [Fact]
        public void VisiblePaste_SkipsHiddenRowsAndColumns_AcrossAreas_UpToMax()
        {
            // Each Area gives a row count, a column count and hidden-row and hidden-column tests
            // on 1-based indexes. The first area is 3 x 2 with row 2 hidden, and the second is 2 x
            // 3 with column 1 hidden.
            var areas = new List<VisiblePastePlanner.Area>
            {
                new VisiblePastePlanner.Area(3, 2, r => r == 2, c => false),
                new VisiblePastePlanner.Area(2, 3, r => false, c => c == 1),
            };
            // Cells are planned area by area, row by row, skipping hidden ones, and the list stops
            // at the cap of 5: four cells from area 0, then (1,1,2).
            var plan = VisiblePastePlanner.Plan(areas, 5);
            Assert.Equal(new[] { (0, 1, 1), (0, 1, 2), (0, 3, 1), (0, 3, 2), (1, 1, 2) },
                plan.Select(c => (c.AreaIndex, c.Row, c.Column)));
            // With a cap that does not bind, the plan has all 8 visible cells: 2 x 2 in each area.
            Assert.Equal(8, VisiblePastePlanner.Plan(areas, 100).Count);

            // Strings that Excel would read as numbers, percents, dates, fractions, times,
            // booleans or formulas need text format.
            foreach (var s in new object[] { "007", "1,234", "50%", "2024-1-5", "3/4", "12:30", "TRUE", "=A1" })
                Assert.True(VisiblePastePlanner.RequiresTextFormat(s), s.ToString());
            // Plain text, an empty string, a number and null do not.
            foreach (var s in new object[] { "张三", "A-01", "", 12.0, null })
                Assert.False(VisiblePastePlanner.RequiresTextFormat(s));
        }
    }
}
