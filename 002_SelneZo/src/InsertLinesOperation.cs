/*
 * Records an Excel row or column insertion so it can be undone and redone, with the sheet,
 * orientation, start index and count fixed at construction. Undo first checks through the sheet's
 * used range that the inserted block holds no content, then deletes the whole rows or columns.
 * Redo inserts the same span again, with no content check.
 */
using System;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>
    /// 插入行/列的撤销逻辑。
    /// Undo：删除插入区域（共 count 行/列，自 first 起）；重做：再次插入。
    /// </summary>
    internal sealed class InsertLinesOperation : IUndoableOperation
    {
        private readonly Excel.Worksheet _sheet;
        private readonly bool _isRows;
        /// <summary>
        /// Start index uses the worksheet's 1-based cell numbering; the span ends at _first +
        /// _count - 1, so first 5 and count 3 covers rows 5 to 7.
        /// </summary>
        private readonly int _first;
        private readonly int _count;

        public InsertLinesOperation(string description, Excel.Worksheet sheet, bool isRows, int first, int count)
        {
            Description = description;
            _sheet = sheet;
            _isRows = isRows;
            _first = first;
            _count = count;
        }

        public string Description { get; }

        public void Undo()
        {
            // A non-empty block, or a failed check, throws instead of deleting, so typed data is
            // never removed by undo.
            if (!IsSegmentEmpty())
                throw new DratetraException("插入区域已被修改，撤销已取消（不会删除您的数据）。");
            if (_isRows)
                _sheet.Range[_sheet.Cells[_first, 1], _sheet.Cells[_first + _count - 1, 1]]
                    .EntireRow.Delete();
            else
                _sheet.Range[_sheet.Cells[1, _first], _sheet.Cells[1, _first + _count - 1]]
                    .EntireColumn.Delete();
        }

        private bool IsSegmentEmpty()
        {
            try
            {
                var used = _sheet.UsedRange;
                if (used == null) return true;
                var rows = used.Rows.Count;
                var cols = used.Columns.Count;
                if (rows == 0 || cols == 0) return true;
                // The used range need not start at row 1: starting at row 3 with 10 rows gives
                // last used row 12.
                var lastUsedRow = used.Row + rows - 1;
                var lastUsedCol = used.Column + cols - 1;
                if (_isRows)
                {
                    // The span is clipped to the used range; first 15 and count 3 against last
                    // used row 12 give lastRow 12, below 15, so the block is empty.
                    var lastRow = Math.Min(_first + _count - 1, lastUsedRow);
                    if (lastRow < _first) return true;
                    // Only columns up to the last used column are read, since cells beyond it hold
                    // nothing.
                    var range = _sheet.Range[_sheet.Cells[_first, 1], _sheet.Cells[lastRow, lastUsedCol]];
                    // A lone cell yields a scalar rather than object[,], so a one-cell span has
                    // that scalar value checked directly.
                    var raw = range.Value2;
                    if (!(raw is object[,] vals)) return raw == null || string.IsNullOrWhiteSpace(raw.ToString());
                    foreach (var v in vals)
                    {
                        // Whitespace-only values count as empty.
                        if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            return false;
                    }
                }
                else
                {
                    var lastCol = Math.Min(_first + _count - 1, lastUsedCol);
                    if (lastCol < _first) return true;
                    // The column case mirrors the row case, clipping columns and reading rows 1 to
                    // the last used row.
                    var range = _sheet.Range[_sheet.Cells[1, _first], _sheet.Cells[lastUsedRow, lastCol]];
                    var raw = range.Value2;
                    if (!(raw is object[,] vals)) return raw == null || string.IsNullOrWhiteSpace(raw.ToString());
                    foreach (var v in vals)
                    {
                        if (v != null && !string.IsNullOrWhiteSpace(v.ToString()))
                            return false;
                    }
                }
                return true;
            }
            catch
            {
                // Any error while reading is treated as non-empty, which makes Undo refuse to
                // delete.
                return false;
            }
        }

        public void Redo()
        {
            // New lines take their formatting from the neighbour on the left or above.
            if (_isRows)
                _sheet.Range[_sheet.Cells[_first, 1], _sheet.Cells[_first + _count - 1, 1]]
                    .EntireRow.Insert(Excel.XlInsertShiftDirection.xlShiftDown,
                        Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
            else
                _sheet.Range[_sheet.Cells[1, _first], _sheet.Cells[1, _first + _count - 1]]
                    .EntireColumn.Insert(Excel.XlInsertShiftDirection.xlShiftToRight,
                        Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
        }
    }
}
