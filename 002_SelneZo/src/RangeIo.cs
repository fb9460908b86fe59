/*
 * Writes a two-dimensional value matrix into an Excel range, and captures and restores a range's
 * values and number formats, by trying several write strategies in a fixed order. Apply and
 * Restore each take the first path that succeeds: a single cell, one text-formatted bulk Value2
 * write, a whole-range write with per-cell formats and read-back verification, a series of
 * rectangular runs, and finally a cell-by-cell loop (Restore first clears an all-blank snapshot).
 * Every Try path catches its own exceptions and returns false, so a failure only moves control on
 * to the next path; the write-side paths also log the stage that failed. RangeBulkPlan,
 * RangeRestorePlan and RangeFormatBlocks decide which values and formats each path writes, while
 * this class reads and sets Range properties. Capture builds the RangeSnapshotData that Restore
 * later consumes, holding either one uniform format string or a per-cell format matrix.
 */
using System;
using System.Diagnostics;
using Dratetra.Core.Common;

namespace SelneZo
{
    internal static class RangeIo
    {
        /// <summary>
        /// Block limit handed to RangeFormatBlocks.TryBuild in AssignFormats. When TryBuild yields
        /// no blocks under this limit, a full-shape format matrix is assigned to the range in one
        /// call instead.
        /// </summary>
        private const int MaxFormatBlocks = 4000;

        /// <summary>
        /// IO adapter; pure path decisions live in <see cref="RangeBulkPlan"/>.
        /// </summary>
        public static object[,] NormalizeValues(Microsoft.Office.Interop.Excel.Range range) =>
            Dratetra.Core.Common.SelectionGrid.Normalize(range.Value2, range.Rows.Count, range.Columns.Count);

        /// <summary>
        /// Writes output into range by trying the paths in order and returning at the first
        /// success. The path and runs locals only feed the timing log in the finally block, so they
        /// record which path actually did the write. The originals argument reaches only the whole
        /// and run paths; the bulk path reads the current values itself.
        /// </summary>
        public static void Apply(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] output,
            object[,] originals = null)
        {
            // The cell count comes from the output matrix, not the range. For example, a 40×25
            // output gives 1000, which is enough to start the stopwatch and log a probe of the
            // destination.
            int cells = output.GetLength(0) * output.GetLength(1);
            var sw = cells >= 1000 ? Stopwatch.StartNew() : null;
            if (sw != null)
            {
                // Only diagnostic: the probe logs address, merge, formula and protection state and
                // swallows its own read failures, so it never stops the write.
                ProbeWriteRange(range, cells);
            }
            // Stays "cell" unless a path below takes over, so the log reports the per-cell loop
            // when every Try path declined.
            string path = "cell";
            // Filled by the whole path (1) or the run path (number of runs); it stays 0 for the
            // single, bulk and cell paths.
            int runs = 0;
            try
            {
                // Scalars → single cell (never Value2/shape on single cell).
                if (range.Count == 1)
                {
                    path = "single";
                    WriteCellValue(range, output[0, 0]);
                    return;
                }

                // Tried first because it needs just one NumberFormat set and one Value2 write. It
                // declines on any shape mismatch, formula, merge, or when RangeBulkPlan rejects
                // the text write.
                if (TryBulkWrite(range, output))
                {
                    path = "bulk";
                    return;
                }

                // Needs a per-cell format matrix and a read-back verification. It is reached when
                // the bulk plan declined or failed.
                if (TryWholeWrite(range, output, originals, out runs))
                {
                    path = "whole";
                    return;
                }

                // Splits the output into rectangular runs of one kind. A failure part-way through
                // leaves the earlier runs written, and the loop below then writes every cell
                // again.
                if (TryRunWrite(range, output, originals, out runs))
                {
                    path = "run";
                    return;
                }

                // A 1D shape (e.g. 1×3) never matches range.Rows.Count, so
                // loop over the values' OWN bounds — lower-bounded possible.
                int oRows = output.GetLength(0);
                int oCols = output.GetLength(1);
                int oRow0 = output.GetLowerBound(0);
                int oCol0 = output.GetLowerBound(1);
                // Values beyond the range are dropped and range cells beyond the values are left
                // untouched. For example, a 1×3 output on a 2×2 range gives rows=1 and cols=2, so
                // the third value is not written.
                int rows = Math.Min(oRows, range.Rows.Count);
                int cols = Math.Min(oCols, range.Columns.Count);
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        try
                        {
                            // Cells is 1-based and relative to the range, while the array is read
                            // at its own lower bounds. A 1-based array from Value2 therefore maps
                            // [1,1] to the first cell just as a 0-based one maps [0,0].
                            WriteCellValue(
                                range.Cells[r + 1, c + 1],
                                output[r + oRow0, c + oCol0]);
                        }
                        catch (Exception exception)
                        {
                            var value = output[r + oRow0, c + oCol0];
                            LogWriteFailure(
                                "cell",
                                "r=" + r + " c=" + c + " valueType=" +
                                (value == null ? "null" : value.GetType().Name),
                                exception,
                                range);
                            // Unlike the Try paths, a failure here propagates to the caller after
                            // logging. Cells written before the failing one keep their new values.
                            throw;
                        }
                    }
                }
            }
            finally
            {
                if (sw != null)
                {
                    // Logged only for writes of 1000 or more cells, and also when an exception
                    // escapes, because it runs in finally.
                    ThisAddIn.SafeLog("RANGE apply path=" + path + " cells=" + cells + " runs=" + runs + " ms=" + sw.ElapsedMilliseconds);
                }
            }
        }

        // Logs the failing stage, address, exception type, HRESULT and
        // message of a write attempt.
        private static void LogWriteFailure(
            string path,
            string stage,
            Exception ex,
            Microsoft.Office.Interop.Excel.Range range)
        {
            // Stays empty when reading Address throws, so building the failure log cannot itself
            // fail on the address.
            string address = "";
            try
            {
                address = range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing]
                    as string ?? "";
            }
            catch
            {
            }

            // The HRESULT is added only for COM exceptions and printed as eight hex digits, for
            // example 0x800A03EC.
            var comException = ex as System.Runtime.InteropServices.COMException;
            ThisAddIn.SafeLog(
                "RANGE " + path + " FAILED stage=" + stage +
                " address=" + address +
                " type=" + ex.GetType().Name +
                (comException != null ? " hresult=0x" + comException.HResult.ToString("X8") : "") +
                " msg=" + ex.Message);
        }

        /// <summary>
        /// Logs the destination's state before a large write. Each property read has its own try,
        /// so one failing COM read shows as "?" or "ERR:&lt;type&gt;" without hiding the others.
        /// </summary>
        private static void ProbeWriteRange(Microsoft.Office.Interop.Excel.Range range, int cells)
        {
            string address;
            try
            {
                address = range.Address[Type.Missing, Type.Missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing] as string ?? "";
            }
            catch
            {
                address = "?";
            }

            string merge;
            try
            {
                var mergeValue = range.MergeCells;
                // MergeCells is null when the range mixes merged and unmerged cells; logging
                // "Null" keeps that case apart from True and False.
                merge = mergeValue == null ? "Null" : mergeValue.ToString();
            }
            catch (Exception exception)
            {
                merge = "ERR:" + exception.GetType().Name;
            }

            string formula;
            try
            {
                var formulaValue = range.HasFormula;
                // HasFormula is null when only some cells hold formulas, shown here as "Null".
                formula = formulaValue == null ? "Null" : formulaValue.ToString();
            }
            catch (Exception exception)
            {
                formula = "ERR:" + exception.GetType().Name;
            }

            string protect;
            try
            {
                // Reads the protection flag of the sheet that holds the range, not of the range
                // itself.
                protect = Convert.ToString(range.Worksheet.ProtectContents);
            }
            catch (Exception exception)
            {
                protect = "ERR:" + exception.GetType().Name;
            }

            ThisAddIn.SafeLog(
                "RANGE probe cells=" + cells +
                " address=" + address +
                " merge=" + merge +
                " formula=" + formula +
                " protect=" + protect);
        }

        /// <summary>
        /// Writes the whole output with one text format and one Value2 assignment. It is allowed
        /// only for an exact shape match, no formulas, no merged cells, and when
        /// RangeBulkPlan.CanWriteEffectiveText approves the current values against the output. The
        /// stage variable names the step that threw, for the failure log.
        /// </summary>
        private static bool TryBulkWrite(Microsoft.Office.Interop.Excel.Range range, object[,] output)
        {
            string stage = "shape";
            try
            {
                int outRows = output.GetLength(0);
                int outCols = output.GetLength(1);
                // The output must match the range row for row and column for column; any other
                // shape is left to later paths.
                if (outRows != range.Rows.Count || outCols != range.Columns.Count)
                {
                    return false;
                }

                object formulaRaw = range.HasFormula;
                bool hasFormula = formulaRaw is bool && (bool)formulaRaw;
                // A non-bool result (mixed formulas) is rejected the same way as true, so the
                // range must hold no formula at all.
                if (!(formulaRaw is bool) || hasFormula)
                {
                    return false;
                }

                // A merged cell refuses a structural write.
                object mergedRaw = range.MergeCells;
                bool isMerged = mergedRaw is bool && (bool)mergedRaw;
                if (!(mergedRaw is bool) || isMerged)
                {
                    return false;
                }

                stage = "canwrite";
                // Current cell values are read here from the range itself. The plan compares them
                // with output and merges them into the written matrix.
                var originals = NormalizeValues(range);
                if (!RangeBulkPlan.CanWriteEffectiveText(originals, output))
                {
                    return false;
                }

                stage = "NumberFormat";
                // The text format goes on before Value2, so Excel stores the written strings as
                // text instead of converting them to numbers or dates. If Value2 then throws, the
                // "@" format stays set when Apply moves on to the next path.
                range.NumberFormat = "@";
                stage = "Value2";
                range.Value2 = RangeBulkPlan.BuildWriteMatrix(originals, output);
                return true;
            }
            catch (Exception exception)
            {
                LogWriteFailure("bulk", stage, exception, range);
                return false;
            }
        }

        /// <summary>
        /// Writes the planned values after setting per-cell formats, then reads back and compares.
        /// It returns false, leaving Apply to try runs, on shape, formula or merge rejection, an
        /// unreadable format, a declined plan, a verification mismatch or any exception.
        /// </summary>
        private static bool TryWholeWrite(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] output,
            object[,] originals,
            out int runs)
        {
            // Reset first so every early return or caught failure reports zero runs.
            runs = 0;
            string stage = "shape";
            int rows;
            int cols;
            try
            {
                rows = output.GetLength(0);
                cols = output.GetLength(1);
                if (rows != range.Rows.Count || cols != range.Columns.Count)
                {
                    return false;
                }

                object formulaRaw = range.HasFormula;
                if (!(formulaRaw is bool) || (bool)formulaRaw)
                {
                    return false;
                }

                object mergedRaw = range.MergeCells;
                if (!(mergedRaw is bool) || (bool)mergedRaw)
                {
                    return false;
                }

                stage = "NumberFormat";
                object formatRaw = range.NumberFormat;
                string[,] originalFormats;
                // A string means one format for the whole range; it is expanded to a full matrix
                // so the plan can work per cell.
                if (formatRaw is string constantFormat)
                {
                    originalFormats = ConstantFormatMatrix(constantFormat, rows, cols);
                }
                else
                {
                    // A non-string value is passed on as an Array (null if it is not one). A null
                    // result abandons this path rather than guessing formats.
                    originalFormats = RangeRestorePlan.NormalizeFormats(
                        formatRaw as Array, rows, cols);
                    if (originalFormats == null)
                    {
                        return false;
                    }
                }

                stage = "plan";
                if (!RangeBulkPlan.TryBuildWholeWritePlan(
                        originals,
                        output,
                        originalFormats,
                        out object[,] finalValues,
                        out string[,] finalFormats,
                        out bool restoreOriginalFormats)
                    || finalValues == null
                    || finalFormats == null)
                {
                    // A declined plan or a missing output matrix ends the path before anything is
                    // written.
                    return false;
                }

                // The final per-cell formats go on before the values so
                // incoming text is not re-parsed under the destination format.
                stage = "AssignFormats(pre)";
                AssignFormats(range, finalFormats);

                stage = "Value2";
                // A 1×1 range gets the scalar, since a single cell's Value2 takes a scalar rather
                // than a matrix.
                range.Value2 = rows == 1 && cols == 1
                    ? finalValues[0, 0]
                    : finalValues;

                // On a mismatch the original formats go back and the write fails.
                stage = "Verify";
                // Reads Value2 back from the whole range. A throw here is caught below and logged
                // with stage "Verify".
                if (!VerifyMatches(range, output))
                {
                    // Only the formats are put back; the values already written stay in the cells
                    // while Apply tries the next path.
                    AssignFormats(range, originalFormats);
                    return false;
                }

                // The plan asks for the original formats after a successful write. The formats set
                // before the write only served to carry the values in correctly.
                if (restoreOriginalFormats)
                {
                    AssignFormats(range, originalFormats);
                }

                // Counted as one run because the whole range was written with a single Value2
                // assignment.
                runs = 1;
                return true;
            }
            catch (Exception exception)
            {
                LogWriteFailure("whole", stage, exception, range);
                return false;
            }
        }

        /// <summary>
        /// Writes the output as a series of rectangular runs, each with one value kind. It sets
        /// each run's number format and then writes its values as one Value2 block, so fewer COM
        /// calls are needed than cell by cell.
        /// </summary>
        private static bool TryRunWrite(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] output,
            object[,] originals,
            out int runCount)
        {
            runCount = 0;
            string stage = "shape";
            try
            {
                int rows = output.GetLength(0);
                int cols = output.GetLength(1);
                if (rows != range.Rows.Count || cols != range.Columns.Count)
                {
                    return false;
                }

                object formulaRaw = range.HasFormula;
                if (!(formulaRaw is bool) || (bool)formulaRaw)
                {
                    return false;
                }

                object mergedRaw = range.MergeCells;
                if (!(mergedRaw is bool) || (bool)mergedRaw)
                {
                    return false;
                }

                // Blank output cells are filled before the runs are planned,
                // so fewer and larger Value2 writes are needed.
                stage = "fillblank";
                // When FillBlankOutputs returns null, the output is used unchanged. Whichever
                // matrix is chosen also supplies every run's payload below.
                var sourceOutput = RangeBulkPlan.FillBlankOutputs(output, originals)
                    ?? output;

                stage = "plan";
                if (!RangeBulkPlan.TryBuildRunWritePlan(sourceOutput, out BulkRunWritePlan plan) || plan == null)
                {
                    return false;
                }

                // Captured once per range apply and reused by every run.
                stage = "NumberFormat";
                // The format is read once: a uniform range gives a string, and a mixed range gives
                // a per-cell matrix from the returned array or, failing that, from block-wise
                // capture.
                object uniformFormat = range.NumberFormat;
                string formatText = uniformFormat as string;
                string[,] formatCells = null;
                if (formatText == null)
                {
                    formatCells = RangeRestorePlan.NormalizeFormats(
                        uniformFormat as Array, rows, cols)
                        ?? CaptureFormatMatrix(range, rows, cols);
                }

                foreach (var run in plan.Runs)
                {
                    // The stage names the run for the failure log, for example "run[Text @0,2 3x1]
                    // format". Row and Col are 0-based offsets, hence the +1 for Cells.
                    stage = "run[" + run.Kind + " @" + run.Row + "," + run.Col + " " + run.Rows + "x" + run.Cols + "] format";
                    var target = range.Cells[run.Row + 1, run.Col + 1].Resize[run.Rows, run.Cols];
                    switch (run.Kind)
                    {
                        case BulkRunKind.Text:
                            target.NumberFormat = "@";
                            break;
                        case BulkRunKind.Date:
                            target.NumberFormat = "yyyy/m/d";
                            break;
                        default:
                            // A range formatted entirely as text is switched to General for
                            // non-text runs so the values are not stored as text. Any other
                            // uniform format is left as it is.
                            if (formatText == "@")
                            {
                                target.NumberFormat = "General";
                            }
                            else if (formatText == null)
                            {
                                // Multi-format range: only the member cells
                                // formatted as text are reset.
                                ApplyRunNumberFormat(target, run, formatCells);
                            }
                            break;
                    }

                    stage = "run[" + run.Kind + " @" + run.Row + "," + run.Col + " " + run.Rows + "x" + run.Cols + "] value";
                    // The payload is cut from the same matrix that the plan was built from, so run
                    // coordinates and values line up.
                    var payload = RangeBulkPlan.BuildRunMatrix(sourceOutput, run);
                    target.Value2 = run.Rows == 1 && run.Cols == 1
                        ? payload[0, 0]
                        : payload;
                }

                runCount = plan.Runs.Count;
                return true;
            }
            catch (Exception exception)
            {
                LogWriteFailure("run", stage, exception, range);
                return false;
            }
        }

        /// <summary>
        /// Resets to General only those cells of a run whose captured format is "@", so they stop
        /// holding non-text values as text. Cells with other formats keep them. A null format
        /// matrix leaves the run untouched.
        /// </summary>
        private static void ApplyRunNumberFormat(
            Microsoft.Office.Interop.Excel.Range target,
            BulkRun run,
            string[,] formatCells)
        {
            if (formatCells == null)
            {
                return;
            }

            // Cells of the run whose original format is "@" go back to
            // General so non-text values are not stored as text.
            if (!RangeBulkPlan.HasAnyTextFormat(formatCells, run, out bool allText))
            {
                return;
            }

            // When every cell in the run is text-formatted, one assignment to the whole target
            // replaces the per-cell loop.
            if (allText)
            {
                target.NumberFormat = "General";
                return;
            }

            for (int r = 0; r < run.Rows; r++)
            {
                for (int c = 0; c < run.Cols; c++)
                {
                    // The format matrix uses range coordinates (run offset plus r, c), while
                    // target.Cells is 1-based within the run. For example, a 1×3 run with formats
                    // {"@","0.00","@"} resets its first and third cells and keeps "0.00" in the
                    // middle.
                    if (formatCells[run.Row + r, run.Col + c] == "@")
                    {
                        target.Cells[r + 1, c + 1].NumberFormat = "General";
                    }
                }
            }
        }

        /// <summary>
        /// Writes one value and picks the cell's format to suit it. A null value leaves the cell as
        /// it is, whereas RestoreCell clears it.
        /// </summary>
        private static void WriteCellValue(Microsoft.Office.Interop.Excel.Range cell, object value)
        {
            if (value == null)
            {
                return;
            }

            // Dates are written as their OLE Automation serial number under a date format, so the
            // cell holds a real date value rather than text.
            if (value is DateTime dateTime)
            {
                cell.NumberFormat = "yyyy/m/d";
                cell.Value2 = dateTime.ToOADate();
                return;
            }

            // The text format goes on first so strings such as "007" keep their leading zeros
            // instead of being read as numbers.
            if (value is string || value == null)
            {
                cell.NumberFormat = "@";
            }
            else if (cell.NumberFormat as string == "@")
            {
                cell.NumberFormat = "General";
            }

            cell.Value2 = value;
        }

        /// <summary>
        /// Post-write value equivalence on the original selection shape.
        /// Delegates to RangeBulkPlan.Matches. Reading Value2 over the whole
        /// selection can throw; callers treat a throw as a failed check.
        /// </summary>
        public static bool VerifyMatches(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] output)
        {
            int outRows = output.GetLength(0);
            int outCols = output.GetLength(1);
            // An output larger than the range in either dimension cannot match. A smaller output
            // is still compared by RangeBulkPlan.Matches against the values of the full range.
            if (outRows > range.Rows.Count || outCols > range.Columns.Count)
            {
                return false;
            }

            return RangeBulkPlan.Matches(NormalizeValues(range), output);
        }

        /// <summary>
        /// Takes a snapshot of values and number formats for a later Restore. Exactly one of the
        /// uniform format string and the per-cell matrix is set, since CaptureFormatMatrix always
        /// returns a matrix.
        /// </summary>
        public static RangeSnapshotData Capture(Microsoft.Office.Interop.Excel.Range range)
        {
            var values = NormalizeValues(range);

            // NumberFormat returns a string when the whole range shares one
            // NumberFormat, otherwise a 2-D array; the per-cell matrix is
            // kept so a restore puts each cell's format back.
            int rows = range.Rows.Count;
            int cols = range.Columns.Count;
            object formatRaw = range.NumberFormat;
            if (formatRaw is string uniform)
            {
                return new RangeSnapshotData(values, uniform, null);
            }

            // When the returned value cannot be normalized, the formats are read block by block
            // instead.
            var formats = RangeRestorePlan.NormalizeFormats(
                formatRaw as Array, rows, cols)
                ?? CaptureFormatMatrix(range, rows, cols);
            return new RangeSnapshotData(values, null, formats);
        }

        /// <summary>
        /// Per-cell NumberFormat capture. Reads the format of whole blocks and
        /// splits only the blocks that are not uniform, down to single cells.
        /// </summary>
        private static string[,] CaptureFormatMatrix(
            Microsoft.Office.Interop.Excel.Range range,
            int rows,
            int cols)
        {
            var formats = new string[rows, cols];
            FillFormatMatrix(range, formats, 0, 0, rows, cols);
            return formats;
        }

        /// <summary>
        /// Fills one block of the format matrix and recurses into smaller pieces until each piece
        /// reads as a uniform string or a normalizable array. A single cell that still yields
        /// nothing is recorded as "General". Reads stay few when large areas share one format.
        /// </summary>
        private static void FillFormatMatrix(
            Microsoft.Office.Interop.Excel.Range range,
            string[,] formats,
            int top,
            int left,
            int blockRows,
            int blockCols)
        {
            if (blockRows <= 0 || blockCols <= 0)
            {
                return;
            }

            try
            {
                // Block coordinates are 0-based and relative to the range; Resize widens the
                // top-left cell into the block.
                object probe = range.Cells[top + 1, left + 1].Resize[blockRows, blockCols].NumberFormat;
                if (probe is string uniform)
                {
                    for (int row = 0; row < blockRows; row++)
                    {
                        for (int col = 0; col < blockCols; col++)
                        {
                            formats[top + row, left + col] = uniform;
                        }
                    }
                    return;
                }

                var matrix = RangeRestorePlan.NormalizeFormats(
                    probe as Array, blockRows, blockCols);
                if (matrix != null)
                {
                    for (int row = 0; row < blockRows; row++)
                    {
                        for (int col = 0; col < blockCols; col++)
                        {
                            formats[top + row, left + col] = matrix[row, col];
                        }
                    }
                    return;
                }
            }
            catch
            {
                // Non-uniform across the block: split below until cells.
            }

            if (blockRows == 1 && blockCols == 1)
            {
                formats[top, left] = "General";
                return;
            }

            // The block splits into quadrants, and pieces with zero rows or columns return at
            // once. For example, a 3×4 block gives 1×2, 1×2, 2×2 and 2×2, while a 1×5 block gives
            // two empty pieces and then 1×2 and 1×3.
            int rowHalf = blockRows / 2;
            int restRows = blockRows - rowHalf;
            int colHalf = blockCols / 2;
            int restCols = blockCols - colHalf;
            if (restRows == 0)
            {
                FillFormatMatrix(range, formats, top, left, blockRows, colHalf);
                FillFormatMatrix(range, formats, top, left + colHalf, blockRows, restCols);
            }
            else
            {
                FillFormatMatrix(range, formats, top, left, rowHalf, colHalf);
                FillFormatMatrix(range, formats, top, left + colHalf, rowHalf, restCols);
                FillFormatMatrix(range, formats, top + rowHalf, left, restRows, colHalf);
                FillFormatMatrix(range, formats, top + rowHalf, left + colHalf, restRows, restCols);
            }
        }

        /// <summary>
        /// Puts a snapshot back with the same fallback order as Apply. Every path except the whole
        /// path leaves the snapshot formats to RestoreFormats at the end, which replaces the "@" or
        /// date formats those paths set while writing. No probe is logged here.
        /// </summary>
        public static void Restore(Microsoft.Office.Interop.Excel.Range range, RangeSnapshotData data)
        {
            int cells = data.Values.GetLength(0) * data.Values.GetLength(1);
            var sw = cells >= 1000 ? Stopwatch.StartNew() : null;
            string path = "cell";
            int runs = 0;
            bool formatsApplied = false;
            try
            {
                // A fully blank snapshot: clear contents only.
                if (IsAllNull(data.Values))
                {
                    path = "clear";
                    range.ClearContents();
                }
                else if (range.Count == 1)
                {
                    path = "single";
                    // The value is read at the array's own lower bounds, so 0-based and 1-based
                    // snapshots both work.
                    RestoreCell(range, data.Values[data.Values.GetLowerBound(0), data.Values.GetLowerBound(1)]);
                }
                else if (TryBulkRestore(range, data.Values))
                {
                    path = "bulk";
                }
                else if (TryWholeRestore(range, data, out runs))
                {
                    path = "whole";
                    // The whole path already assigned the snapshot formats and verified the
                    // values, so RestoreFormats is skipped.
                    formatsApplied = true;
                }
                else if (TryRunRestore(range, data.Values, out runs))
                {
                    path = "run";
                }
                else
                {
                    int oRow0 = data.Values.GetLowerBound(0);
                    int oCol0 = data.Values.GetLowerBound(1);
                    // Clipped to the smaller of snapshot and range, as in Apply's cell loop.
                    int rows = Math.Min(data.Values.GetLength(0), range.Rows.Count);
                    int cols = Math.Min(data.Values.GetLength(1), range.Columns.Count);
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            RestoreCell(range.Cells[r + 1, c + 1], data.Values[r + oRow0, c + oCol0]);
                        }
                    }
                }

                if (!formatsApplied)
                {
                    RestoreFormats(range, data);
                }
            }
            finally
            {
                if (sw != null)
                {
                    ThisAddIn.SafeLog("RANGE restore path=" + path + " cells=" + cells + " runs=" + runs + " ms=" + sw.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Restores values as rectangular runs planned by RangeRestorePlan, with the same per-kind
        /// formatting as TryRunWrite. Unlike the write path, it does not check HasFormula and does
        /// not log failures.
        /// </summary>
        private static bool TryRunRestore(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] values,
            out int runCount)
        {
            runCount = 0;
            try
            {
                if (values.GetLength(0) != range.Rows.Count
                    || values.GetLength(1) != range.Columns.Count)
                {
                    return false;
                }

                object mergedRaw = range.MergeCells;
                // Null (mixed merge) or true rejects the path. Any other non-bool value fails the
                // cast and ends in the catch, which also returns false.
                if (mergedRaw == null || (bool)mergedRaw)
                {
                    return false;
                }

                if (!RangeRestorePlan.TryBuildRestorePlan(values, out BulkRunWritePlan plan) || plan == null)
                {
                    return false;
                }

                // The format is read once for all runs, either as a uniform string or as a
                // per-cell matrix for ApplyRunNumberFormat.
                object uniformFormat = range.NumberFormat;
                string formatText = uniformFormat as string;
                string[,] formatCells = null;
                if (formatText == null)
                {
                    formatCells = RangeRestorePlan.NormalizeFormats(
                        uniformFormat as Array, values.GetLength(0), values.GetLength(1))
                        ?? CaptureFormatMatrix(range, values.GetLength(0), values.GetLength(1));
                }

                foreach (var run in plan.Runs)
                {
                    var target = range.Cells[run.Row + 1, run.Col + 1]
                        .Resize[run.Rows, run.Cols];
                    switch (run.Kind)
                    {
                        case BulkRunKind.Text:
                            target.NumberFormat = "@";
                            break;
                        case BulkRunKind.Date:
                            target.NumberFormat = "yyyy/m/d";
                            break;
                        default:
                            if (formatText == "@")
                            {
                                target.NumberFormat = "General";
                            }
                            else if (formatText == null)
                            {
                                ApplyRunNumberFormat(target, run, formatCells);
                            }
                            break;
                    }

                    var payload = RangeRestorePlan.BuildRestoreRunMatrix(values, run);
                    target.Value2 = run.Rows == 1 && run.Cols == 1
                        ? payload[0, 0]
                        : payload;
                }

                runCount = plan.Runs.Count;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The per-cell matrix takes precedence over the uniform string. A snapshot with neither
        /// leaves the formats as they are.
        /// </summary>
        private static void RestoreFormats(
            Microsoft.Office.Interop.Excel.Range range,
            RangeSnapshotData data)
        {
            if (data.Formats != null)
            {
                AssignFormats(range, data.Formats);
                return;
            }

            if (data.NumberFormat != null)
            {
                range.NumberFormat = data.NumberFormat;
            }
        }

        /// <summary>
        /// Sets number formats from a matrix with as few COM calls as possible: uniform blocks when
        /// the matrix covers the range exactly, then one whole-matrix assignment, then cell by
        /// cell. An empty matrix does nothing.
        /// </summary>
        private static void AssignFormats(Microsoft.Office.Interop.Excel.Range range, string[,] formats)
        {
            int rows = formats.GetLength(0);
            int cols = formats.GetLength(1);
            if (rows <= 0 || cols <= 0)
            {
                return;
            }

            // A matrix larger than the range is clipped, and a smaller one only covers the
            // top-left part in the per-cell fallback.
            int formatRows = Math.Min(rows, range.Rows.Count);
            int formatCols = Math.Min(cols, range.Columns.Count);
            int formatCells = formatRows * formatCols;
            var sw = formatCells >= 1000 ? Stopwatch.StartNew() : null;
            string formatMode = "cell";
            int formatBlocks = 0;
            try
            {
                // Apply NumberFormat per uniform block rectangle instead of
                // one cell at a time.
                bool fullRange = rows == range.Rows.Count && cols == range.Columns.Count;
                // Block building is tried only when the matrix shape equals the range. A partial
                // matrix goes straight to the per-cell loop.
                if (fullRange &&
                    RangeFormatBlocks.TryBuild(formats, MaxFormatBlocks, out FormatBlock[] blocks) &&
                    blocks != null)
                {
                    formatMode = "block";
                    formatBlocks = blocks.Length;
                    // One block covering everything becomes a single range-wide assignment. For
                    // example, a 3×4 matrix all "0.00" gives the block (0,0,3,4).
                    if (blocks.Length == 1 &&
                        blocks[0].Row == 0 && blocks[0].Col == 0 &&
                        blocks[0].Rows == rows && blocks[0].Cols == cols)
                    {
                        range.NumberFormat = blocks[0].Format;
                        return;
                    }

                    foreach (var block in blocks)
                    {
                        // Block coordinates are 0-based offsets into the range, so each block is
                        // addressed from its top-left cell and resized.
                        range.Cells[block.Row + 1, block.Col + 1]
                            .Resize[block.Rows, block.Cols]
                            .NumberFormat = block.Format;
                    }

                    return;
                }

                if (fullRange)
                {
                    // Too many blocks: one whole-range matrix assignment.
                    formatMode = "matrix";
                    try
                    {
                        // Excel accepts an array for NumberFormat here. If this throws, the mode
                        // falls back to "cell" below.
                        range.NumberFormat = formats;
                        return;
                    }
                    catch
                    {
                        // Fall through to targeted cells below.
                    }
                }

                // Fallback: set each cell of the current range directly.
                formatMode = "cell";
                // Every cell in the clipped shape gets its own assignment, which is the slowest
                // but most targeted mode.
                for (int r = 0; r < formatRows; r++)
                {
                    for (int c = 0; c < formatCols; c++)
                    {
                        range.Cells[r + 1, c + 1].NumberFormat = formats[r, c];
                    }
                }
            }
            finally
            {
                if (sw != null)
                {
                    // The logged mode and block count show which strategy ended the call, or the
                    // one in progress if an exception escaped.
                    ThisAddIn.SafeLog("RANGE formats cells=" + formatCells + " blocks=" + formatBlocks + " mode=" + formatMode + " ms=" + sw.ElapsedMilliseconds);
                }
            }
        }

        /// <summary>
        /// Expands one format into a rows×cols matrix, so a uniform range can go through the same
        /// per-cell code as a mixed one.
        /// </summary>
        private static string[,] ConstantFormatMatrix(string format, int rows, int cols)
        {
            var matrix = new string[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    matrix[r, c] = format;
                }
            }

            return matrix;
        }

        /// <summary>
        /// Restores all values with one text format and one Value2 write when
        /// RangeBulkPlan.CanRestore approves them. The snapshot formats are put back afterwards by
        /// RestoreFormats in Restore. No HasFormula check is made, and failures are not logged.
        /// </summary>
        private static bool TryBulkRestore(
            Microsoft.Office.Interop.Excel.Range range,
            object[,] values)
        {
            try
            {
                if (values.GetLength(0) != range.Rows.Count
                    || values.GetLength(1) != range.Columns.Count)
                {
                    return false;
                }

                // Same merged-cell guard as TryBulkWrite.
                object mergedRaw = range.MergeCells;
                bool isMerged = mergedRaw is bool && (bool)mergedRaw;
                if (!(mergedRaw is bool) || isMerged)
                {
                    return false;
                }

                if (!RangeBulkPlan.CanRestore(values))
                {
                    return false;
                }

                // The whole selection is written with one Value2 assignment.
                range.NumberFormat = "@";
                range.Value2 = RangeBulkPlan.BuildRestoreMatrix(values);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Assigns the snapshot's formats, writes the shaped values in one Value2 call and verifies
        /// them. On success Restore skips RestoreFormats; on failure the next path rewrites the
        /// values and RestoreFormats runs at the end.
        /// </summary>
        private static bool TryWholeRestore(
            Microsoft.Office.Interop.Excel.Range range,
            RangeSnapshotData data,
            out int runs)
        {
            runs = 0;
            try
            {
                object[,] values = data.Values;
                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                if (rows != range.Rows.Count || cols != range.Columns.Count)
                {
                    return false;
                }

                // Same merged-cell guard as the forward write.
                object mergedRaw = range.MergeCells;
                bool isMerged = mergedRaw is bool && (bool)mergedRaw;
                if (!(mergedRaw is bool) || isMerged)
                {
                    return false;
                }

                // The plan returns the matrix to write; a declined plan or a null result ends the
                // path before any change is made.
                if (!RangeRestorePlan.TryBuildWholeRestore(values, out object[,] shape) || shape == null)
                {
                    return false;
                }

                // Per-cell formats go on before the values are written.
                string[,] formats = data.Formats;
                if (formats == null)
                {
                    // A snapshot without a per-cell matrix uses its uniform format, or "General"
                    // when that is null too.
                    formats = ConstantFormatMatrix(data.NumberFormat ?? "General", rows, cols);
                }

                AssignFormats(range, formats);
                range.Value2 = rows == 1 && cols == 1
                    ? shape[0, 0]
                    : shape;

                // A mismatch after the write counts as a failed restore.
                if (!VerifyMatches(range, values))
                {
                    return false;
                }

                runs = 1;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Puts one snapshot value back. A null is cleared rather than skipped, so cells that were
        /// blank when captured become blank again.
        /// </summary>
        private static void RestoreCell(Microsoft.Office.Interop.Excel.Range cell, object value)
        {
            if (value == null)
            {
                cell.ClearContents();
                return;
            }

            if (value is DateTime dateTime)
            {
                cell.NumberFormat = "yyyy/m/d";
                cell.Value2 = dateTime.ToOADate();
                return;
            }

            // Strings get the text format first so they are restored as text and not re-read as
            // numbers or dates.
            if (value is string)
            {
                cell.NumberFormat = "@";
                cell.Value2 = value;
                return;
            }

            // Non-string values in a text-formatted cell would stay text, so the cell is switched
            // to General first.
            if (cell.NumberFormat as string == "@")
            {
                cell.NumberFormat = "General";
            }

            cell.Value2 = value;
        }

        /// <summary>
        /// Returns true only when every element is blank by RangeBulkPlan.IsBlank, and also for an
        /// array with no elements. Indexing starts at the array's own lower bounds.
        /// </summary>
        private static bool IsAllNull(object[,] values)
        {
            int oRow0 = values.GetLowerBound(0);
            int oCol0 = values.GetLowerBound(1);
            for (int r = 0; r < values.GetLength(0); r++)
            {
                for (int c = 0; c < values.GetLength(1); c++)
                {
                    if (!RangeBulkPlan.IsBlank(values[r + oRow0, c + oCol0]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
