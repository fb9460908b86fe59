using System;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    /// <summary>
    /// 在指定位置插入 N 整行（row）或 N 整列（col）的可撤销操作。
    /// 使用 Excel 命名空间 Microsoft.Office.Interop.Excel 的枚举常量。
    /// Undo 前若被插入区域已被用户填过内容则抛出异常拒绝撤销。
    /// </summary>
    internal sealed class InsertRowsAtOperation : IUndoableOperation
    {
        private readonly Worksheet _sheet;
        private readonly int[] _firstRows;     // 1-based 起始行（或起始列）列表
        private readonly int _count;           // 每段插入的行/列数
        private readonly bool _isRows;

        public InsertRowsAtOperation(string description, Worksheet sheet, int[] firstRows1Based, int count, bool isRows = true)
        {
            Description = description;
            _sheet = sheet;
            // A null list becomes empty, making Undo and Redo do nothing. Callers pass ascending
            // starts as they stood before the insert; each block ends up shifted down by the
            // blocks inserted above it, so {3, 10} with count 2 is kept as {3, 12}.
            _firstRows = (int[])firstRows1Based?.Clone() ?? new int[0];
            for (int i = 0; i < _firstRows.Length; i++) _firstRows[i] += i * count;
            _count = count;
            _isRows = isRows;
        }

        public string Description { get; }

        public void Undo()
        {
            // 撤销前校验：插入区域仍为空
            foreach (int first in _firstRows)
                if (!IsSegmentEmpty(first)) throw new DratetraException("插入行区域已被填过内容，无法安全撤销（历史已保留）。");

            // Walk segments from the last position back so deleting a later block never shifts an
            // earlier block's start; this holds only if _firstRows is in ascending order.
            for (int i = _firstRows.Length - 1; i >= 0; i--)
            {
                int first = _firstRows[i];
                if (_isRows)
                {
                    dynamic rng = _sheet.Range[_sheet.Cells[first, 1], _sheet.Cells[first + _count - 1, 1]];
                    rng.EntireRow.Delete(XlDeleteShiftDirection.xlShiftUp);
                }
                else
                {
                    dynamic rng = _sheet.Range[_sheet.Cells[1, first], _sheet.Cells[1, first + _count - 1]];
                    rng.EntireColumn.Delete(XlDeleteShiftDirection.xlShiftToLeft);
                }
            }
        }

        public void Redo()
        {
            // Ascending order: each stored start is the block's final position, so inserting
            // lower blocks first lets later starts land where Undo expects. Example: starts
            // {3, 12} with count 2 insert at 3 first, then at 12, ending at rows 3-4 and 12-13.
            for (int i = 0; i < _firstRows.Length; i++)
            {
                int first = _firstRows[i];
                if (_isRows)
                {
                    dynamic rng = _sheet.Range[_sheet.Cells[first, 1], _sheet.Cells[first + _count - 1, 1]];
                    // New rows take formatting from the row above, matching a normal Excel insert.
                    rng.EntireRow.Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                }
                else
                {
                    dynamic rng = _sheet.Range[_sheet.Cells[1, first], _sheet.Cells[1, first + _count - 1]];
                    rng.EntireColumn.Insert(XlInsertShiftDirection.xlShiftToRight, XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                }
            }
        }

        /// <summary>判定指定段（_count 行或列）是否全空（防数据丢失）。</summary>
        private bool IsSegmentEmpty(int first)
        {
            try
            {
                dynamic used = _sheet.UsedRange;
                if (used == null) return true;
                if (_isRows)
                {
                    // Only the used range's columns are counted, which keeps CountA off whole
                    // sheet-wide rows.
                    int c0 = used.Column, c1 = used.Column + used.Columns.Count - 1;
                    dynamic rng = _sheet.Range[_sheet.Cells[first, c0], _sheet.Cells[first + _count - 1, c1]];
                    return (double)_sheet.Application.WorksheetFunction.CountA(rng) == 0;
                }
                else
                {
                    int r0 = used.Row, r1 = used.Row + used.Rows.Count - 1;
                    dynamic rng = _sheet.Range[_sheet.Cells[r0, first], _sheet.Cells[r1, first + _count - 1]];
                    return (double)_sheet.Application.WorksheetFunction.CountA(rng) == 0;
                }
            }
            catch { return false; }
        }
    }
}
