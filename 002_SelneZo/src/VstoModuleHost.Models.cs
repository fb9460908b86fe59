/*
 * Records a range's merge state before a change and switches the range between merged and unmerged
 * by its A1 address, so an undo stack can replay the change either way; the range is looked up
 * again on each call.
 */
using System;
using Dratetra.Core.Abstractions;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>合并状态撤销句柄：Undo 恢复原合并状态，Redo 恢复新合并状态。</summary>
    internal sealed class MergeStateOperation : IUndoableOperation
    {
        private readonly Excel.Worksheet _sheet;
        /// <summary>
        /// A1-style address resolved against _sheet every time Undo or Redo runs.
        /// </summary>
        private readonly string _a1;
        /// <summary>
        /// Decides both directions: Undo restores this value and Redo applies its opposite.
        /// </summary>
        private readonly bool _wasMerged;

        public MergeStateOperation(string description, Excel.Worksheet sheet, string a1, bool wasMerged, bool nowMerged)
        {
            Description = description;
            _sheet = sheet;
            _a1 = a1;
            _wasMerged = wasMerged;
        }

        public string Description { get; }

        public void Undo()
        {
            Excel.Range range = _sheet.Range[_a1, Type.Missing];
            if (_wasMerged)
            {
                range.Merge(Type.Missing);
                return;
            }
            range.UnMerge();
        }

        public void Redo()
        {
            Excel.Range range = _sheet.Range[_a1, Type.Missing];
            // The new state is taken as the inverse of the old one, so with _wasMerged true Redo
            // unmerges.
            if (_wasMerged)
            {
                range.UnMerge();
                return;
            }
            range.Merge(Type.Missing);
        }
    }
}
