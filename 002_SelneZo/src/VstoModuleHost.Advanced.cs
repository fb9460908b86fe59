/*
 * Places form controls on the worksheet held in _sheet and reads per-cell values and formatting
 * from it through Excel interop. Both operations check their input first, then loop over cells and
 * turn any COMException into a DratetraException built by ComMessage. Formatting is returned as
 * one CellFormatInfo per cell, in the order the range enumerates its cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;

namespace SelneZo
{
    internal sealed partial class VstoModuleHost : IDratetraHost
    {
        public FeatureResult InsertFormControls(string kind, string[] anchorCells)
        {
            // A null kind becomes an empty string and fails the check below, while input such as "
            // CheckBox " normalizes to "checkbox".
            var normalizedKind = (kind ?? "").Trim().ToLowerInvariant();
            if (normalizedKind != "checkbox" && normalizedKind != "option" && normalizedKind != "button")
                throw new DratetraException("控件类型无效（可选：checkbox/option/button）。");
            if (anchorCells == null || anchorCells.Length == 0)
                throw new DratetraException("请先选择要放置控件的单元格。");
            // 数量上限：防止误选整张表时创建上万个控件导致进程失去响应
            if (anchorCells.Length > 1000)
                throw new DratetraException("一次最多插入 1000 个控件，请缩小区域后重试。");
            // Counts controls created so far, so a COM failure can report how many were placed;
            // those controls are not removed.
            int n = 0;
            try
            {
                foreach (var addr in anchorCells)
                {
                    // A blank address mid-list throws directly rather than through the COM
                    // handler, so controls already added stay and the count is not reported.
                    if (string.IsNullOrWhiteSpace(addr)) throw new DratetraException("控件位置不能为空。");
                    var cell = _sheet.Range[addr];
                    // Offsets the control 2 points right and down from the cell's top-left corner;
                    // sizes below are in points (18x18 for boxes, 80x24 for buttons).
                    double left = (double)cell.Left + 2, top = (double)cell.Top + 2;
                    if (normalizedKind == "checkbox") ((Excel.CheckBoxes)_sheet.CheckBoxes()).Add(left, top, 18, 18);
                    else if (normalizedKind == "option") ((Excel.OptionButtons)_sheet.OptionButtons()).Add(left, top, 18, 18);
                    else ((Excel.Buttons)_sheet.Buttons()).Add(left, top, 80, 24);
                    n++;
                }
            }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage($"插入表单控件失败（已插入 {n} 个）", ex)); }
            string kindLabel = normalizedKind == "checkbox" ? "复选框" : (normalizedKind == "option" ? "单选框" : "按钮");
            return FeatureResult.Ok($"已插入 {n} 个{kindLabel}。", n, 0);
        }

        public CellFormatInfo[] GetCellFormats(string a1Range)
        {
            Excel.Range r;
            // An invalid address raises a COMException here, before the size limit is checked.
            try { r = _sheet.Range[a1Range]; }
            catch (System.Runtime.InteropServices.COMException ex) { throw new DratetraException(ComMessage("读取区域失败", ex)); }
            // 上限：格式读取为每格多个属性读取（远比读值慢）
            if (r.Cells.Count > 50000) throw new DratetraException("格式读取区域超过 5 万格，请缩小区域后重试。");
            var list = new List<CellFormatInfo>();
            try
            {
                foreach (Excel.Range cell in r.Cells)
                {
                    string addr = cell.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1);
                    string text = Convert.ToString(cell.Text) ?? "";
                    object val = cell.Value2;
                    // Value2 yields a double for numeric and date cells, so text or empty cells
                    // give isNum false and num 0.
                    bool isNum = val is double || val is float || val is decimal || val is int || val is long || val is short || val is byte;
                    double num = isNum ? Convert.ToDouble(val) : 0;
                    string fmt = Convert.ToString(cell.NumberFormat) ?? "";
                    // Font.Bold returns null if the range mixes bold and non-bold text; that
                    // counts as not bold.
                    object boldObj = cell.Font.Bold;
                    bool bold = boldObj is bool && (bool)boldObj;
                    string fillHex = "";
                    // A null ColorIndex skips the fill lookup, leaving fillHex empty just like
                    // xlColorIndexNone.
                    object ci = cell.Interior.ColorIndex;
                    // ColorIndex == -4142（xlColorIndexNone）→ 视为无底色，返空串
                    if (ci != null && Convert.ToInt32(ci) != (int)Excel.XlColorIndex.xlColorIndexNone)
                        fillHex = OleColorToHex(Convert.ToInt32(cell.Interior.Color));
                    object fc = cell.Font.Color;
                    // A null or DBNull font colour gives an empty string instead of a hex value.
                    string fontHex = (fc == null || fc is DBNull) ? "" : OleColorToHex(Convert.ToInt32(fc));
                    list.Add(new CellFormatInfo(addr, text, num, isNum, fmt, bold, fillHex, fontHex));
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                throw new DratetraException(ComMessage("读取单元格格式失败", ex));
            }
            return list.ToArray();
        }
    }
}
