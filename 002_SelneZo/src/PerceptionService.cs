/*
 * Reports the user's Excel activity (selection changes, cell edits, double-clicks and
 * right-clicks) as hand-built JSON events handed to PostEventAsync, and watches the selection for
 * formatting changes. When the selection changes, the handler first diffs the previous snapshot
 * region if the new address differs on the same sheet. It then caches a single cell's preview for
 * later undo detection, posts the event, updates _lastAddress and _lastActivityAt, and takes a
 * fresh snapshot into FmtSnap. The change handler classifies the edit and compares its new preview
 * with the cached old one. TickDiff diffs the current selection only after recent activity, and
 * every handler swallows exceptions so none reach Excel.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    /// <summary>
    /// Excel 感知：监听选区切换、单元格修改、双击、右键事件并上报。
    /// 事件带 ts 时间 + prev_address 选区移动向量；定时器对选区做格式差异并做结构体检。
    /// </summary>
    internal static partial class PerceptionService
    {
        private static bool _started;
        private static long _jsSeq;
        private static string _l0InstallId;
        private static System.Windows.Forms.Timer _snapTimer;

        /// <summary>
        /// Runs on each tick. The 3-second window means that if the last activity was at 10:00:00,
        /// a tick at 10:00:02.5 diffs the selection and a tick at 10:00:04 skips it.
        /// </summary>
        private static void TickDiff()
        {
            // 只有 3 秒内有 Excel 操作（鼠标/键盘）时才做选区差异
            if ((System.DateTime.Now - _lastActivityAt).TotalSeconds <= 3)
            {
                try { DiffCurrentSelection(false); } catch { }
            }
            // The structure check runs on every tick whether or not there was activity. It has its
            // own try block, so a failed diff does not skip it.
            try { CheckStruct(ActiveSheetName()); } catch { }
        }

        // ---------------------------------------------------------------
        // Excel 事件
        // ---------------------------------------------------------------
        private static void OnSheetSelectionChanged(object sheet, Range target)
        {
            try
            {
                if (target == null) return;
                string sheetName;
                // The sheet name is read in its own guard so the event still posts, with an empty
                // sheet, if Worksheet access fails.
                try { sheetName = target.Worksheet == null ? "" : target.Worksheet.Name; } catch { sheetName = ""; }
                // With the absolute-reference arguments left missing, Excel returns absolute A1
                // addresses such as $B$3. These strings are also the keys compared against
                // _snapAddr.
                string addr = target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                int rows = target.Rows.Count, cols = target.Columns.Count;
                // CountLarge avoids overflow on huge ranges. A whole sheet has 1048576 × 16384 =
                // 17,179,869,184 cells, so cells is clamped to 2147483647.
                long cellsLarge = Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture);
                int cells = cellsLarge > int.MaxValue ? int.MaxValue : (int)cellsLarge;
                bool isMulti = cells > 1;
                // OnSheetChanged builds its preview with the same arguments, so the two previews
                // can be compared for undo detection.
                string preview = BuildPreview(target, cells, 6, 4);

                string prev = _lastAddress; // 切换前地址：用于还原 选区移动向量
                // 鼠标点击新单元格 → 立刻做上个选区的差异快照
                if (_snapAddr.Length > 0 && _snapAddr != addr && _snapSheet == sheetName)
                {
                    // Must run before SnapshotSelection below, which clears FmtSnap and replaces
                    // _snapAddr. The diff is skipped when the sheet differs, because
                    // target.Worksheet would not hold the old region.
                    DiffRegion(target.Worksheet, _snapAddr, true);
                    FmtSnap.Clear();
                    _snapAddr = "";
                }

                // 记录单格 old 预览→ 供「撤销」判定（修改前这个格子是什么）
                if (cells == 1) CacheOld(sheetName + "!" + addr, preview);

                // The timestamp is local time with no zone offset.
                string json = "{\"type\":\"select\"" +
                    ",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                    ",\"sheet\":" + JsonStr(sheetName) +
                    ",\"address\":" + JsonStr(addr) +
                    ",\"rows\":" + rows.ToString(CultureInfo.InvariantCulture) +
                    ",\"cols\":" + cols.ToString(CultureInfo.InvariantCulture) +
                    ",\"is_multi\":" + (isMulti ? "true" : "false") +
                    ",\"preview\":" + JsonStr(preview) +
                    ",\"prev_address\":" + JsonStr(prev) +
                    "}";
                // The event is posted before _lastAddress is updated, so prev_address still
                // carries the old address.
                PostEventAsync(json);
                _lastAddress = addr; // 反记录当前地址作为下次的 prev
                _lastActivityAt = DateTime.Now; // 记录 Excel 操作时间，让定时器知道该做差异了

                // 结构体检（本表）
                CheckStruct(sheetName);

                // 单格/多格选区都做差异快照
                SnapshotSelection(target, sheetName, addr, cells);
            }
            catch { /* 绝不向 Excel 传播异常 */ }
        }

        private static void OnSheetChanged(object sheet, Range target)
        {
            try
            {
                if (target == null) return;
                string sheetName;
                try { sheetName = target.Worksheet == null ? "" : target.Worksheet.Name; } catch { sheetName = ""; }
                string addr = target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                int cells = target.Cells.Count;

                // 分类
                string kind; string formula;
                // Classify returns the edit kind and sets formula through the out parameter.
                kind = Classify(target, cells, out formula);
                // 清空语义补全：清空的 kind 默认 "empty"，这里进一步区分单格清空与大范围清空
                if (kind == "empty")
                {
                    // Ranges of 2 to 100 cells keep the plain "empty" kind. For example, clearing
                    // A1:C3 (9 cells) stays "empty", and clearing A1:J20 (200 cells) becomes
                    // "clear-big".
                    if (cells == 1) kind = ClearKind(target, addr);  // 单格清空
                    else if (cells > 100) kind = "clear-big";        // 大范围清空
                }
                // 老的预览：单格时取缓存
                string old = cells == 1 ? TakeOld(sheetName + "!" + addr) : "";
                // Built after the edit, so it reflects the cell's new contents.
                string newPreview = BuildPreview(target, cells, 6, 4);
                // 「撤销」判定：同格修改后的值与修改前的值相同
                if (cells == 1 && old.Length > 0)
                {
                    // An old preview is only available when this cell was selected alone
                    // beforehand. Example: A1 showed "5" when selected; if it shows "5" again
                    // after the change, a number or text edit is relabelled "undo".
                    if (newPreview == old)
                    {
                        if (kind == "number" || kind == "text") kind = "undo";
                    }
                }
                string json = "{\"type\":\"change\"" +
                    ",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                    ",\"sheet\":" + JsonStr(sheetName) +
                    ",\"address\":" + JsonStr(addr) +
                    ",\"cells\":" + cells.ToString(CultureInfo.InvariantCulture) +
                    ",\"kind\":" + JsonStr(kind) +
                    ",\"formula\":" + JsonStr(formula) +
                    ",\"old\":" + JsonStr(old) +
                    ",\"new\":" + JsonStr(newPreview) +
                    "}";
                PostEventAsync(json);
                _lastActivityAt = DateTime.Now; // 同上
                CheckStruct(sheetName); // 主动变再体检
            }
            catch { }
        }

        /// <summary>
        /// cancel is left unchanged, so Excel's own double-click handling still proceeds.
        /// </summary>
        private static void OnBeforeDoubleClick(object sheet, Range target, ref bool cancel)
        {
            try
            {
                if (target == null) return;
                string sheetName;
                try { sheetName = target.Worksheet == null ? "" : target.Worksheet.Name; } catch { sheetName = ""; }
                string addr = target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                string json = "{\"type\":\"dblclick\"" +
                    ",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                    ",\"sheet\":" + JsonStr(sheetName) +
                    ",\"address\":" + JsonStr(addr) +
                    "}";
                PostEventAsync(json);
                _lastActivityAt = DateTime.Now;
            }
            catch { }
        }

        /// <summary>
        /// cancel is left unchanged, so the context menu still opens.
        /// </summary>
        private static void OnBeforeRightClick(object sheet, Range target, ref bool cancel)
        {
            try
            {
                if (target == null) return;
                string sheetName;
                try { sheetName = target.Worksheet == null ? "" : target.Worksheet.Name; } catch { sheetName = ""; }
                string addr = target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                string json = "{\"type\":\"rclick\"" +
                    ",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                    ",\"sheet\":" + JsonStr(sheetName) +
                    ",\"address\":" + JsonStr(addr) +
                    "}";
                PostEventAsync(json);
                _lastActivityAt = DateTime.Now;
            }
            catch { }
        }

    // ---------------------------------------------------------------
    // 格式/页面管理快照：在选区变更时记录属性，定时器检测变化
    // ---------------------------------------------------------------

    private static void SnapshotSelection(Range target, string sheetName, string address, long count)
    {
        // State is reset before the null check, so a null target leaves no region for the next
        // selection-change diff.
        FmtSnap.Clear();
        _snapSheet = sheetName;
        _snapAddr = "";

        if (target == null) return;
        try
        {
            // The address is set before any property reads, so if a read throws, the region keeps
            // whatever entries were already stored.
            _snapAddr = address;

            // 单格 + 小选区（<=200格）：采集格式属性
            if (count <= 200)
            {
                // Each lambda yields a string or null. For a mixed selection Excel returns a
                // non-bool value, which maps to null here.
                SnapAttr(target, "bold", () => { var v = target.Font.Bold; return v is bool ? ((bool)v ? "1" : "0") : null; });
                SnapAttr(target, "italic", () => { var v = target.Font.Italic; return v is bool ? ((bool)v ? "1" : "0") : null; });
                SnapAttr(target, "fontname", () => target.Font.Name as string);
                SnapAttr(target, "fontsize", () => FontSizeOf(target.Font.Size));
                SnapAttr(target, "fontcolor", () => ColorOf(target.Font.Color));
                SnapAttr(target, "fill", () => ColorOf(target.Interior.Color));
                SnapAttr(target, "numberfmt", () => target.NumberFormat as string);
                SnapAttr(target, "merge", () => { var v = target.MergeCells; return v is bool ? ((bool)v ? "1" : "0") : null; });
                SnapAttr(target, "wrap", () => { var v = target.WrapText; return v is bool ? ((bool)v ? "1" : "0") : null; });
                // Alignments arrive as integers and are turned into names. Any non-int value maps
                // to null.
                SnapAttr(target, "halign", () => { var v = target.HorizontalAlignment; return v is int ? AlignName((int)v) : null; });
                SnapAttr(target, "valign", () => { var v = target.VerticalAlignment; return v is int ? VAlignName((int)v) : null; });
                SnapAttr(target, "strike", () => { var v = target.Font.Strikethrough; return v is bool ? ((bool)v ? "1" : "0") : null; });
                // Underline and border styles are compared against their None value (-4142); any
                // other integer is stored as "1".
                SnapAttr(target, "underline", () => { var v = target.Font.Underline; return v is int ? ((int)v == (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone ? "0" : "1") : null; });
                SnapAttr(target, "superscript", () => { var v = target.Font.Superscript; return v is bool ? ((bool)v ? "1" : "0") : null; });
                SnapAttr(target, "subscript", () => { var v = target.Font.Subscript; return v is bool ? ((bool)v ? "1" : "0") : null; });
                SnapAttr(target, "borders", () => { var v = target.Borders.LineStyle; return v is int ? ((int)v == (int)Excel.XlLineStyle.xlLineStyleNone ? "0" : "1") : null; });
                // This records only whether any conditional format exists, not what the rules are.
                SnapAttr(target, "condfmt", () => { var c = target.FormatConditions.Count; return c > 0 ? "1" : "0"; });
            }

            // 行高列宽：采集选区起始行/列的宽高
            int startRow = target.Row;
            // At most 50 rows are recorded. A selection of rows 1 to 1000 stores keys row1|h to
            // row50|h only.
            int nRows = target.Rows.Count > 50 ? 50 : target.Rows.Count;
            for (int i = 0; i < nRows; i++)
            {
                var row = target.Worksheet.Rows[startRow + i];
                // Heights are formatted to one decimal in the current culture, so 15.75 becomes
                // "15.8".
                FmtSnap["row" + (startRow + i) + "|h"] = row.RowHeight.ToString("0.#");
                // A non-bool Hidden value counts as "0".
                FmtSnap["row" + (startRow + i) + "|hidden"] = (row.Hidden as bool?) == true ? "1" : "0";
            }
            int startCol = target.Column;
            // Columns are capped at 50 in the same way as rows.
            int nCols = target.Columns.Count > 50 ? 50 : target.Columns.Count;
            for (int j = 0; j < nCols; j++)
            {
                var col = target.Worksheet.Columns[startCol + j];
                // Widths keep up to two decimals, so 8.43 stays "8.43".
                FmtSnap["col" + (startCol + j) + "|w"] = col.ColumnWidth.ToString("0.##");
                FmtSnap["col" + (startCol + j) + "|hidden"] = (col.Hidden as bool?) == true ? "1" : "0";
            }
        }
        catch { }
    }
}
}
