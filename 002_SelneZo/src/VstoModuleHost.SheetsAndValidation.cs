/*
 * Provides host actions for picking colours and options, managing worksheets (reordering, batch
 * renaming, jumping between workbooks and sheets, listing workbooks and sheet states), deleting
 * selected columns and shapes, and setting or clearing data validation. Most methods find the
 * workbook through the parent of the shared `_sheet` field. Column deletion also relies on
 * `_selRange` and `_anchorCol`. Input is checked before Excel is touched, and COM failures are
 * turned into FeatureResult.Fail or DratetraException messages through ComMessage. Column deletion
 * records an undo snapshot before deleting; shape deletion records none and asks the user to
 * confirm first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>宿主实现：基于 VSTO 的 Excel Application（经 Globals.ThisAddIn.App 取 Excel 对象模型）。</summary>
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        // -------- 取色与选项 ---------------------------
        public string PickColor(string title, string defaultHex)
        {
            // The dialog is disposed by the using block whether the user confirms or cancels.
            using (var dlg = new ColorDialog())
            {
                // FullOpen opens the custom-colour panel at once, and AnyColor lets the user pick
                // colours outside the basic palette.
                dlg.FullOpen = true;
                dlg.AnyColor = true;
                try
                {
                    // A default that FromHtml cannot parse is ignored by the empty catch, so the
                    // dialog opens with its own default colour.
                    if (!string.IsNullOrWhiteSpace(defaultHex))
                        dlg.Color = ColorTranslator.FromHtml(defaultHex);
                }
                catch { }
                // Cancelling returns null, not the default colour.
                if (dlg.ShowDialog() != DialogResult.OK) return null;
                Color picked = dlg.Color;
                // The alpha channel is dropped and each channel becomes two uppercase hex digits;
                // R=255, G=128, B=0 gives "#FF8000".
                return string.Format("#{0:X2}{1:X2}{2:X2}", picked.R, picked.G, picked.B);
            }
        }

        public string PickColorFromList(string title, string[] colors)
        {
            // A null or empty list returns null without showing a dialog.
            if (colors == null || colors.Length == 0) return null;
            using (var dlg = new ColorListDialog(title, colors))
                return dlg.ShowDialog() == DialogResult.OK ? dlg.SelectedColor : null;
        }

        public string PickOption(string title, string prompt, string[] options)
        {
            // Any exception while showing the chooser is reported as null.
            try { return StyledDialog.Choose(null, title, prompt, options); }
            catch { return null; }
        }

        /// <summary>
        /// Reads the rule's first formula and asks ZebraRules whether it is a zebra formula for
        /// rows or for columns, as chosen by byRow.
        /// </summary>
        private static bool IsZebraCondition(Microsoft.Office.Interop.Excel.FormatCondition condition, bool byRow)
        {
            string formula;
            // A condition whose Formula1 cannot be read is treated as not a zebra rule.
            try { formula = condition.Formula1; } catch { return false; }
            if (formula == null) return false;
            // Prefixes "=" so the check always sees a leading equals sign; "MOD(ROW(),2)=0"
            // becomes "=MOD(ROW(),2)=0", while an empty formula stays empty.
            if (formula.Length > 0 && formula[0] != '=') formula = "=" + formula;
            return ZebraRules.IsZebraFormula(formula, byRow);
        }

        // -------- 工作表管理 ---------------------------
        public FeatureResult ReorderSheets(string[] orderedNames)
        {
            if (orderedNames == null || orderedNames.Length == 0)
                return FeatureResult.Fail("没有指定工作表顺序。");
            var wb = _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (wb == null)
                return FeatureResult.Fail("当前没有打开的工作簿。");

            var sheets = wb.Worksheets;
            // One failure result is reused for every way the given list can disagree with the
            // workbook.
            FeatureResult mismatch = FeatureResult.Fail("工作表列表与当前工作簿不一致，请刷新后重试。");
            // The list must name exactly as many entries as the workbook has worksheets.
            if (sheets.Count != orderedNames.Length) return mismatch;
            // Duplicates are compared case-insensitively, so "Data" and "data" count as one name
            // and the call fails; together with the count check, each sheet must be named once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in orderedNames)
            {
                if (name == null || !seen.Add(name)) return mismatch;
                if (FindSheet(wb, name) == null) return mismatch;
            }

            try
            {
                // Places sheets front to back: step i moves the named sheet before whatever is at
                // position i+1, so positions 1..i are already final. For A,B,C wanting C,A,B, step
                // 0 moves C before A, and steps 1 and 2 find A and B already in place.
                for (int i = 0; i < orderedNames.Length; i++)
                {
                    Microsoft.Office.Interop.Excel.Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)sheets[orderedNames[i]];
                    // A sheet already at its target position is skipped, so no Move is issued for
                    // it.
                    if (ws.Index == i + 1) continue;
                    ws.Move(Before: sheets[i + 1]);
                }
                return FeatureResult.Ok("", 0, 0);
            }
            catch (COMException ex) { return FeatureResult.Fail(ComMessage("重排工作表失败", ex)); }
        }

        public FeatureResult RenameSheets(string[] oldNames, string[] newNames)
        {
            // The validator checks both name arrays before any sheet is looked up or renamed.
            string err = SheetRenameValidator.Validate(oldNames, newNames);
            if (err != null) return FeatureResult.Fail(err);
            var wb = _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            if (wb == null) return FeatureResult.Fail("当前没有打开的工作簿。");

            // Every old name is resolved before renaming starts, so a missing sheet fails the call
            // with nothing changed.
            var sheets = new List<Microsoft.Office.Interop.Excel.Worksheet>();
            foreach (string old in oldNames)
            {
                Microsoft.Office.Interop.Excel.Worksheet sheet = FindSheet(wb, old);
                if (sheet == null) return FeatureResult.Fail("找不到工作表「" + old + "」。");
                sheets.Add(sheet);
            }

            try
            {
                // Renaming runs in two passes: first every sheet gets a temporary name built from
                // a GUID fragment and its index, so a swap such as A→B and B→A never assigns a
                // name another sheet in the batch still holds.
                for (int i = 0; i < sheets.Count; i++)
                {
                    sheets[i].Name = "__dratetra_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + i;
                }
                for (int i = 0; i < sheets.Count; i++)
                {
                    // New names are trimmed only here, in the second pass.
                    sheets[i].Name = newNames[i].Trim();
                }
                return FeatureResult.Ok("已重命名 " + oldNames.Length + " 张工作表。", oldNames.Length, 0);
            }
            catch (Exception ex)
            {
                // On failure the same two-pass scheme runs back to the old names; each rename is
                // wrapped on its own so one failing sheet does not stop the others being restored.
                try
                {
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        try
                        {
                            sheets[i].Name = "__dratetra_rb_" + Guid.NewGuid().ToString("N").Substring(0, 8) + "_" + i;
                        }
                        catch { }
                    }
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        try { sheets[i].Name = oldNames[i]; } catch { }
                    }
                }
                catch { }
                // The original exception's message is reported, not any error from restoring.
                throw new DratetraException("工作表重命名失败：" + ex.Message);
            }
        }

        // -------- 跳转视图 ----------------------------------------
        public FeatureResult Activate(string workbookName, string sheetName)
        {
            // Null hints count as empty, and both hints are trimmed.
            string wbHint = (workbookName ?? "").Trim();
            string sheetHint = (sheetName ?? "").Trim();
            if (wbHint.Length == 0 && sheetHint.Length == 0)
                return FeatureResult.Fail("请指定要跳转的工作表或工作簿。");

            var app = Globals.ThisAddIn.App;
            Microsoft.Office.Interop.Excel.Workbook wb;
            // Without a workbook hint, the workbook of the current sheet is used.
            if (wbHint.Length == 0)
            {
                wb = _sheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
            }
            else
            {
                wb = null;
                foreach (Microsoft.Office.Interop.Excel.Workbook candidate in app.Workbooks)
                {
                    // Workbooks are matched by Name, not full path, ignoring case; the first match
                    // wins.
                    if (string.Equals(candidate.Name, wbHint, StringComparison.OrdinalIgnoreCase))
                    {
                        wb = candidate;
                        break;
                    }
                }
                if (wb == null) return FeatureResult.Fail("找不到已打开的工作簿「" + wbHint + "」。");
            }
            // Reached when the current sheet's parent is not a Workbook.
            if (wb == null) return FeatureResult.Fail("当前没有打开的工作簿。");

            try
            {
                // With only a workbook hint, the workbook is activated and its sheet selection is
                // left as it is.
                if (sheetHint.Length == 0)
                {
                    wb.Activate();
                    return FeatureResult.Ok("已切换到工作簿「" + wb.Name + "」。", 0, 0);
                }
                Microsoft.Office.Interop.Excel.Worksheet sheet = FindSheet(wb, sheetHint);
                if (sheet == null) return FeatureResult.Fail("找不到工作表「" + sheetHint + "」。");
                sheet.Activate();
                // The message names the workbook only when the caller gave one.
                return FeatureResult.Ok(wbHint.Length == 0
                    ? "已跳转到工作表「" + sheetHint + "」。"
                    : "已跳转到工作簿「" + wb.Name + "」的工作表「" + sheetHint + "」。", 0, 0);
            }
            catch (COMException ex) { return FeatureResult.Fail(ComMessage("跳转失败", ex)); }
        }

        /// <summary>
        /// Returns names in the order of Excel's Workbooks collection and wraps COM errors as
        /// DratetraException.
        /// </summary>
        public string[] ListOpenWorkbookNames()
        {
            try
            {
                var names = new List<string>();
                foreach (Microsoft.Office.Interop.Excel.Workbook wb in Globals.ThisAddIn.App.Workbooks)
                    names.Add(wb.Name);
                return names.ToArray();
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("读取已打开的工作簿失败", ex));
            }
        }

        public SheetState[] GetSheetStates()
        {
            try
            {
                var list = new List<SheetState>();
                // Reads Excel's active workbook rather than the parent of `_sheet`.
                foreach (Microsoft.Office.Interop.Excel.Worksheet s in Globals.ThisAddIn.App.ActiveWorkbook.Worksheets)
                {
                    int filled = 0;
                    try
                    {
                        // CountA over the used range counts non-empty cells; a sheet with no
                        // content gives 0.
                        filled = (int)Globals.ThisAddIn.App.WorksheetFunction.CountA(s.UsedRange);
                    }
                    catch (Exception)
                    {
                        // When counting fails, the sheet is reported with 1 so it is treated as
                        // having content.
                        filled = 1;
                    }
                    // Only xlSheetVisible counts as visible; any other visibility value gives
                    // false.
                    list.Add(new SheetState(s.Name, filled, s.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible));
                }
                return list.ToArray();
            }
            catch (COMException ex)
            {
                throw new DratetraException(ComMessage("读取工作表状态失败", ex));
            }
        }

        // -------- 定向删除列 -----------------------------------------
        public FeatureResult DeleteColumns(int[] colOffsets)
        {
            // Offsets are relative to the first selected column, which sits at `_anchorCol`.
            if (_selRange == null) throw new DratetraException("当前没有选区，请先选中要删除的列。");
            if (colOffsets == null || colOffsets.Length == 0)
                throw new DratetraException("没有可删除的列。");
            // The 1000-column cap is checked before duplicates are removed, so repeated offsets
            // count toward it.
            if (colOffsets.Length > 1000)
                throw new DratetraException("删除列数超过 1000 列，请缩小选区后重试。");

            int selCols = _selRange.Columns.Count;
            foreach (int off in colOffsets)
                if (off < 0 || off >= selCols)
                    throw new DratetraException("删除列偏移越界（0~" + (selCols - 1) + "）。");
            // Sorting a clone leaves the caller's array untouched; duplicates are then dropped, so
            // [3,1,3] becomes [1,3].
            int[] sorted = (int[])colOffsets.Clone();
            Array.Sort(sorted);
            var uniq = new List<int>();
            foreach (int o in sorted)
                if (uniq.Count == 0 || uniq[uniq.Count - 1] != o) uniq.Add(o);

            // The snapshot runs from row 1 to the last used row across every selected column; a
            // used range starting at row 2 with 10 rows gives lastRow 11.
            Microsoft.Office.Interop.Excel.Range used = _sheet.UsedRange;
            int lastRow = used.Row + used.Rows.Count - 1;
            dynamic snap = _sheet.Range[_sheet.Cells[1, _anchorCol], _sheet.Cells[lastRow, _anchorCol + selCols - 1]];
            dynamic snapValue = RangeIo.Capture(snap);
            // The undo step is recorded with values and number formats captured before any column
            // is deleted.
            AppAssembly.Undo.Record(new ColumnsSnapshotOperation(
                "删除列", snap, snapValue.Values, snapValue.NumberFormat, uniq.ToArray()));

            // Columns are deleted from the highest offset down, so earlier deletions do not shift
            // columns still to be deleted; with anchor C and offsets 1 and 3, F goes before D.
            for (int i = uniq.Count - 1; i >= 0; i--)
            {
                // Anchor column 3 plus offset 3 gives column 6, letter "F".
                string letter = Dratetra.Core.Recipe.A1Range.ColumnLetter(_anchorCol + uniq[i]);
                // EntireColumn deletes the whole column even though the address stops at lastRow.
                _sheet.Range[letter + "1:" + letter + lastRow].EntireColumn.Delete(
                    Microsoft.Office.Interop.Excel.XlDeleteShiftDirection.xlShiftToLeft);
            }
            return FeatureResult.Ok("已删除 " + uniq.Count + " 列。", uniq.Count, 0);
        }

        // -------- 图形与数据有效性 ---------------------------------
        public FeatureResult DeleteShapes()
        {
            Microsoft.Office.Interop.Excel.Shapes shapes = _sheet.Shapes;
            // A null Shapes collection counts as zero shapes.
            int before = shapes == null ? 0 : shapes.Count;
            if (before == 0) return FeatureResult.Ok("", 0, 0);

            // The default button is No, so pressing Enter cancels; declining returns success with
            // a count of 0.
            if (MessageBox.Show(
                    "当前工作表有 " + before + " 个图形或对象，确定全部删除吗？此操作不可撤销。",
                    "无忧办公", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
            {
                return FeatureResult.Ok("", 0, 0);
            }

            int deleted = 0;
            try
            {
                // Shapes are deleted from the last index down, because deleting an item renumbers
                // those after it.
                for (int i = before; i >= 1; i--)
                {
                    shapes.Item(i).Delete();
                    deleted++;
                }
            }
            catch (COMException ex)
            {
                // Shapes deleted before the failure stay deleted, and their count is included in
                // the message.
                throw new DratetraException(ComMessage("删除图形/对象失败（已删除 " + deleted + " 个）", ex));
            }
            return FeatureResult.Ok("已删除 " + deleted + " 个图形/对象。", deleted, 0);
        }

        public FeatureResult SetDataValidation(string a1Range, string kind, string formula1, string formula2, string message)
        {
            Microsoft.Office.Interop.Excel.XlDVType dvType;
            // Kind is trimmed and compared in lower case, so "textLength" and "TEXTLENGTH" both
            // match.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "list": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateList; break;
                case "whole": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateWholeNumber; break;
                case "decimal": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateDecimal; break;
                case "date": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateDate; break;
                case "textlength": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateTextLength; break;
                case "custom": dvType = Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom; break;
                default: throw new DratetraException("有效性类型无效（可选：list/whole/decimal/date/textLength/custom）。");
            }
            // Kind is checked first, so an invalid kind is reported even when the range is empty
            // too.
            if (string.IsNullOrWhiteSpace(a1Range)) throw new DratetraException("请先选择要设置数据有效性的单元格区域。");

            Microsoft.Office.Interop.Excel.Range target;
            try { target = _sheet.Range[a1Range]; }
            catch (COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            int count = target.Cells.Count;
            if (count > 200000) throw new DratetraException("有效性区域超过 20 万格，请缩小区域后重试。");

            Microsoft.Office.Interop.Excel.XlFormatConditionOperator op = Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween;
            // With no second formula, numeric, date and length kinds use greater-or-equal on
            // formula1; whole with formula1 "1" accepts any whole number of at least 1. List and
            // custom keep xlBetween.
            bool useGreaterEqual = string.IsNullOrWhiteSpace(formula2) && dvType != Microsoft.Office.Interop.Excel.XlDVType.xlValidateList && dvType != Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom;
            if (useGreaterEqual) op = Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlGreaterEqual;
            // Only list and custom may have an empty first formula, which is then passed as "".
            if (string.IsNullOrWhiteSpace(formula1) && dvType != Microsoft.Office.Interop.Excel.XlDVType.xlValidateList && dvType != Microsoft.Office.Interop.Excel.XlDVType.xlValidateCustom) throw new DratetraException("有效性条件不能为空。");

            try
            {
                Microsoft.Office.Interop.Excel.Validation validation = target.Validation;
                // Existing rules on the range are removed first, so the new rule replaces them.
                validation.Delete();
                if (useGreaterEqual)
                    validation.Add(dvType, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop, op, formula1 ?? "");
                else
                    validation.Add(dvType, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertStop, op, formula1 ?? "", formula2 ?? "");
                // Blank cells always pass, and list rules show an in-cell dropdown.
                validation.IgnoreBlank = true;
                if (dvType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateList) validation.InCellDropdown = true;
                // An input prompt is shown only when a message is supplied.
                if (!string.IsNullOrWhiteSpace(message))
                {
                    validation.InputTitle = "无忧办公";
                    validation.InputMessage = message;
                    validation.ShowInput = true;
                }
            }
            catch (COMException ex) { throw new DratetraException(ComMessage("设置数据有效性失败", ex)); }
            return FeatureResult.Ok("已设置数据有效性（" + count + " 格）。", count, 0);
        }

        public FeatureResult SetDataValidationEx(string a1Range, string kind, string formula1, string formula2, string message)
        {
            // Only the "list-info" kind is handled here; every other kind is passed unchanged to
            // SetDataValidation.
            if ((kind ?? "").Trim().ToLowerInvariant() != "list-info")
                return SetDataValidation(a1Range, kind, formula1, formula2, message);

            if (string.IsNullOrWhiteSpace(a1Range)) throw new DratetraException("请先选择要设置数据有效性的单元格区域。");
            Microsoft.Office.Interop.Excel.Range target;
            try { target = _sheet.Range[a1Range]; }
            catch (COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            int count = target.Cells.Count;
            if (count > 200000) throw new DratetraException("有效性区域超过 20 万格，请缩小区域后重试。");
            if (string.IsNullOrWhiteSpace(formula1)) throw new DratetraException("有效性条件不能为空。");

            try
            {
                Microsoft.Office.Interop.Excel.Validation validation = target.Validation;
                validation.Delete();
                // The Information alert style lets Excel accept an entry outside the list after
                // showing a notice, unlike the Stop style used by SetDataValidation.
                validation.Add(Microsoft.Office.Interop.Excel.XlDVType.xlValidateList, Microsoft.Office.Interop.Excel.XlDVAlertStyle.xlValidAlertInformation,
                    Microsoft.Office.Interop.Excel.XlFormatConditionOperator.xlBetween, formula1, System.Type.Missing);
                validation.IgnoreBlank = true;
                validation.InCellDropdown = true;
                if (!string.IsNullOrWhiteSpace(message))
                {
                    validation.InputTitle = "无忧办公";
                    validation.InputMessage = message;
                    validation.ShowInput = true;
                }
            }
            catch (COMException ex) { throw new DratetraException(ComMessage("设置数据有效性失败", ex)); }

            return FeatureResult.Ok("已设置数据有效性（" + count + " 格）。", count, 0);
        }

        public FeatureResult ClearDataValidation(string a1Range)
        {
            if (string.IsNullOrWhiteSpace(a1Range)) throw new DratetraException("请先选择要清除数据有效性的单元格区域。");
            Microsoft.Office.Interop.Excel.Range target;
            try { target = _sheet.Range[a1Range]; }
            catch (COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            int count = target.Cells.Count;
            if (count > 200000) throw new DratetraException("区域超过 20 万格，请缩小区域后重试。");
            try
            {
                // When the rule type reads as 0, success with count 0 is returned and the range is
                // left unchanged.
                Microsoft.Office.Interop.Excel.Validation validation = target.Validation;
                // Excel fails to read the type where the range has no rule or mixed rules; the range is then cleared as a whole.
                try { if (validation.Type == 0) return FeatureResult.Ok("", 0, 0); } catch (COMException) { }
                validation.Delete();
            }
            catch (COMException ex) { throw new DratetraException(ComMessage("清除数据有效性失败", ex)); }
            // The count reported is the number of cells in the whole range.
            return FeatureResult.Ok("", count, 0);
        }
    }
}
