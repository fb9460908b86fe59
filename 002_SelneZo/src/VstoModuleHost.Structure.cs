/*
 * Makes structural and content edits on the host's current sheet: inserting blocks of columns,
 * writing ordinary or array formulas into a rectangular range, and filling listed cells with one
 * colour. Each public method checks its inputs and returns FeatureResult.Fail before touching the
 * sheet, then edits and records an undo operation on AppAssembly.Undo. Both formula writers follow
 * the same order: add a leading "=" to each formula, snapshot the range, record the snapshot,
 * write, capture the after state, then read every cell back through FormulaTextEquals and throw
 * DratetraException on the first mismatch.
 */
using System;
using System.Collections.Generic;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Inserts count whole columns at each distinct position. Example: positions {3, 3, 7} with
        /// count 2 give unique [3, 7]. Two columns go in at 7, then two at 3, and the result
        /// reports 4 columns.
        /// </summary>
        public FeatureResult InsertColumnsAt(int[] firstCols1Based, int count)
        {
            if (count < 1 || count > 1000) return FeatureResult.Fail("插入列数无效（1~1000）。");
            if (firstCols1Based == null || firstCols1Based.Length == 0) return FeatureResult.Fail("没有指定插入位置。");
            foreach (int c in firstCols1Based)
                if (c < 1 || c > 16384) return FeatureResult.Fail("插入位置无效（1~16384）。");
            // Sorts a copy so the caller's array keeps its order.
            int[] sorted = (int[])firstCols1Based.Clone();
            Array.Sort(sorted);
            var unique = new List<int>();
            foreach (int c in sorted)
                if (unique.Count == 0 || unique[unique.Count - 1] != c) unique.Add(c);
            // Works from the highest position down, so each insertion only shifts columns to its
            // right and never moves a position still waiting to be processed.
            for (int i = unique.Count - 1; i >= 0; i--)
            {
                // The range runs across row 1 from column c to c + count - 1, so EntireColumn
                // inserts all count columns in one call.
                int c = unique[i];
                ((dynamic)_sheet).Range[_sheet.Cells[1, c], _sheet.Cells[1, c + count - 1]].EntireColumn.Insert(
                    Microsoft.Office.Interop.Excel.XlInsertShiftDirection.xlShiftToRight,
                    Microsoft.Office.Interop.Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
            }
            AppAssembly.Undo.Record(new InsertRowsAtOperation("插入列", _sheet, unique.ToArray(), count, false));
            return FeatureResult.Ok("已插入 " + (unique.Count * count) + " 列。", unique.Count * count, 0);
        }

        public FeatureResult WriteFormulas(string a1Address, string[,] formulas)
        {
            // A null array counts as zero cells and is rejected here, before GetLength is called
            // on it again below.
            int total = formulas == null ? 0 : formulas.GetLength(0) * formulas.GetLength(1);
            if (total == 0) return FeatureResult.Fail("没有可写入的公式。");
            if (total > 20000)
                return FeatureResult.Fail("公式格数超过 2 万格，请缩小区域后重试。");
            var range = _sheet.get_Range(a1Address);
            // The address must cover exactly the array's shape, with no broadcasting or trimming.
            if (range.Rows.Count != formulas.GetLength(0) || range.Columns.Count != formulas.GetLength(1))
                return FeatureResult.Fail("公式区域与目标地址大小不一致。");
            if ((bool)range.HasArray)
                return FeatureResult.Fail("目标区域已包含数组公式，请先清除后再试。");

            int nr = formulas.GetLength(0), nc = formulas.GetLength(1);
            // Lower bounds are honoured, so arrays that do not start at index 0 are read
            // correctly.
            int l0 = formulas.GetLowerBound(0), l1 = formulas.GetLowerBound(1);
            var arr = new object[nr, nc];
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                {
                    string f = Convert.ToString(formulas[r + l0, c + l1], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    if (!f.StartsWith("=")) f = "=" + f;
                    arr[r, c] = f;
                }
            // Excel state is captured before the write, and the operation is recorded before the
            // write happens.
            var snap = new RangeFormulaSnapshotOperation("写入公式", range, RangeIo.Capture(range));
            AppAssembly.Undo.Record(snap);
            range.Formula = arr;
            // Completes the snapshot with the written state once Formula has been assigned.
            snap.CaptureAfter();
            // For a one-cell range, Formula comes back as a single value instead of object[,], so
            // backArr is null and the scalar is used instead.
            var backArr = range.Formula as object[,];
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                {
                    object actual = null;
                    if (backArr == null)
                    {
                        if (nr == 1 && nc == 1) actual = range.Formula;
                    }
                    else
                    {
                        int bl0 = backArr.GetLowerBound(0), bl1 = backArr.GetLowerBound(1);
                        // If the read-back array is smaller, actual stays null. It cannot match,
                        // because every expected entry starts with "=".
                        if (r < backArr.GetLength(0) && c < backArr.GetLength(1))
                            actual = backArr[r + bl0, c + bl1];
                    }
                    // Throws instead of returning Fail, so the caller sees an exception even
                    // though the undo entry is already recorded.
                    if (!FormulaTextEquals(actual, arr[r, c]))
                        throw new DratetraException("公式写入校验失败（第 " + (r + 1) + " 行第 " + (c + 1) + " 列），请重试。");
                }
            return FeatureResult.Ok("已写入 " + total + " 个公式。", total, 0);
        }

        /// <summary>
        /// Sets FormulaArray on each cell on its own, so every cell holds a separate one-cell array
        /// formula. Each cell costs a COM round trip twice, once to write and once to verify, which
        /// is why the cap is 2000 and not 20000.
        /// </summary>
        public FeatureResult WriteArrayFormulas(string a1Address, string[,] formulas)
        {
            int total = formulas == null ? 0 : formulas.GetLength(0) * formulas.GetLength(1);
            if (total == 0) return FeatureResult.Fail("没有可写入的数组公式。");
            if (total > 2000)
                return FeatureResult.Fail("数组公式超过 2000 格，请缩小区域后重试。");
            var range = _sheet.get_Range(a1Address);
            if (range.Rows.Count != formulas.GetLength(0) || range.Columns.Count != formulas.GetLength(1))
                return FeatureResult.Fail("公式区域与目标地址大小不一致。");
            if ((bool)range.HasArray)
                return FeatureResult.Fail("目标区域已包含数组公式，请先清除后再试。");

            int nr = formulas.GetLength(0), nc = formulas.GetLength(1);
            int l0 = formulas.GetLowerBound(0), l1 = formulas.GetLowerBound(1);
            string[,] arr = new string[nr, nc];
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                {
                    string f = Convert.ToString(formulas[r + l0, c + l1], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    if (!f.StartsWith("=")) f = "=" + f;
                    arr[r, c] = f;
                }
            var snap = new RangeFormulaSnapshotOperation("写入数组公式", range, RangeIo.Capture(range));
            AppAssembly.Undo.Record(snap);
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                    ((dynamic)range.Cells[r + 1, c + 1]).FormulaArray = arr[r, c];
            snap.CaptureAfter();
            for (int r = 0; r < nr; r++)
                for (int c = 0; c < nc; c++)
                {
                    string actual = Convert.ToString(((dynamic)range.Cells[r + 1, c + 1]).FormulaArray,
                        System.Globalization.CultureInfo.InvariantCulture) ?? "";
                    if (!FormulaTextEquals(actual, arr[r, c]))
                        throw new DratetraException("数组公式写入校验失败（第 " + (r + 1) + " 行第 " + (c + 1) + " 列），请重试。");
                }
            return FeatureResult.Ok("已写入 " + total + " 个数组公式。", total, 0);
        }

        /// <summary>
        /// Drops every whitespace character, since Split with a null separator splits on
        /// whitespace, and compares the rest case-insensitively. Example: "=SUM( A1 )" and
        /// "=sum(a1)" compare equal. Whitespace inside quoted strings is dropped too.
        /// </summary>
        private static bool FormulaTextEquals(object a, object b)
        {
            string sa = Convert.ToString(a, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            string sb = Convert.ToString(b, System.Globalization.CultureInfo.InvariantCulture) ?? "";
            return string.Equals(
                string.Concat(sa.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)),
                string.Concat(sb.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)),
                StringComparison.OrdinalIgnoreCase);
        }

        public FeatureResult FillCells(string[] a1Addresses, string color)
        {
            if (a1Addresses == null || a1Addresses.Length == 0) return FeatureResult.Fail("没有要填色的单元格。");
            if (a1Addresses.Length > 2000)
                return FeatureResult.Fail("填色单元格超过 2000 格，请缩小选区后重试。");
            int ole;
            // FromHtml parses the colour text and ToOle converts it to the BGR integer Excel's
            // Interior.Color expects. A parse failure surfaces as an ArgumentException, or a
            // FormatException for non-hex digits, which is rethrown here as a user-facing error.
            try { ole = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml(color)); }
            catch (Exception colorError) when (colorError is ArgumentException || colorError is FormatException) { throw new DratetraException("颜色格式无效（应为 #RRGGBB）：" + color + "。"); }
            // Stores each address with its previous Interior.Color, one entry per address in input
            // order, for FillColorOperation.
            var before = new System.Collections.Generic.List<(string, int)>();
            // Addresses are joined with commas into one multi-area reference, 30 at a time, so a
            // single colour assignment covers each batch. Example: 65 addresses give batches of
            // 30, 30 and 5, which is three assignments.
            const int chunk = 30;
            for (int start = 0; start < a1Addresses.Length; start += chunk)
            {
                int n = Math.Min(chunk, a1Addresses.Length - start);
                string[] part = new string[n];
                for (int k = 0; k < n; k++)
                {
                    var addr = a1Addresses[start + k];
                    before.Add((addr, Convert.ToInt32(((dynamic)_sheet.Range[addr]).Interior.Color)));
                    part[k] = addr;
                }
                string addrArg = string.Join(",", part);
                ((dynamic)_sheet.Range[addrArg]).Interior.Color = ole;
            }
            // The undo entry is recorded only after every batch has been coloured.
            AppAssembly.Undo.Record(new FillColorOperation("填色", _sheet, before, ole));
            return FeatureResult.Ok("已填色 " + a1Addresses.Length + " 格。", a1Addresses.Length, 0);
        }
    }
}
