/*
 * Undoable worksheet edits that plug into a shared undo history through IUndoableOperation, each
 * holding the sheet plus whatever state it needs to move the sheet between its before and after
 * forms. Fill-color operations check that every affected cell still holds the expected color
 * before writing anything, and otherwise throw a DratetraException while leaving the history in
 * place. The merge operation rebuilds the region from a snapshot on both Undo and Redo. The
 * picture operation regenerates its pictures on Redo through a callback. The composite replays
 * child operations in sequence and rolls back partial progress when a child fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using XlExcel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>
    /// Per-cell fill change where cells may have had different original colors but all received the
    /// same new color.
    /// </summary>
    internal sealed class FillColorOperation : IUndoableOperation
    {
        private readonly XlExcel.Worksheet _sheet;
        /// <summary>
        /// Each entry pairs a cell address with the color it had before the fill, and that color is
        /// what Undo writes back.
        /// </summary>
        private readonly IList<(string Address, int Color)> _cells;
        private readonly int _fillColor;

        public FillColorOperation(string description, XlExcel.Worksheet sheet, IList<(string Address, int Color)> cells, int fillColor)
        {
            Description = description;
            _sheet = sheet;
            _cells = cells;
            _fillColor = fillColor;
        }

        public string Description { get; }

        public void Undo()
        {
            // Every cell is checked before any is repainted, so a mismatch throws with the sheet
            // unchanged rather than half undone.
            foreach (var entry in _cells)
            {
                if (Convert.ToInt32(_sheet.Range[entry.Address].Interior.Color) != _fillColor)
                {
                    throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
                }
            }

            foreach (var entry in _cells)
            {
                _sheet.Range[entry.Address].Interior.Color = entry.Color;
            }
        }

        public void Redo()
        {
            foreach (var entry in _cells)
            {
                // Redo expects each cell to be back at its recorded original color, the state Undo
                // leaves behind.
                if (Convert.ToInt32(_sheet.Range[entry.Address].Interior.Color) != entry.Color)
                {
                    throw new DratetraException("该区域已被手动修改，无法安全重做（历史已保留）。");
                }
            }

            foreach (var entry in _cells)
            {
                _sheet.Range[entry.Address].Interior.Color = _fillColor;
            }
        }
    }

    /// <summary>
    /// Whole-range fill change that stores only one before color and one after color, for ranges
    /// that had a single color before the change.
    /// </summary>
    internal sealed class UniformFillColorOperation : IUndoableOperation
    {
        private readonly XlExcel.Worksheet _sheet;
        private readonly string _a1;
        private readonly int _before;
        private readonly int _after;

        public UniformFillColorOperation(string description, XlExcel.Worksheet sheet, string a1, int beforeColor, int afterColor)
        {
            Description = description;
            _sheet = sheet;
            _a1 = a1;
            _before = beforeColor;
            _after = afterColor;
        }

        public string Description { get; }

        public void Undo()
        {
            var range = _sheet.Range[_a1];
            // A range whose color cannot be read as one value fails the check just like a
            // mismatched color, so Undo refuses instead of overwriting unknown per-cell colors.
            if (!TryReadUniformColor(range, out var now) || now != _after)
            {
                throw new DratetraException("该区域已被手动修改，无法安全撤销（历史已保留）。");
            }

            range.Interior.Color = _before;
        }

        public void Redo()
        {
            var range = _sheet.Range[_a1];
            if (!TryReadUniformColor(range, out var now) || now != _before)
            {
                throw new DratetraException("该区域已被手动修改，无法安全重做（历史已保留）。");
            }

            range.Interior.Color = _after;
        }

        /// <summary>
        /// Reports false with color 0 when Interior.Color is null or DBNull or the COM call throws,
        /// and callers treat that as "no single color".
        /// </summary>
        internal static bool TryReadUniformColor(XlExcel.Range r, out int color)
        {
            color = 0;
            try
            {
                object c = r.Interior.Color;
                if (c == null || c is DBNull) return false;
                color = Convert.ToInt32(c);
                return true;
            }
            catch (COMException)
            {
                return false;
            }
        }
    }

    /// <summary>撤销历史中可折叠为「一行」的复合操作：撤销时按记录顺序逆序回放各子操作，重做时再按记录顺序正序回放。
    /// 子项任一阶段失败时尝试把已成功的子项回到原状（Undo 失败则复原 Redo；Redo 失败则复原 Undo），然后重新抛出异常。</summary>
    internal sealed class CompositeUndoOperation : IUndoableOperation
    {
        private readonly IUndoableOperation[] _steps;

        public CompositeUndoOperation(string description, IList<IUndoableOperation> steps)
        {
            Description = description;
            // Null or empty input yields an empty array, so Undo and Redo then do nothing;
            // otherwise the steps are copied, so later changes to the caller's list do not alter
            // this operation.
            _steps = steps == null || steps.Count == 0 ? new IUndoableOperation[0] : new List<IUndoableOperation>(steps).ToArray();
        }

        public string Description { get; }

        public void Undo()
        {
            int succeeded = 0;
            try
            {
                for (int i = _steps.Length - 1; i >= 0; i--)
                {
                    _steps[i].Undo();
                    succeeded++;
                }
            }
            catch
            {
                // After succeeded undos counted from the end, the undone steps are the last
                // succeeded indices. With 3 steps, if step 0 fails after steps 2 and 1 succeeded,
                // this loop redoes indices 1 and 2.
                for (int i = _steps.Length - succeeded; i < _steps.Length; i++)
                {
                    // Errors in the compensating step are swallowed so the original exception is
                    // the one rethrown.
                    try { _steps[i].Redo(); } catch { }
                }
                throw;
            }
        }

        public void Redo()
        {
            int succeeded = 0;
            try
            {
                for (int i = 0; i < _steps.Length; i++)
                {
                    _steps[i].Redo();
                    succeeded++;
                }
            }
            catch
            {
                // Redo ran from index 0, so the first succeeded steps are rolled back newest
                // first; with a failure at step 2, steps 1 then 0 are undone.
                for (int i = succeeded - 1; i >= 0; i--)
                {
                    try { _steps[i].Undo(); } catch { }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Either merges a region or unmerges it and fills its cells, and in both directions it
    /// rebuilds the region from a snapshot taken before the change.
    /// </summary>
    internal sealed class MergeRegionOperation : IUndoableOperation
    {
        private const int XlCenter = -4108;
        private readonly XlExcel.Worksheet _sheet;
        private readonly string _a1;
        private readonly RangeSnapshotData _before;
        private readonly bool _wasMerged;
        /// <summary>
        /// Null when the original alignment could not be read, in which case Undo leaves alignment
        /// as the snapshot restore left it.
        /// </summary>
        private readonly object _beforeHorizontal;
        private readonly object _beforeVertical;
        /// <summary>
        /// Selects the Redo path: true fills the unmerged cells with _fillValue, false merges and
        /// centers.
        /// </summary>
        private readonly bool _unmergeFill;
        private readonly object _fillValue;
        private readonly bool _fillTextFormat;

        private MergeRegionOperation(
            string description,
            XlExcel.Worksheet sheet,
            string a1,
            RangeSnapshotData before,
            bool wasMerged,
            object horizontal,
            object vertical,
            bool unmergeFill,
            object fillValue,
            bool fillTextFormat)
        {
            Description = description;
            _sheet = sheet;
            _a1 = a1;
            _before = before;
            _wasMerged = wasMerged;
            _beforeHorizontal = horizontal;
            _beforeVertical = vertical;
            _unmergeFill = unmergeFill;
            _fillValue = fillValue;
            _fillTextFormat = fillTextFormat;
        }

        public static MergeRegionOperation ForMerge(string description, XlExcel.Worksheet sheet, string a1, RangeSnapshotData before, bool wasMerged, object horizontal, object vertical)
        {
            return new MergeRegionOperation(description, sheet, a1, before, wasMerged, horizontal, vertical, false, null, false);
        }

        public static MergeRegionOperation ForUnmergeFill(string description, XlExcel.Worksheet sheet, string a1, RangeSnapshotData before, bool wasMerged, object horizontal, object vertical, object fillValue, bool fillTextFormat)
        {
            return new MergeRegionOperation(description, sheet, a1, before, wasMerged, horizontal, vertical, true, fillValue, fillTextFormat);
        }

        public string Description { get; }

        public void Undo()
        {
            var range = _sheet.Range[_a1];
            // Unmerging first lets the snapshot be written back cell by cell; re-merging happens
            // last, and only when the region was merged originally.
            if (IsMerged(range)) range.UnMerge();
            RangeIo.Restore(range, _before);
            RestoreAlignment(range);
            if (_wasMerged) range.Merge();
        }

        public void Redo()
        {
            var range = _sheet.Range[_a1];
            // Redo also starts from the before snapshot, so the result does not depend on what
            // Undo left behind.
            if (IsMerged(range)) range.UnMerge();
            RangeIo.Restore(range, _before);

            if (_unmergeFill)
            {
                if (_fillTextFormat)
                {
                    // The text format is set before the value so that Excel stores the filled
                    // value as text instead of converting it.
                    range.NumberFormat = "@";
                }

                range.Value2 = _fillValue;
            }
            else
            {
                // Both alignments are set to XlCenter after merging.
                range.Merge();
                range.HorizontalAlignment = XlCenter;
                range.VerticalAlignment = XlCenter;
            }
        }

        private void RestoreAlignment(XlExcel.Range r)
        {
            if (_beforeHorizontal != null) r.HorizontalAlignment = _beforeHorizontal;
            if (_beforeVertical != null) r.VerticalAlignment = _beforeVertical;
        }

        /// <summary>
        /// MergeCells is accepted as either bool or int; any other value, or an exception from the
        /// COM call, counts as not merged.
        /// </summary>
        internal static bool IsMerged(XlExcel.Range r)
        {
            try
            {
                object mc = r.MergeCells;
                if (mc is bool b) return b;
                if (mc is int i) return i != 0;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for DBNull or on failure, which RestoreAlignment treats as "leave
        /// unchanged".
        /// </summary>
        internal static object ReadAlignment(XlExcel.Range r, bool horizontal)
        {
            try
            {
                object value = horizontal ? r.HorizontalAlignment : r.VerticalAlignment;
                return value is DBNull ? null : value;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Pictures added by a feature: Undo deletes them by name, and Redo rebuilds them through a
    /// callback instead of restoring the deleted shapes.
    /// </summary>
    internal sealed class RemovePicturesOperation : IUndoableOperation
    {
        private readonly XlExcel.Worksheet _sheet;
        private readonly Func<string[]> _replay;
        /// <summary>
        /// Not readonly because Redo replaces it with the names of the regenerated pictures, so the
        /// next Undo deletes the new shapes.
        /// </summary>
        private string[] _pictureNames;

        public RemovePicturesOperation(string description, XlExcel.Worksheet sheet, string[] pictureNames, Func<string[]> replay)
        {
            Description = description;
            _sheet = sheet;
            _pictureNames = pictureNames;
            _replay = replay;
        }

        public string Description { get; }

        public void Undo()
        {
            // Every name is verified before any deletion, so a missing picture aborts with nothing
            // removed.
            foreach (var name in _pictureNames)
            {
                if (!ShapeExists(name))
                {
                    throw new DratetraException("功能插入的图片已被手动删除，无法安全撤销（历史已保留）。");
                }
            }

            foreach (var name in _pictureNames)
            {
                _sheet.Shapes.Item(name).Delete();
            }
        }

        public void Redo()
        {
            var names = _replay();
            // A null or empty result is treated as failure, and the previous names are kept.
            if (names == null || names.Length == 0)
            {
                throw new DratetraException("重做失败：未能重新生成图片（选区内容可能已变化）。");
            }

            _pictureNames = names;
        }

        /// <summary>
        /// Relies on Shapes.Item throwing for an unknown name; any exception counts as absent.
        /// </summary>
        private bool ShapeExists(string name)
        {
            try
            {
                _sheet.Shapes.Item(name);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    internal sealed class SheetProtectionOperation : IUndoableOperation
    {
        private readonly XlExcel.Worksheet _sheet;
        private readonly string _password;
        /// <summary>
        /// True when the recorded action removed protection, so Undo protects the sheet and Redo
        /// unprotects it; false reverses both.
        /// </summary>
        private readonly bool _protectOnUndo;

        public SheetProtectionOperation(string description, XlExcel.Worksheet sheet, string password, bool protectOnUndo)
        {
            Description = description;
            _sheet = sheet;
            _password = password;
            _protectOnUndo = protectOnUndo;
        }

        public string Description { get; }

        public void Undo()
        {
            if (_protectOnUndo)
            {
                Protect();
            }
            else
            {
                Unprotect();
            }
        }

        public void Redo()
        {
            if (_protectOnUndo)
            {
                Unprotect();
            }
            else
            {
                Protect();
            }
        }

        private void Protect()
        {
            // Only the password is supplied, and Type.Missing leaves every other optional Protect
            // argument at Excel's default.
            _sheet.Protect(
                _password,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing,
                Type.Missing);
        }

        private void Unprotect()
        {
            _sheet.Unprotect(_password);
        }
    }
}
