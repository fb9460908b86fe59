/*
 * Implements undoable Excel edits that keep snapshots of a range. Before each undo or redo they
 * compare the range's current normalized values with the snapshot expected at that moment, and
 * refuse with DratetraException if they differ. RangeSnapshotOperation restores values through
 * RangeIo, and RangeFormulaSnapshotOperation also writes captured formulas back, including array
 * formulas. RowsSnapshotOperation inserts or deletes whole worksheet rows around an anchor block
 * and can reapply a RowStylesSnapshot afterwards. Both range operations need CaptureAfter to be
 * called once the edit is done before Undo or Redo can run, while the rows operation receives
 * everything at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    /// <summary>任何 Range 区域操作：以区域快照为撤销/重做数据，并在应用前校验当前值等于预期快照。</summary>
    internal sealed class RangeSnapshotOperation : IUndoableOperation
    {
        /// <summary>
        /// The same COM Range object is kept and used for every later capture, check and restore.
        /// </summary>
        private readonly Range _range;
        private readonly RangeSnapshotData _before;
        /// <summary>
        /// Not readonly: it stays null until CaptureAfter runs, and until then Undo and Redo throw
        /// InvalidOperationException.
        /// </summary>
        private RangeSnapshotData _after;

        public RangeSnapshotOperation(string description, Range range, RangeSnapshotData before, RangeSnapshotData after)
        {
            Description = description;
            _range = range;
            _before = before;
            _after = after;
        }

        /// <summary>便捷形式：构造时捕获操作前的快照，操作完成后再调用 <see cref="CaptureAfter"/> 收尾。</summary>
        public RangeSnapshotOperation(string description, Range range) : this(description, range, RangeIo.Capture(range), null) { }

        public string Description { get; }

        /// <summary>操作完成后捕获 after 快照，收尾支持重做。</summary>
        public RangeSnapshotOperation CaptureAfter() { _after = RangeIo.Capture(_range); return this; }

        /// <summary>
        /// Undo requires the sheet to still show the after state, then writes the before snapshot
        /// back; Redo below mirrors this with the two snapshots swapped.
        /// </summary>
        public void Undo()
        {
            var after = AfterSnapshot("撤销");
            EnsureUnchanged(after);
            RangeIo.Restore(_range, _before);
        }

        public void Redo()
        {
            var after = AfterSnapshot("重做");
            EnsureUnchanged(_before);
            RangeIo.Restore(_range, after);
        }

        private RangeSnapshotData AfterSnapshot(string action)
        {
            if (_after == null) throw new InvalidOperationException($"快照未收尾（缺少操作后状态），无法{action}——请先调用 CaptureAfter()。");
            return _after;
        }

        /// <summary>
        /// Only values are compared, so a change limited to formats or formulas that leaves the
        /// values equal does not block the restore.
        /// </summary>
        private void EnsureUnchanged(RangeSnapshotData expected)
        {
            if (!RangeMatrix.Equivalent(RangeIo.NormalizeValues(_range), expected.Values))
                throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
        }
    }

    /// <summary>值+数字格式+公式的区域快照。Undo/Redo 都校验当前值，被手改则拒绝。</summary>
    internal sealed class RangeFormulaSnapshotOperation : IUndoableOperation
    {
        private readonly Range _range;
        private readonly RangeSnapshotData _before;
        private readonly object[,] _formulasBefore;
        private RangeSnapshotData _after;
        private object[,] _formulasAfter;

        public RangeFormulaSnapshotOperation(string description, Range range, RangeSnapshotData before)
        {
            Description = description;
            _range = range;
            _before = before;
            // Formulas are read here, while the before snapshot comes from the caller, so the
            // object must be built before the edit for both to describe the same state.
            _formulasBefore = CaptureFormulas(range);
        }

        public string Description { get; }

        public RangeFormulaSnapshotOperation CaptureAfter()
        {
            _after = RangeIo.Capture(_range);
            _formulasAfter = CaptureFormulas(_range);
            return this;
        }

        public void Undo() { EnsureUnchanged(AfterSnapshot("撤销"), "撤销"); RestoreWithFormulas(_before, _formulasBefore); }

        public void Redo() { EnsureUnchanged(_before, "重做"); RestoreWithFormulas(AfterSnapshot("重做"), _formulasAfter); }

        private RangeSnapshotData AfterSnapshot(string action)
        {
            if (_after == null) throw new InvalidOperationException($"快照未收尾（缺少操作后状态），无法{action}——请先调用 CaptureAfter()。");
            return _after;
        }

        private void EnsureUnchanged(RangeSnapshotData expected, string action)
        {
            if (!RangeMatrix.Equivalent(RangeIo.NormalizeValues(_range), expected.Values))
                throw new DratetraException($"该区域已被手动修改，无法安全{action}（历史已保留）。");
        }

        /// <summary>
        /// Values and formats are restored first, then every cell whose captured entry is a formula
        /// is overwritten with it. The loop covers the smaller of the snapshot size and the current
        /// range size, so a 3x4 snapshot on a 2x4 range touches only 2 rows. When formulas is null,
        /// only values come back.
        /// </summary>
        private void RestoreWithFormulas(RangeSnapshotData data, object[,] formulas)
        {
            RangeIo.Restore(_range, data);
            if (formulas == null) return;
            var values = data.Values;
            int rows = Math.Min(values.GetLength(0), _range.Rows.Count);
            int cols = Math.Min(values.GetLength(1), _range.Columns.Count);
            // Offsets by the array's lower bound so both the 1-based arrays Excel returns and the
            // 0-based 1x1 array built by CaptureFormulas index the same way.
            int lb0 = formulas.GetLowerBound(0), lb1 = formulas.GetLowerBound(1);
            int fr = formulas.GetLength(0), fc = formulas.GetLength(1);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                {
                    // Entries that are not formula strings are skipped, so the constant written by
                    // RangeIo.Restore stays in place.
                    if (r >= fr || c >= fc || !TryGetFormula(formulas[r + lb0, c + lb1], out string formula, out bool isArray)) continue;
                    var cell = _range.Cells[r + 1, c + 1];
                    if (isArray) cell.FormulaArray = formula; else cell.Formula = formula;
                }
        }

        /// <summary>
        /// A braced entry such as "{=SUM(A1:A3)}" loses its braces to become "=SUM(A1:A3)" with
        /// isArray true. "=A1" returns true as a normal formula, and plain text such as "abc" or a
        /// non-string entry returns false.
        /// </summary>
        private static bool TryGetFormula(object entry, out string formula, out bool isArray)
        {
            formula = entry as string;
            isArray = false;
            if (formula == null) return false;
            if (formula.Length > 3 && formula.StartsWith("{=") && formula.EndsWith("}"))
            {
                formula = formula.Substring(1, formula.Length - 2);
                isArray = true;
                return true;
            }
            return formula.StartsWith("=");
        }

        /// <summary>
        /// A single-cell range gives a scalar rather than an array, so it is wrapped into a 1x1
        /// array and RestoreWithFormulas can handle both shapes alike.
        /// </summary>
        private static object[,] CaptureFormulas(Range range)
        {
            object formula = range.Formula;
            if (formula is object[,] arr) return arr;
            return formula == null ? null : new object[,] { { formula } };
        }
    }

    /// <summary>按当前表的整行操作（现用于整表排序）：以锚点区域操作前的值/格式为快照，并记下被删行（相对锚点）。
    /// 撤销：校验当前剩余行等于快照去掉被删行后的内容，再按升序插回被删行，把快照覆盖回锚点区域，最后套用可选的样式快照。
    /// 重做：校验当前值等于快照，再按降序删回被删行。</summary>
    internal sealed class RowsSnapshotOperation : IUndoableOperation
    {
        private readonly Worksheet _sheet;
        private readonly int _firstRow, _rowCount;
        private readonly string _firstCol, _lastCol; // 构造时一次性算好，跨操作不再触及 COM 列属性
        private readonly RangeSnapshotData _snapshot; // 锚点区域操作前的快照
        private readonly int[] _deletedRows; // 相对锚点（0 基）
        private readonly RowStylesSnapshot _styles; // 被删行操作前的背景/字色/粗体（撤销用）

        public RowsSnapshotOperation(string description, Range anchor, RangeSnapshotData snapshot, int[] deletedRows, RowStylesSnapshot styles = null)
        {
            // An empty array is rejected with the same exception type as null.
            if (deletedRows == null || deletedRows.Length == 0) throw new ArgumentNullException("deletedRows");
            if (anchor == null) throw new ArgumentNullException("anchor");
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            Description = description;
            _sheet = anchor.Worksheet;
            _firstRow = anchor.Row; // 锚点第一行的绝对行号（1 基）
            _rowCount = anchor.Rows.Count; // 锚点行数
            // With ColumnLetter, 1 becomes "A", giving addresses such as "A5:D5".
            _firstCol = ColumnLetter(anchor.Column);
            _lastCol = ColumnLetter(anchor.Column + anchor.Columns.Count - 1); // 锚点末列
            _snapshot = snapshot;
            _deletedRows = deletedRows;
            _styles = styles; // 可空：为空时撤销只还原值/格式
        }

        /// <summary>无样式快照的形式：styles 为 null，撤销只还原值/格式。</summary>
        public RowsSnapshotOperation(string description, Range anchor, object[,] rowsData, string numberFormat, int[] deletedRows)
            : this(description, anchor, new RangeSnapshotData(rowsData, numberFormat, null), deletedRows) { }

        public string Description { get; }

        /// <summary>
        /// Undo is valid only in the state Redo leaves behind, in which the deleted rows are gone
        /// and the surviving rows have moved up inside the anchor block.
        /// </summary>
        public void Undo()
        {
            // 当前实际行（N-D 行）若被手改过则拒绝
            var current = RangeIo.NormalizeValues(Resolve());
            // With 10 anchor rows and 3 deleted, the first 7 current rows must equal the snapshot
            // with those 3 rows removed. When every row was deleted, nothing is left to compare.
            int expectedRows = _rowCount - _deletedRows.Length;
            // Resolve always spans the full original row count, so after deletion its tail holds
            // rows that moved up from below the block; SliceRows keeps only the surviving part.
            if (expectedRows > 0 && !RangeMatrix.Equivalent(SliceRows(current, expectedRows),
                    ExcludeRows(_snapshot.Values, _deletedRows)))
                throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
            // 按升序插回被删行，使每行回到原位置
            var ascending = (int[])_deletedRows.Clone();
            // With offsets {5, 2}, inserting at 2 first shifts original row 3 to 3 and row 6 to 5,
            // so the second insert at 5 lands exactly where row 5 was.
            Array.Sort(ascending);
            for (int i = 0; i < ascending.Length; i++)
            {
                int row = _firstRow + ascending[i];
                var span = _sheet.Range[_firstCol + row + ":" + _lastCol + row];
                // Whole sheet rows are inserted, which also shifts cells outside the anchor
                // columns.
                span.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown);
            }
            // The range is resolved again after the inserts and the full snapshot is written over
            // it, filling the blank rows.
            var restored = Resolve();
            RangeIo.Restore(restored, _snapshot);
            _styles?.Restore(restored);
        }

        public void Redo()
        {
            // Redo requires the complete anchor block to match the pre-operation snapshot before
            // any row is removed.
            if (!RangeMatrix.Equivalent(RangeIo.NormalizeValues(Resolve()), _snapshot.Values))
                throw new DratetraException("该区域已被手动修改，无法安全重做（历史已保留）。");
            // 按降序删行，避免前面的删除让后面的行号错位
            var descending = (int[])_deletedRows.Clone();
            // Sorting ascending and then walking from the end deletes the largest offset first.
            Array.Sort(descending);
            for (int i = descending.Length - 1; i >= 0; i--)
            {
                int row = _firstRow + descending[i];
                var span = _sheet.Range[_firstCol + row + ":" + _lastCol + row];
                span.EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
            }
        }

        /// <summary>按构造时记下的起止列与行数重新解析锚点区域。</summary>
        private Range Resolve() { return _sheet.Range[_firstCol + _firstRow + ":" + _lastCol + (_firstRow + _rowCount - 1)]; }

        /// <summary>
        /// Copies the first n rows into a 0-based array and expects data to have at least n rows.
        /// </summary>
        private static object[,] SliceRows(object[,] data, int n)
        {
            int cols = data.GetLength(1), l0 = data.GetLowerBound(0), l1 = data.GetLowerBound(1);
            var result = new object[n, cols];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < cols; c++)
                    result[r, c] = data[r + l0, c + l1];
            return result;
        }

        /// <summary>
        /// Keeps rows whose 0-based index is not listed, in their original order. Snapshot rows
        /// 0..4 with {1, 3} removed become rows 0, 2, 4.
        /// </summary>
        private static object[,] ExcludeRows(object[,] data, int[] deletedRows)
        {
            int rows = data.GetLength(0), cols = data.GetLength(1), l0 = data.GetLowerBound(0), l1 = data.GetLowerBound(1);
            var deleted = new HashSet<int>(deletedRows);
            var result = new object[rows - deletedRows.Length, cols];
            int write = 0;
            for (int r = 0; r < rows; r++)
            {
                if (deleted.Contains(r)) continue;
                for (int c = 0; c < cols; c++) result[write, c] = data[r + l0, c + l1];
                write++;
            }
            return result;
        }

        /// <summary>
        /// Works as bijective base 26, for example 52: (51 % 26) = 25 gives "Z", then 51 / 26 = 1
        /// gives "A", so the result is "AZ".
        /// </summary>
        private static string ColumnLetter(int col)
        {
            // Excel 列号（1 基）转字母：27→AA。
            string letter = "";
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                letter = (char)('A' + rem) + letter;
                col = (col - 1) / 26;
            }
            return letter;
        }
    }

    /// <summary>逐格快照指定行的背景色、字色与粗体，撤销时覆盖回去。捕获失败返回 null。</summary>
    internal sealed class RowStylesSnapshot
    {
        private const int MaxCells = 20000; // 捕获上限（格数），超出则不捕获

        private readonly int _topRow;   // 捕获时区域第一行绝对行号
        private readonly int _leftCol;  // 区域起始列号（1 基）
        private readonly int _cols;
        private readonly int[] _offsets; // 相对区域首行（0 基）
        /// <summary>
        /// The three style arrays are flat, with the entry for offset index oi and column c stored
        /// at oi * cols + c.
        /// </summary>
        private readonly int[] _fills;
        private readonly int[] _fonts;
        private readonly bool[] _bolds;

        private RowStylesSnapshot(int topRow, int leftCol, int cols, int[] offsets, int[] fills, int[] fonts, bool[] bolds)
        {
            _topRow = topRow;
            _leftCol = leftCol;
            _cols = cols;
            _offsets = offsets;
            _fills = fills;
            _fonts = fonts;
            _bolds = bolds;
        }

        /// <summary>逐格捕获。任一格 COM 失败或行偏移越界则返回 null。</summary>
        public static RowStylesSnapshot Capture(Range rowsSpan, int[] zeroBasedOffsets)
        {
            if (rowsSpan == null) throw new ArgumentNullException("rowsSpan");
            if (zeroBasedOffsets == null) throw new ArgumentNullException("zeroBasedOffsets");
            if (zeroBasedOffsets.Length == 0) return null;
            try
            {
                int cols = rowsSpan.Columns.Count, rows = rowsSpan.Rows.Count;
                if (cols <= 0) return null;
                // The product is computed as long so a very wide span cannot overflow int before
                // the comparison.
                if ((long)zeroBasedOffsets.Length * cols > MaxCells) return null;
                for (int i = 0; i < zeroBasedOffsets.Length; i++)
                    if (zeroBasedOffsets[i] < 0 || zeroBasedOffsets[i] >= rows) return null;
                // Copied so later changes to the caller's array cannot shift the captured rows.
                var offsets = (int[])zeroBasedOffsets.Clone();
                int total = offsets.Length * cols;
                var fills = new int[total];
                var fonts = new int[total];
                var bolds = new bool[total];
                for (int oi = 0; oi < offsets.Length; oi++)
                    for (int c = 0; c < cols; c++)
                    {
                        var cell = (Range)rowsSpan.Cells[offsets[oi] + 1, c + 1];
                        int slot = oi * cols + c;
                        fills[slot] = Convert.ToInt32(cell.Interior.Color);
                        fonts[slot] = Convert.ToInt32(cell.Font.Color);
                        bolds[slot] = Convert.ToBoolean(cell.Font.Bold);
                    }
                // The span's top-left position is stored so Restore can tell whether it was given
                // the same place.
                return new RowStylesSnapshot(rowsSpan.Row, rowsSpan.Column, cols, offsets, fills, fonts, bolds);
            }
            catch (Exception)
            {
                return null; // COM 失败按无快照处理，撤销只还原值/格式
            }
        }

        /// <summary>把快照里的背景/字色/粗体覆盖回去；区域左上角与捕获时不一致则跳过。</summary>
        public void Restore(Range restoredRows)
        {
            if (restoredRows == null) throw new ArgumentNullException("restoredRows");
            // A range starting elsewhere is skipped without error, leaving the values restored but
            // not the styles. RowsSnapshotOperation passes the range rebuilt from the same first
            // row and column.
            if (restoredRows.Row != _topRow || restoredRows.Column != _leftCol) return;
            try
            {
                for (int oi = 0; oi < _offsets.Length; oi++)
                    for (int c = 0; c < _cols; c++)
                    {
                        // Offsets are relative to the top row, and after Undo reinserts the rows
                        // they are back at those offsets.
                        var cell = (Range)restoredRows.Cells[_offsets[oi] + 1, c + 1];
                        int slot = oi * _cols + c;
                        cell.Interior.Color = _fills[slot];
                        cell.Font.Color = _fonts[slot];
                        cell.Font.Bold = _bolds[slot];
                    }
            }
            catch (Exception)
            {
                // 套用失败则放弃剩余格，已完成的格不回滚
            }
        }
    }
}
