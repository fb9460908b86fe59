/*
 * Connects spreadsheet modules to the live Excel workbook by capturing the active worksheet and
 * selection once, when a module window opens, and then serving every read and write through that
 * snapshot. TryCreate must run first; the instance then holds that sheet, range and anchor for its
 * whole life, even if the user moves the selection later. ExecuteStep dispatches recipe steps,
 * either routing a named feature back through this host or running a format, write or clear action
 * on the step's own range. Selection reads and writes go through RangeIo with a pre-write snapshot
 * for verification, restore and undo. The avoid-overwrite writers insert whole rows or columns
 * before writing when the target already holds data.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Modules;
using Dratetra.Core.Recipe;

namespace SelneZo
{
    /// <summary>
    /// Runs 无忧商城 modules in the VSTO add-in: executes every <see cref="RecipeStep"/>
    /// against the active sheet. Data-processing modules are resolved via
    /// <see cref="FeatureRouter.Execute"/> with this instance as the host, and their results
    /// are written back over the selection that was captured when the module launched.
    /// VSTO 模式下的外壳实现。
    /// Core 模块通过 IDratetraHost 与外壳通信，本类是 VSTO 对接点。
    /// </summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Sheet that was active at capture time; ClearActiveSheet and WriteCell act on it, not on
        /// whatever sheet is active later.
        /// </summary>
        private readonly Excel.Worksheet _sheet;
        /// <summary>
        /// Null when the selection was not a cell range, in which case ReadSelection returns null
        /// and WriteSelection fails.
        /// </summary>
        private readonly Excel.Range _selRange;   // snapshot of the selection when a module launched
        /// <summary>
        /// Both anchors stay at 1 when there was no range selection, so WriteCell offsets then
        /// count from A1.
        /// </summary>
        private readonly int _anchorRow;          // 1-based row of the selection's top-left cell
        private readonly int _anchorCol;          // 1-based col of the selection's top-left cell
        private readonly string _selectionAddress; // A1 address (relative to _sheet) of the selection

        /// <summary>
        /// Recomputed on each access under the local application data folder and handed to
        /// FeatureRouter together with RegistryPath.
        /// </summary>
        internal static string ModulesDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "modules");

        internal static string RegistryPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "user-modules.json");

        /// <summary>
        /// Set by ExecuteStep just before routing, so the routed module can learn through this host
        /// which feature invoked it.
        /// </summary>
        public string InvokedFeatureId { get; set; } = "";

        private VstoModuleHost(Excel.Worksheet sheet, Excel.Range selRange, int anchorRow, int anchorCol, string selectionAddress)
        {
            _sheet = sheet; _selRange = selRange; _anchorRow = anchorRow; _anchorCol = anchorCol;
            _selectionAddress = selectionAddress;
        }

        /// <summary>Capture the active worksheet + selection at the moment a module window opens.</summary>
        public static VstoModuleHost TryCreate()
        {
            // Any COM failure while probing the application yields null, so callers must treat
            // null as "no usable sheet".
            try
            {
                Excel.Application app = Globals.ThisAddIn.App;
                Excel.Worksheet sheet = app.ActiveWorkbook?.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return null; // no sheet (chart sheet)
                // The cast gives null when shapes or a chart are selected, leaving the host with
                // no selection range.
                Excel.Range sel = app.Selection as Excel.Range;
                int anchorRow = 1, anchorCol = 1;
                string selAddress = null;
                if (sel != null)
                {
                    anchorRow = sel.Row;
                    anchorCol = sel.Column;
                    // If the address can't be read, the host keeps working with a null
                    // SelectionAddress; the anchors are already set.
                    try { selAddress = sel.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing); }
                    catch { }
                }
                return new VstoModuleHost(sheet, sel, anchorRow, anchorCol, selAddress);
            }
            catch { return null; }
        }

        public int AnchorRow => _anchorRow;
        public int AnchorCol => _anchorCol;
        public string SelectionAddress => _selectionAddress;

        #region IDratetraHost

        /// <summary>Execute one recipe step (模式转化 / 自定义数据写入 / 清空单元格) against the
        /// range named by the step. The caller (MallFormV2) shows the returned message.</summary>
        public FeatureResult ExecuteStep(RecipeStep step)
        {
            try
            {
                Excel.Application app = Globals.ThisAddIn.App;
                // A cell in edit mode blocks the object model, so the step is refused up front
                // instead of failing midway.
                if (Globals.ThisAddIn.CellBeingEdited) return FeatureResult.Fail("当前有单元格正在编辑中，请先按回车或 Esc 再执行");
                string range = step.Range;
                // Caps the address at 60 characters before handing it to Excel; empty addresses
                // are rejected here too.
                if (string.IsNullOrEmpty(range) || range.Length > 60)
                    return FeatureResult.Fail("执行失败：选区地址无效");
                Excel.Range target = app.get_Range(range, Type.Missing);
                if (target == null) return FeatureResult.Fail("执行失败：找不到选区 " + range);
                // Limit of 100,000 cells; a step on a range with 100,001 cells fails before
                // anything is modified.
                if (target.Cells.Count > 100000)
                    return FeatureResult.Fail("执行失败：选区过大（" + target.Cells.Count + " 格，上限 10 万），请缩小范围");

                switch (step.Kind)
                {
                    case StepKind.Feature:
                        {
                            InvokedFeatureId = step.Feature ?? "";
                            // The step's range is checked above but not passed on; the module
                            // reads and writes through this host's captured selection instead.
                            var modResult = FeatureRouter.Execute(step.Feature ?? "", this, ModulesDir, RegistryPath);
                            if (!modResult.Success) return FeatureResult.Fail(modResult.Message);
                            // On success the module's own message is replaced by a message naming
                            // the feature.
                            return FeatureResult.Ok("已执行「" + step.Feature + "」");
                        }
                    // Format, write and clear steps act directly on the step's resolved range
                    // rather than on the captured selection.
                    case StepKind.Fmt: return MallFormV2.RunFmt(target, step.What, step.Color);
                    case StepKind.WriteValue: return MallFormV2.RunWriteValue(target, step.Value);
                    case StepKind.Clear: return MallFormV2.RunClear(target);
                    default: return FeatureResult.Fail("未知步骤类型");
                }
            }
            catch (Exception e) { return FeatureResult.Fail(MallFormV2.TrimError(e.Message)); }
        }

        /// <summary>The "清空表格" store module: clears the bound worksheet's
        /// UsedRange (values + formatting). Ask the user for confirmation — this is the one store
        /// module that is intentionally destructive (hence the Confirm dialog, not messaging).</summary>
        public string ClearActiveSheet()
        {
            // The dialog comes before any sheet access, so a cancel touches nothing and returns
            // null, which callers must tell apart from a result string.
            DialogResult answer = MessageBox.Show(
                "「清空表格」将清空活动表内容区（值+格式），此操作不可撤销。确定继续吗？",
                "无忧办公商城",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            if (answer != DialogResult.OK) return null; // user cancelled
            try
            {
                Excel.Range used = _sheet.UsedRange;
                // Dimensions are read before Clear so the returned text describes what was
                // removed, e.g. "12 行 x 5 列".
                string range = used.Rows.Count + " 行 x " + used.Columns.Count + " 列";
                used.Clear();
                return range; // "N 行 x M 列"
            }
            catch (COMException ce)
            {
                // Unlike the FeatureResult writers, this one throws, so the caller must catch
                // InvalidOperationException.
                throw new InvalidOperationException(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。");
            }
        }

        /// <summary>Write a text value into the cell at the given offset from the selection anchor.</summary>
        public void WriteCell(int rowOffset, int colOffset, string value)
        {
            try
            {
                // Absolute position is anchor plus offset: with the anchor at row 5, column 3 and
                // offsets (2, 1), the cell is row 7, column 4.
                Excel.Range cell = _sheet.Cells[_anchorRow + rowOffset, _anchorCol + colOffset] as Excel.Range;
                // The text format is set before the value so Excel keeps inputs like "007" or
                // "1-2" as typed instead of converting them to numbers or dates.
                cell.NumberFormat = "@";
                cell.Value2 = value;
            }
            catch (COMException ce)
            {
                throw new InvalidOperationException(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。");
            }
        }
        #endregion

        #region 模块数据处理
        /// <summary>Read the captured selection as a normalized rectangular Range.Value2 array
        /// (single cell → 1×1 array).</summary>
        public object[,] ReadSelection()
        {
            try
            {
                // Null rather than an error when nothing was captured; callers must check for it.
                if (_selRange == null) return null;
                // Same 100,000-cell ceiling as ExecuteStep, checked before any values are pulled
                // into memory.
                if (_selRange.Cells.Count > 100000)
                    throw new InvalidOperationException(
                        "选区过大（" + _selRange.Cells.Count + " 格，上限 10 万），请缩小范围后重试。");
                return RangeIo.NormalizeValues(_selRange);
            }
            catch (COMException ce)
            {
                throw new InvalidOperationException(
                    "读取表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。");
            }
        }

        /// <summary>Write a module's output back over the SAME selection range; records an undo
        /// entry. If the written values don't verify, the cells are restored from the in-memory
        /// snapshot and a failure result is returned.</summary>
        public FeatureResult WriteSelection(object[,] output)
        {
            try
            {
                if (_selRange == null) return FeatureResult.Fail("当前没有选区，请先选中要处理的区域。");
                // The snapshot is taken before Apply because the restore and the undo entry both
                // need the cells' prior state.
                RangeSnapshotData snap = RangeIo.Capture(_selRange);
                RangeIo.Apply(_selRange, output, (object[,])snap.Values);
                // Re-reads the range and compares it with output, which catches writes that Excel
                // silently dropped, such as on protected cells.
                if (!RangeIo.VerifyMatches(_selRange, output))
                {
                    ThisAddIn.SafeLog("MODULE verify FAILED -> restore");
                    RangeIo.Restore(_selRange, snap);
                    return FeatureResult.Fail("处理失败：结果未能完整写入，已还原（表格可能被保护或处于只读状态）。");
                }
                // The after-state is captured and undo recorded only once verification passed, so
                // a restored failure leaves no undo entry.
                RangeSnapshotData after = RangeIo.Capture(_selRange);
                AppAssembly.Undo.Record(new RangeSnapshotOperation("商城模块", _selRange, snap, after));
                return FeatureResult.Ok("");
            }
            catch (DratetraException we) { return FeatureResult.Fail(we.Message); }
            catch (COMException ce)
            {
                return FeatureResult.Fail(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：请确认表格未被保护、没有单元格正在编辑。");
            }
        }

        /// <summary>写回输出到指定 A1 地址(支持单格或区域)。</summary>
        public FeatureResult WriteRange(string a1Address, object[,] output)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(a1Address))
                    return FeatureResult.Fail("写入地址为空，无法写回结果。");
                // Uses the captured selection's sheet when there is one, otherwise the sheet
                // active now.
                Excel.Worksheet ws = _selRange?.Worksheet ?? Globals.ThisAddIn.App.ActiveSheet as Excel.Worksheet;
                if (ws == null) return FeatureResult.Fail("活动表格不可用，请先打开一个表格。");
                return WriteRangeCore(ws, a1Address, output);
            }
            catch (COMException ce)
            {
                return FeatureResult.Fail(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：写入位置无效或表格被保护。");
            }
        }

        /// <summary>避空行版本：目标区域已有数据则整行插入写回(避免覆盖);插入会录入 undo。</summary>
        public FeatureResult WriteRangeAvoidOverwrite(string a1Address, object[,] output)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(a1Address))
                    return FeatureResult.Fail("写入地址为空，无法写回结果。");
                Excel.Worksheet ws = _selRange?.Worksheet ?? Globals.ThisAddIn.App.ActiveSheet as Excel.Worksheet;
                if (ws == null) return FeatureResult.Fail("活动表格不可用，请先打开一个表格。");
                // A null or zero-length output gives 0 here and is rejected on the next line
                // before any range is touched.
                int nRows = output == null ? 0 : output.GetLength(0);
                int nCols = output == null ? 0 : output.GetLength(1);
                if (nRows < 1 || nCols < 1) return FeatureResult.Fail("没有可写入的数据。");
                // Dollar signs are stripped only for the sizing lookup; WriteRangeCore still
                // receives the original address.
                string addr = a1Address.Replace("$", "");
                Excel.Range target = ws.Range[addr];
                // The output size sets the footprint: target B4 with a 3×2 output checks B4:C6.
                Excel.Range endCell = target.get_Offset(nRows - 1, nCols - 1);
                Excel.Range spot = ws.Range[target, endCell];
                // CountA counts non-empty cells, so formulas returning "" count as existing data
                // and cause an insert.
                double existing = ws.Application.WorksheetFunction.CountA(spot);
                if (existing == 0) return WriteRangeCore(ws, a1Address, output); // 目标区域为空,无需插入
                // The 1000-row cap applies only when rows would be inserted; an empty target of
                // any height is written directly.
                if (nRows > 1000) return FeatureResult.Fail("目标区域已有数据，且结果超过 1000 行，无法自动插入空行；请改选空白的目标位置。");
                // For the B4 example with three rows, whole rows 4–6 are pushed down, so the
                // original address now points at blank rows.
                Excel.Range rowsAt = (Excel.Range)ws.Range[ws.Cells[target.Row, 1], ws.Cells[target.Row + nRows - 1, 1]].EntireRow;
                rowsAt.Insert(Excel.XlInsertShiftDirection.xlShiftDown, Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                // The insert is recorded as its own undo entry before the write, with true marking
                // rows.
                AppAssembly.Undo.Record(new InsertRowsAtOperation("插入行（避免覆盖）", ws, new[] { target.Row }, nRows, true));
                FeatureResult wr = WriteRangeCore(ws, a1Address, output);
                // On success the inserted row count is carried into the result; a failed write is
                // returned unchanged, and the inserted rows stay in place.
                return wr.Status == FeatureStatus.Success ? FeatureResult.Ok(wr.Message, nRows, 0) : wr;
            }
            catch (COMException ce)
            {
                return FeatureResult.Fail(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：目标位置无效或表格被保护，未写入。");
            }
        }

        /// <summary>按方向避免覆盖：insertColumns 为真时整列插入，否则走整行插入版本。</summary>
        public FeatureResult WriteRangeAvoidOverwriteDirected(string a1Address, object[,] output, bool insertColumns)
        {
            // The false path is exactly the row-inserting version; only the column path below
            // differs.
            if (!insertColumns) return WriteRangeAvoidOverwrite(a1Address, output);
            // 插入列路径:与行版同构(写前把既有列整列右移→撤销可还原)
            try
            {
                if (string.IsNullOrWhiteSpace(a1Address))
                    return FeatureResult.Fail("写入地址为空，无法写回结果。");
                Excel.Worksheet ws = _selRange?.Worksheet ?? Globals.ThisAddIn.App.ActiveSheet as Excel.Worksheet;
                if (ws == null) return FeatureResult.Fail("活动表格不可用，请先打开一个表格。");
                int nRows = output == null ? 0 : output.GetLength(0);
                int nCols = output == null ? 0 : output.GetLength(1);
                if (nRows < 1 || nCols < 1) return FeatureResult.Fail("没有可写入的数据。");
                string addr = a1Address.Replace("$", "");
                Excel.Range target = ws.Range[addr];
                Excel.Range endCell = target.get_Offset(nRows - 1, nCols - 1);
                Excel.Range spot = ws.Range[target, endCell];
                double existing = ws.Application.WorksheetFunction.CountA(spot);
                if (existing == 0) return WriteRangeCore(ws, a1Address, output); // 目标区域为空,无需插入
                // Here the cap is on output width, because entire columns are inserted.
                if (nCols > 1000) return FeatureResult.Fail("目标区域已有数据，且结果超过 1000 列，无法自动插入空列；请改选空白的目标位置。");
                // Target C2 with a two-column output inserts whole columns C and D, shifting
                // existing data right.
                Excel.Range colsAt = (Excel.Range)ws.Range[ws.Cells[1, target.Column], ws.Cells[1, target.Column + nCols - 1]].EntireColumn;
                colsAt.Insert(Excel.XlInsertShiftDirection.xlShiftToRight, Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                // The same operation type as the row path, with false marking columns and the
                // target column as the position.
                AppAssembly.Undo.Record(new InsertRowsAtOperation("插入列（避免覆盖）", ws, new[] { target.Column }, nCols, false));
                FeatureResult wr = WriteRangeCore(ws, a1Address, output);
                // Success carries the inserted column count, mirroring the row version.
                return wr.Status == FeatureStatus.Success ? FeatureResult.Ok(wr.Message, nCols, 0) : wr;
            }
            catch (COMException ce)
            {
                return FeatureResult.Fail(
                    "写入表格失败（COM 0x" + ce.HResult.ToString("X8") + "）：目标位置无效或表格被保护，未写入。");
            }
        }

        #endregion
    }
}
