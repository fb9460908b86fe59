/*
 * Records a block of Excel columns before some of them are deleted, so that the deletion can be
 * undone and redone. The constructor takes the block's sheet, its column and row span from the
 * anchor range, the snapshot values, the number format and the zero-based offsets of the deleted
 * columns. Undo checks that the surviving columns still match the snapshot, reinserts whole
 * columns and then writes the snapshot back. Redo checks the whole block against the snapshot and
 * deletes the same columns again. Both throw a DratetraException before touching the sheet if the
 * current values differ.
 */
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Common;
using Dratetra.Core.Recipe;

namespace SelneZo
{
    internal sealed class ColumnsSnapshotOperation : Dratetra.Core.Abstractions.IUndoableOperation
    {
        private readonly Excel.Worksheet _sheet;
        private readonly int _firstCol;
        private readonly int _colCount;
        private readonly int _firstRow;
        private readonly int _lastRow;
        private readonly object[,] _colsData;
        private readonly string _numberFormat;
        /// <summary>
        /// Zero-based offsets from _firstCol into the snapshot's columns. For example, with
        /// _firstCol 3 (column C) and offsets {1,3}, the deleted columns are D and F.
        /// </summary>
        private readonly int[] _deletedCols;

        public ColumnsSnapshotOperation(string description, Excel.Range anchor,
            object[,] colsData, string numberFormat, int[] deletedCols)
        {
            Description = description;
            _sheet = anchor.Worksheet;
            _firstCol = anchor.Column;
            _colCount = anchor.Columns.Count;
            _firstRow = anchor.Row;
            // Inclusive last row. An anchor starting at row 5 and spanning 3 rows gives 7.
            _lastRow = anchor.Row + anchor.Rows.Count - 1;
            _colsData = colsData;
            _numberFormat = numberFormat;
            _deletedCols = deletedCols;
        }

        public string Description { get; }

        public void Undo()
        {
            var cur = RangeIo.NormalizeValues(Resolve());
            int survivingCols = _colCount - _deletedCols.Length;
            // When every column was deleted, nothing is left to compare, so the check is skipped.
            if (survivingCols > 0)
            {
                // After deletion the surviving columns sit at the left of the block, so the first
                // survivingCols columns of the current values are compared with the snapshot minus the
                // deleted indices.
                var leading = SliceColumns(cur, survivingCols);
                var expected = ExcludeColumns(_colsData, _deletedCols);
                if (!RangeMatrix.Equivalent(leading, expected))
                    throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
            }
            // Inserts one whole column at each deleted offset, lowest first, so surviving columns
            // shift back to their original positions; values are then written back over the full
            // block, so their original positions come from _colsData.
            var ins = (int[])_deletedCols.Clone();
            System.Array.Sort(ins);
            foreach (var d in ins)
            {
                var letter = A1Range.ColumnLetter(_firstCol + d);
                _sheet.Range[letter + _firstRow + ":" + letter + _lastRow]
                    .EntireColumn.Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
            }
            var target = Resolve();
            // A null format leaves the cells' current number format unchanged.
            if (_numberFormat != null) target.NumberFormat = _numberFormat;
            target.set_Value(System.Type.Missing, _colsData);
        }

        public void Redo()
        {
            // 追加多列到末尾的形态下：重做 = 删除快照列集，与记录相同要求现值仍匹配
            if (!RangeMatrix.Equivalent(RangeIo.NormalizeValues(Resolve()), _colsData))
                throw new DratetraException("该区域已被手动修改，无法安全重做（历史已保留）。");
            // Offsets are deleted from highest to lowest. In the example, F goes before D, because
            // deleting D first would shift F's contents into E.
            var cols = (int[])_deletedCols.Clone();
            System.Array.Sort(cols);
            for (int i = cols.Length - 1; i >= 0; i--)
            {
                var letter = A1Range.ColumnLetter(_firstCol + cols[i]);
                _sheet.Range[letter + _firstRow + ":" + letter + _lastRow]
                    .EntireColumn.Delete(Excel.XlDeleteShiftDirection.xlShiftToLeft);
            }
        }

        private Excel.Range Resolve()
        {
            // The address is rebuilt from the stored coordinates on every call, so it always names
            // the same cells whatever insertions or deletions happened since.
            return _sheet.Range[A1Range.ColumnLetter(_firstCol) + _firstRow + ":"
                + A1Range.ColumnLetter(_firstCol + _colCount - 1) + _lastRow];
        }

        /// <summary>
        /// Copies the first n columns into a zero-based array, using the source's lower bounds so
        /// that both 1-based Excel arrays and 0-based arrays are read correctly.
        /// </summary>
        private static object[,] SliceColumns(object[,] data, int n)
        {
            int rows = data.GetLength(0);
            int r0 = data.GetLowerBound(0);
            int c0 = data.GetLowerBound(1);
            var r = new object[rows, n];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < n; j++)
                    r[i, j] = data[i + r0, j + c0];
            return r;
        }

        private static object[,] ExcludeColumns(object[,] data, int[] deletedCols)
        {
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            int r0 = data.GetLowerBound(0);
            int c0 = data.GetLowerBound(1);
            // Offsets are matched against zero-based column positions, and the kept columns are
            // packed to the left in their original order.
            var skip = new System.Collections.Generic.HashSet<int>(deletedCols);
            var r = new object[rows, cols - deletedCols.Length];
            int j = 0;
            for (int c = 0; c < cols; c++)
            {
                if (skip.Contains(c)) continue;
                for (int i = 0; i < rows; i++) r[i, j] = data[i + r0, c + c0];
                j++;
            }
            return r;
        }
    }
}
