/*
 * Writes a result matrix into a worksheet from a top-left A1 cell and fills it with a colour,
 * writes onto a named sheet, and formats a table from pixel and point sizes. Before writing, it
 * inserts whole rows or columns when the target already holds data.
 * WriteRangeAvoidOverwriteColored validates its input and performs any insertion, then hands off
 * to WriteColoredAfterInsert. That method captures the prior fill, writes through WriteRangeCore,
 * applies the colour and records the insertion, write and fill as one composite undo entry. When a
 * later stage fails, the earlier ones are undone, with the latest undone first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>VSTO 适配器：把 ThisAddIn 的 Excel 能力暴露给功能模块。</summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        /// <summary>
        /// Invalid colour, blank address, missing sheet, empty matrix and oversized insertions
        /// return Fail. COM errors also return Fail. Other exceptions propagate after any insertion
        /// is rolled back.
        /// </summary>
        public FeatureResult WriteRangeAvoidOverwriteColored(string a1Address, object[,] output, string color, bool insertColumns)
        {
            // 颜色先行校验：还没动表格时就能给出干净的报错
            int ole;
            try
            {
                // ToOle gives the BGR-ordered integer that Interior.Color takes, so "#FF0000"
                // becomes 0x000000FF, which is 255. The colour is checked before any cell is
                // touched.
                ole = System.Drawing.ColorTranslator.ToOle(System.Drawing.ColorTranslator.FromHtml(color));
            }
            catch (Exception colorError) when (colorError is ArgumentException || colorError is FormatException)
            {
                return FeatureResult.Fail("颜色格式无效（应为 #RRGGBB）：" + color + "。");
            }

            try
            {
                if (string.IsNullOrWhiteSpace(a1Address))
                {
                    return FeatureResult.Fail("写入地址为空，无法写回结果。");
                }

                // A remembered selection's sheet takes precedence over the active sheet.
                Excel.Worksheet sheet = _selRange?.Worksheet ?? Globals.ThisAddIn.App.ActiveSheet as Excel.Worksheet;
                if (sheet == null)
                {
                    return FeatureResult.Fail("活动表格不可用，请先打开一个表格。");
                }

                // A null matrix yields 0 rows and 0 columns, so it fails the check below.
                int rows = output?.GetLength(0) ?? 0;
                int cols = output?.GetLength(1) ?? 0;
                if (rows < 1 || cols < 1)
                {
                    return FeatureResult.Fail("没有可写入的数据。");
                }

                // 目标的真实尺寸 = 左上角起始格 + 结果矩形
                Excel.Range topLeft = sheet.Range[a1Address.Replace("$", string.Empty)];
                // For a 3×2 matrix at "$B$3", the "$" is stripped, the offset is (2,1) to C5, and
                // the target becomes B3:C5.
                Excel.Range bottomRight = topLeft.Offset[rows - 1, cols - 1];
                Excel.Range targetRange = sheet.Range[topLeft, bottomRight];

                // CountA counts non-empty cells, so a single value or formula anywhere in the
                // target triggers insertion.
                double occupied = sheet.Application.WorksheetFunction.CountA(targetRange);
                var steps = new List<IUndoableOperation>();
                int inserted = 0;
                IUndoableOperation insertOp = null;

                // When the target is empty, nothing is inserted and insertOp stays null, so every
                // rollback path skips it.
                if (occupied > 0)
                {
                    // 被占就插新行新列：结果数据的行、列分别一次插入
                    if (insertColumns)
                    {
                        if (cols > 1000)
                        {
                            return FeatureResult.Fail("目标区域已有数据，且结果超过 1000 列，无法自动插入空列；请改选空白的目标位置。");
                        }

                        // The row-1 cells span the target's columns. Inserting their entire
                        // columns shifts existing data right, so for 3 columns at B3, columns B:D
                        // become empty and the old column B moves to E.
                        dynamic headCell = sheet.Range[sheet.Cells[1, topLeft.Column], sheet.Cells[1, topLeft.Column + cols - 1]];
                        headCell.EntireColumn.Insert(Excel.XlInsertShiftDirection.xlShiftToRight,
                            Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                        inserted = cols;
                        // The false flag tells the operation it undoes columns, starting at the
                        // target's column, cols wide.
                        insertOp = new InsertRowsAtOperation("插入列（避免覆盖）", sheet, new[] { topLeft.Column }, cols, false);
                        steps.Add(insertOp);
                    }
                    else
                    {
                        if (rows > 1000)
                        {
                            return FeatureResult.Fail("目标区域已有数据，且结果超过 1000 行，无法自动插入空行；请改选空白的目标位置。");
                        }

                        // The column-A cells span the target's rows. Inserting their entire rows
                        // shifts existing data down by rows.
                        dynamic headCell = sheet.Range[sheet.Cells[topLeft.Row, 1], sheet.Cells[topLeft.Row + rows - 1, 1]];
                        headCell.EntireRow.Insert(Excel.XlInsertShiftDirection.xlShiftDown,
                            Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);
                        inserted = rows;
                        insertOp = new InsertRowsAtOperation("插入行（避免覆盖）", sheet, new[] { topLeft.Row }, rows, true);
                        steps.Add(insertOp);
                    }
                }

                try
                {
                    // The same address now points at the freshly inserted empty cells.
                    return WriteColoredAfterInsert(sheet, a1Address, output, rows, cols, ole, steps, inserted, insertOp);
                }
                catch
                {
                    // 颜色读取等失败时把已插入的行/列撤回
                    if (insertOp is not null)
                    {
                        // An undo failure is swallowed so the original exception is the one
                        // rethrown.
                        try { insertOp.Undo(); } catch { /* 回滚本身失败就只能保留原样 */ }
                    }
                    throw;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // This also catches an unresolvable address. The HResult is shown as 8 hex digits.
                return FeatureResult.Fail("写入表格失败（COM 0x" + ex.HResult.ToString("X8") + "）：目标位置无效或表格被保护，未写入。");
            }
        }

        /// <summary>写入单元格 + 填色（插入步骤已完成时本方法保证：要么整体成功，要么插入和写入都已回滚）。</summary>
        private static FeatureResult WriteColoredAfterInsert(Excel.Worksheet sheet, string a1Address, object[,] output,
            int rows, int cols, int ole, List<IUndoableOperation> steps, int inserted, IUndoableOperation insertOp)
        {
            Excel.Range topLeft = sheet.Range[a1Address.Replace("$", string.Empty)];
            Excel.Range bottomRight = topLeft.Offset[rows - 1, cols - 1];
            Excel.Range targetRange = sheet.Range[topLeft, bottomRight];
            // The fill operations keep this address string rather than the COM range.
            string a1 = targetRange.Address;

            IUndoableOperation fillOp;
            // A target with one shared fill colour needs only that single colour to be restored.
            if (UniformFillColorOperation.TryReadUniformColor(targetRange, out int priorColor))
            {
                fillOp = new UniformFillColorOperation("填色", sheet, a1, priorColor, ole);
            }
            else
            {
                int total;
                try
                {
                    // CountLarge comes back as a boxed double. When reading it fails, the count is
                    // treated as too large.
                    total = (int)(double)targetRange.CountLarge;
                }
                catch
                {
                    total = int.MaxValue;
                }

                // A per-cell snapshot is capped at 3000 cells. A 60×50 target passes at exactly
                // 3000, while 61×50 fails, and its insertion is undone before anything is written.
                if (total > 3000)
                {
                    // 写入前先撤回插入，不留空行空列
                    if (insertOp is not null)
                    {
                        try { insertOp.Undo(); } catch { /* 插入回滚失败就保留空行空列，不覆盖用户数据 */ }
                    }
                    return FeatureResult.Fail(
                        "目标区域原有填色不统一且超过 3000 格，无法记录撤销；请先统一该区域填色或改选空白区域。");
                }

                var snapshot = new List<(string Address, int Color)>(total);
                foreach (Excel.Range cell in targetRange.Cells)
                {
                    // A cell whose fill cannot be read as one colour is recorded as no fill.
                    int color = UniformFillColorOperation.TryReadUniformColor(cell, out int read)
                        ? read
                        : (int)Excel.XlColorIndex.xlColorIndexNone;
                    snapshot.Add((cell.Address, color));
                }

                fillOp = new FillColorOperation("填色", sheet, snapshot, ole);
            }

            // The out writeOp holds what the write replaced, so the write can be reversed if
            // colouring fails.
            FeatureResult write = WriteRangeCore(sheet, a1Address, output, out _, out RangeSnapshotOperation writeOp);
            // When the write fails, nothing is recorded in undo history. Only the insertion is
            // reversed.
            if (write.Status != FeatureStatus.Success)
            {
                // 写入失败就撤回插入的行或列
                if (insertOp is not null)
                {
                    try { insertOp.Undo(); } catch { /* 回滚失败也保留原样，不再覆盖用户数据 */ }
                }
                return write;
            }

            try
            {
                // Colour is applied only after a successful write. A failure here undoes the write
                // first and then the insertion.
                targetRange.Interior.Color = ole;
            }
            catch
            {
                if (writeOp is not null)
                {
                    try { writeOp.Undo(); } catch { /* 回滚失败也保留原样 */ }
                }
                if (insertOp is not null)
                {
                    try { insertOp.Undo(); } catch { /* 回滚失败也保留原样 */ }
                }
                throw;
            }

            // The steps are in order of execution: insertion (when present), then write, then
            // fill.
            steps.Add(writeOp);
            steps.Add(fillOp);
            AppAssembly.Undo.Record(new CompositeUndoOperation("写入并填色", steps));
            // The second argument reports how many rows or columns were inserted, which is 0 when
            // none were.
            return FeatureResult.Ok(write.Message, inserted);
        }

        /// <summary>
        /// The workbook comes from _sheet. An unknown sheet name throws, unlike FormatOcrTable,
        /// which returns Fail.
        /// </summary>
        public FeatureResult WriteRangeOnSheet(string sheetName, string a1Address, object[,] output)
        {
            Excel.Workbook workbook = _sheet?.Parent as Excel.Workbook;
            Excel.Worksheet target = FindSheet(workbook, sheetName);
            if (target is null)
            {
                throw new DratetraException($"找不到工作表「{sheetName}」。");
            }

            // 记下当前活动表，写完后切回去
            Excel.Worksheet origin = null;
            try
            {
                origin = Globals.ThisAddIn.App.ActiveSheet as Excel.Worksheet;
            }
            catch
            {
                // 读不到活动表就直接写入
            }

            try
            {
                // The target is activated for the write. The finally block reactivates the
                // previously active sheet, or _sheet when that was unreadable, even if the write
                // throws.
                target.Activate();
                return WriteRangeCore(target, a1Address, output);
            }
            finally
            {
                try
                {
                    if (origin is not null)
                    {
                        origin.Activate();
                    }
                    else if (_sheet is not null)
                    {
                        _sheet.Activate();
                    }
                }
                catch
                {
                    // 工作表已被用户删除就放弃恢复
                }
            }
        }

        /// <summary>
        /// The size arrays are indexed from 0, while Excel rows, columns and cells are indexed from
        /// 1, hence the +1. Entries beyond the range are ignored, and rows or columns without an
        /// entry keep their size.
        /// </summary>
        public FeatureResult FormatOcrTable(string sheetName, string a1Range, double[] columnWidthsPx, double[] rowHeightsPx,
                                            double[,] fontSizesPt)
        {
            Excel.Workbook workbook = _sheet?.Parent as Excel.Workbook;
            Excel.Worksheet sheet = FindSheet(workbook, sheetName);
            if (sheet is null)
            {
                return FeatureResult.Fail($"找不到工作表「{sheetName}」。");
            }

            Excel.Range target;
            try
            {
                target = sheet.Range[a1Range];
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                return FeatureResult.Fail(ComMessage("读取表格区域失败", ex));
            }

            int rows = target.Rows.Count;
            int cols = target.Columns.Count;
            try
            {
                // Thin borders and vertical centring apply to the whole range before any per-row
                // or per-column sizing.
                target.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                target.Borders.Weight = Excel.XlBorderWeight.xlThin;
                target.VerticalAlignment = Excel.XlVAlign.xlVAlignCenter;
                // 按图片还原列宽、行高与字号
                if (columnWidthsPx is not null)
                {
                    int colLimit = Math.Min(cols, columnWidthsPx.Length);
                    for (int c = 0; c < colLimit; c++)
                    {
                        double width = PixelsToColumnWidth(columnWidthsPx[c]);
                        // Only positive converted widths are applied, so zero or negative pixel
                        // values leave the column unchanged.
                        if (width > 0)
                        {
                            target.Columns[c + 1].ColumnWidth = width;
                        }
                    }
                }

                if (rowHeightsPx is not null)
                {
                    int rowLimit = Math.Min(rows, rowHeightsPx.Length);
                    for (int r = 0; r < rowLimit; r++)
                    {
                        // At 96 dpi, 40 px becomes 30 pt. The result is clamped to the range [1,
                        // 409].
                        double height = rowHeightsPx[r] * 0.75; // 像素转磅(96 dpi)
                        if (height > 0 && !double.IsNaN(height) && !double.IsInfinity(height))
                        {
                            target.Rows[r + 1].RowHeight = Math.Min(409, Math.Max(1, height));
                        }
                    }
                }

                if (fontSizesPt is not null)
                {
                    int rowLimit = Math.Min(rows, fontSizesPt.GetLength(0));
                    int colLimit = Math.Min(cols, fontSizesPt.GetLength(1));
                    for (int r = 0; r < rowLimit; r++)
                    {
                        for (int c = 0; c < colLimit; c++)
                        {
                            double size = fontSizesPt[r, c];
                            if (size > 0 && !double.IsNaN(size) && !double.IsInfinity(size))
                            {
                                // Font sizes are clamped to the range [1, 200]. NaN, infinite and
                                // non-positive entries are skipped.
                                target.Cells[r + 1, c + 1].Font.Size = Math.Min(200, Math.Max(1, size));
                            }
                        }
                    }
                }

                // 带换行符的多行文本必须启用自动换行才能分行显示
                try
                {
                    // A multi-cell range returns a 1-based object[,], while a single cell returns
                    // a scalar and is skipped.
                    if (target.Value2 is object[,] cells)
                    {
                        int rowLimit = Math.Min(rows, cells.GetLength(0));
                        int colLimit = Math.Min(cols, cells.GetLength(1));
                        for (int r = 0; r < rowLimit; r++)
                        {
                            for (int c = 0; c < colLimit; c++)
                            {
                                // Only string cells containing '\n' get wrapping. Other cells keep
                                // their current setting.
                                if (cells[r + 1, c + 1] is string text && text.IndexOf('\n') >= 0)
                                {
                                    target.Cells[r + 1, c + 1].WrapText = true;
                                }
                            }
                        }
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // 设置自动换行失败就跳过
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // This message assumes the data was already written before formatting was
                // requested.
                return FeatureResult.Fail("表格数据已写入，但按图片排版失败：" + ComMessage("设置表格格式失败", ex));
            }

            return FeatureResult.Ok(string.Empty);
        }
    }
}
