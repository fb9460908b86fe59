/*
 * RunFmt applies one formatting or data edit, chosen by the `what` keyword, to an Excel range and
 * returns a FeatureResult carrying a message or a failure reason. The keywords are tested in
 * sequence, and the first match runs and returns. The single `color` argument is read differently
 * per action: a "1" flag, a number, a name, a comma pair or a JSON object. Keywords that match
 * nothing fall through to colour resolution, so fill and fontcolor are reached only after every
 * other keyword misses. Sort, dedup and split check the selection's shape and column bounds before
 * touching the sheet. Dedup and split also wrap their edit in an undo snapshot.
 */
using System; using System.Drawing; using System.Windows.Forms; using System.Collections.Generic; using Dratetra.Core.Abstractions; using Dratetra.Core.Common; using Microsoft.Office.Interop.Excel; using System.Threading.Tasks; using System.Linq; using System.Text; using System.Globalization; using System.Runtime.CompilerServices; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.WinForms; using WinExClipboard = System.Windows.Forms.Clipboard;
using AlgSortHeuristics = Dratetra.Core.Algorithms.SortHeuristics;
using CallSiteBinder = Microsoft.CSharp.RuntimeBinder.Binder;
namespace SelneZo
{
    /// <summary>插件控制面板（VSTO）主窗体。</summary>
    public sealed partial class MallFormV2 : Form
    {
        // === 格式与数据动作：按 what 分派到选区 target 上执行 ===
        // what: bold(color=1|0=取消加粗) / fill(color=颜色) / fontcolor(color=颜色) 等；color 在非颜色动作中承载参数值。
        internal static FeatureResult RunFmt(Microsoft.Office.Interop.Excel.Range target, string what, string color)
        {
            // Only the exact string "1" turns bold on; any other value, including null or "true",
            // clears it. Italic, underline and wrap follow the same rule.
            if (what == "bold") { target.Font.Bold = (color == "1"); return FeatureResult.Ok(color == "1" ? "加粗" : "取消加粗"); }
            // ---- 对齐 ----
            if (what == "center") { target.HorizontalAlignment = XlHAlign.xlHAlignCenter; return FeatureResult.Ok(""); }
            if (what == "left")   { target.HorizontalAlignment = XlHAlign.xlHAlignLeft; return FeatureResult.Ok(""); }
            if (what == "right")  { target.HorizontalAlignment = XlHAlign.xlHAlignRight; return FeatureResult.Ok(""); }
            // ---- 字体名字 ----
            if (what == "font")   { if (string.IsNullOrWhiteSpace(color)) return FeatureResult.Fail("字体名参数缺失（如 arg=微软雅黑）"); target.Font.Name = color.Trim(); return FeatureResult.Ok("字体设为「" + color.Trim() + "」"); }
            // ---- 字号 ----
            if (what == "size")   { double sz; if (!double.TryParse(color, out sz) || sz <= 0) return FeatureResult.Fail("字号参数无效「" + color + "」（应为数字，如 12）"); target.Font.Size = sz; return FeatureResult.Ok("字号设为 " + color); }
            // ---- 字体样式 ----
            if (what == "italic") { target.Font.Italic = (color == "1"); return FeatureResult.Ok(color == "1" ? "斜体" : "取消斜体"); }
            // Any value other than "1" sets the underline style to none, which also removes a
            // double underline that was already there.
            if (what == "underline") { target.Font.Underline = color == "1" ? XlUnderlineStyle.xlUnderlineStyleSingle : XlUnderlineStyle.xlUnderlineStyleNone; return FeatureResult.Ok(color == "1" ? "下划线" : "取消下划线"); }
            // ---- 边框 ----
            if (what == "border") { target.Borders.LineStyle = XlLineStyle.xlContinuous; target.Borders.Weight = XlBorderWeight.xlThin; return FeatureResult.Ok(""); }
            // ---- 合并单元格（color=1→合并, 0=取消合并）----
            if (what == "merge")  { if (color == "1") { target.Merge(); return FeatureResult.Ok(""); } target.UnMerge(); return FeatureResult.Ok(""); }
            // ---- 自动换行（color=1→换行, 0=取消）----
            if (what == "wrap")   { target.WrapText = (color == "1"); return FeatureResult.Ok(color == "1" ? "自动换行" : "取消自动换行"); }
            // ---- 数字格式（color 经 NumFmtMap 映射为格式码）----
            if (what == "numfmt") { var rv = Dratetra.Core.Recipe.NumFmtMap.TryMap(color); var fmt = rv.Item1; var err = rv.Item2;
                // TryMap returns a tuple whose first item is the format code and whose second is
                // the error text. An empty code is the failure signal, and the error text is
                // passed on unchanged.
                if (fmt.Length == 0) return FeatureResult.Fail(err);
                target.NumberFormat = fmt;
                var rNumFmt = "";
                // The read-back is best-effort. A throw or a non-string value leaves rNumFmt
                // empty, and the message then omits the classified format.
                try { rNumFmt = target.NumberFormat as string ?? "";} catch {}
                return FeatureResult.Ok("数字格式设为「" + (color ?? "").Trim() + "」" + (rNumFmt.Length > 0 ? "，读回格式=" + Dratetra.Core.Recipe.FormatCategory.Classify(rNumFmt) : ""));
            }
            // ---- 行高 / 列宽 / 自动调整 ----
            if (what == "rowheight") { double rh; if (!double.TryParse(color, out rh) || rh <= 0) return FeatureResult.Fail("行高参数无效「" + color + "」（应为数值磅，如 25）"); target.RowHeight = rh; return FeatureResult.Ok("行高设为 " + color); }
            // Zero and negative widths are rejected along with unparseable text, so the Excel
            // property is only set to a positive number.
            if (what == "colwidth") { double cw; if (!double.TryParse(color, out cw) || cw <= 0) return FeatureResult.Fail("列宽参数无效「" + color + "」（应为数值，如 12）"); target.ColumnWidth = cw; return FeatureResult.Ok("列宽设为 " + color); }
            // AutoFit runs on the entire columns and rows that the selection spans, so cells
            // outside the selection are resized too.
            if (what == "autofit") { target.EntireColumn.AutoFit(); target.EntireRow.AutoFit(); return FeatureResult.Ok(""); }
            // ---- 冻结窗格：激活选区首格后冻结活动窗口 ----
            if (what == "freeze") { try { target.Cells[1, 1].Activate(); var win = target.Worksheet.Application.ActiveWindow; if (win == null) return FeatureResult.Fail("未找到活动窗口，无法冻结"); win.FreezePanes = true; return FeatureResult.Ok(""); } catch (Exception ef) { return FeatureResult.Fail("冻结失败：" + ef.Message); } }
            // ---- 筛选 ----
            if (what == "filter") { target.AutoFilter(Type.Missing, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, Type.Missing); return FeatureResult.Ok(""); }
            // ---- 数据维护 / 数据校验 / 批注 ----
            if (what == "insertrow") { int nr; if (!int.TryParse(color, out nr) || nr <= 0) return FeatureResult.Fail("插入行数无效「" + color + "」（应为正整数）"); target.Resize[nr, target.Columns.Count].EntireRow.Insert(); return FeatureResult.Ok("插入 " + nr + " 行（选区上方）"); }
            // The resize keeps the selection's top-left cell and its height and widens it to nc
            // columns, so nc whole columns are inserted left of the first selected column. The row
            // case above works the same way: for selection B5:D9 with nr=2, rows 5 and 6 are
            // inserted and the old row 5 moves to row 7.
            if (what == "insertcol") { int nc; if (!int.TryParse(color, out nc) || nc <= 0) return FeatureResult.Fail("插入列数无效「" + color + "」（应为正整数）"); target.Resize[target.Rows.Count, nc].EntireColumn.Insert(); return FeatureResult.Ok("插入 " + nc + " 列（选区左侧）"); }
            // Deletes every row the selection touches, not just the selected cells; the same
            // applies to columns below.
            if (what == "deleterow") { target.EntireRow.Delete(); return FeatureResult.Ok(""); }
            if (what == "deletecol") { target.EntireColumn.Delete(); return FeatureResult.Ok(""); }
            // Only the first cell of the selection gets the comment. An existing comment there is
            // cleared first, and a failed clear is ignored so that AddComment still runs.
            if (what == "comment") { if (string.IsNullOrWhiteSpace(color)) return FeatureResult.Fail("批注文本缺失（arg=批注内容）"); var c0 = target.Cells[1, 1]; try { c0.ClearComments(); } catch {} c0.AddComment(color.Trim()); return FeatureResult.Ok(""); }
            // Existing validation on the range is removed before the list rule is added, so the
            // new list is the only rule. The trimmed, comma-separated text becomes the list
            // source.
            if (what == "validation") { if (string.IsNullOrWhiteSpace(color)) return FeatureResult.Fail("下拉选项缺失（arg=选项逗号分隔，如 男,女）"); target.Validation.Delete(); target.Validation.Add(XlDVType.xlValidateList, XlDVAlertStyle.xlValidAlertStop, XlFormatConditionOperator.xlBetween, color.Trim(), Type.Missing); return FeatureResult.Ok(""); }
            // Splitting with a limit of 2 keeps later commas in the replacement: "a,b,c" finds "a"
            // and replaces it with "b,c". The find text must not be empty, but the replacement may
            // be, so "a," deletes "a".
            if (what == "findreplace") { var parts = (color ?? "").Split(new[]{','}, 2); if (parts.Length != 2 || parts[0].Length == 0) return FeatureResult.Fail("查找替换参数无效「" + color + "」（形如 旧文本,新文本）"); target.Replace(parts[0], parts[1]); return FeatureResult.Ok(""); }
            // ---- 条件格式：color=条件规则（操作符 + 阈值 + 可选颜色，如 ">100 红"）----
            if (what == "condfmt") { var rule = Dratetra.Core.Recipe.CondFmtRule.Parse(color); if (rule == null) return FeatureResult.Fail("条件格式参数无效「" + color + "」（形如 >100 红：操作符+阈值+可选颜色）");
                // Only ">", ">=", "<" and "<=" are mapped explicitly; any other operator the
                // parser returns becomes an equality test.
                var op = rule.Value.Op == ">" ? XlFormatConditionOperator.xlGreater : rule.Value.Op == ">=" ? XlFormatConditionOperator.xlGreaterEqual : rule.Value.Op == "<" ? XlFormatConditionOperator.xlLess : rule.Value.Op == "<=" ? XlFormatConditionOperator.xlLessEqual : XlFormatConditionOperator.xlEqual;
                // The threshold is formatted with InvariantCulture, so 1.5 is passed as "1.5"
                // whatever the current locale is.
                dynamic fc = target.FormatConditions.Add(XlFormatConditionType.xlCellValue, op, rule.Value.Value.ToString(CultureInfo.InvariantCulture));
                // Red is used when the rule names no colour. If the colour cannot be resolved, the
                // condition stays without a fill and success is still reported.
                long cfColor; if (PerceptionService.TryResolveColor(rule.Value.Color ?? "红", out cfColor)) fc.Interior.Color = cfColor; return FeatureResult.Ok("条件格式「" + color + "」已设置"); }
            // ========= 工作表复制 / 新建 / 重命名、排序、去重、分列 ==========
            // 复制：将当前工作表复制到其后。
            if (what == "sheet.copy") { ((_Worksheet)target.Worksheet).Copy(Type.Missing, target.Worksheet); return FeatureResult.Ok(""); }
            // 新建：在当前工作表之后新建空白工作表（由 Excel 自动命名）。
            if (what == "sheet.add") { target.Worksheet.Application.Worksheets.Add(Type.Missing, target.Worksheet); return FeatureResult.Ok(""); }
            // ---- 重命名 ----
            if (what == "sheet.rename") { if (string.IsNullOrWhiteSpace(color)) return FeatureResult.Fail("新表名缺失（arg=表名）"); var newName = color.Trim(); try { target.Worksheet.Name = newName; return FeatureResult.Ok("工作表已重命名为「" + newName + "」"); } catch (Exception e) { return FeatureResult.Fail("重命名失败：" + e.Message); } }
            // 排序：arg = {"key","order","hasHeader"}；无合并单元格且非日期文本列时直接交给 Excel 排序，否则走合并单元格安全排序。
            if (what == "sort") {
                var sortArgs = JsonValue.Parse(color ?? "");
                var keyCol = sortArgs.Get("key").Trim().ToUpperInvariant();
                if (keyCol.Length == 0) return FeatureResult.Fail("排序参数缺失 key（arg={\"key\":\"B\",\"order\":\"desc\",\"hasHeader\":true}）");
                int keyIdx;
                // Column letters are relative to the selection and converted to a zero-based
                // index. For selection C1:F20, key "B" gives keyIdx 1, which is sheet column D.
                try { keyIdx = ColLetterToIndex(keyCol); } catch (FormatException fe) { return FeatureResult.Fail(fe.Message); }
                // Any order value other than "desc" sorts ascending.
                var desc = sortArgs.Get("order").Trim().ToLowerInvariant() == "desc";
                var hasHeaderArg = sortArgs.Get("hasHeader");
                if (target.Areas.Count > 1) return FeatureResult.Fail("排序不支持多区域选区（多块不相邻区域），请框选连续区域再排序");
                // Because keyIdx is zero-based, it must be strictly below the selection's column
                // count.
                if (keyIdx >= target.Columns.Count) return FeatureResult.Fail("排序关键列「" + keyCol + "」超出选区列数（" + target.Columns.Count + " 列）");
                // 首行表头：hasHeader 显式给出时按其取值，否则自动识别。
                var colVals = ReadKeyColumnValues(target, keyIdx);
                // colVals includes the first row, so detection can compare that row against the
                // ones below it.
                bool withHeader = ResolveHasHeader(hasHeaderArg, colVals);
                // 关键列的数据行是否为日期文本列。
                bool dateText = AlgSortHeuristics.IsDateTextColumn(withHeader && colVals.Count > 0 ? (IReadOnlyList<object>)colVals.GetRange(1, colVals.Count - 1) : colVals);
                object mergeCells;   // MergeCells 可能读回 bool、int 或其他值，先按对象接收再按类型判断
                try { mergeCells = target.MergeCells; } catch { mergeCells = null; }
                // Any value other than false or 0, including a mixed-state or null result, sends
                // the sort down the safe path.
                bool hasMerge = mergeCells is bool ? (bool)mergeCells : (mergeCells is int ? (int)mergeCells != 0 : true);   // 读不到合并状态时保守走安全路径
                var dir = (desc ? "降序" : "升序") + "排序";
                if (!hasMerge && !dateText) {
                    // 快路径：无合并且非日期文本列→直接使用 Excel 的 Sort
                    target.Sort(Key1: target.Columns[keyIdx + 1], Order1: desc ? XlSortOrder.xlDescending : XlSortOrder.xlAscending, Header: withHeader ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo);
                    return FeatureResult.Ok("按第 " + (keyIdx + 1) + " 列（" + keyCol + "）" + dir + (withHeader ? "，首行表头不参与" : ""));
                }
                // 安全路径：读值与公式→MergedCellSorter 排序→写回值、逐格写回公式、重建合并单元格
                var v = ReadRangeValues(target);
                // `first` is the zero-based index of the first data row in the value array: 1 when
                // there is a header, otherwise 0.
                int rows = v.GetLength(0), cols = v.GetLength(1), first = withHeader ? 1 : 0;
                // For example, 3 rows with a header leave 2 data rows and proceed, while 2 rows
                // with a header leave 1 and fail.
                if (rows - first <= 1) return FeatureResult.Fail("可排序的数据行不足（仅 " + (rows - first) + " 行）");   // 至少 2 行才有意义
                // R1C1 text keeps relative references as offsets, so "=R[-1]C" written at a row's
                // new position still points one row above that new position.
                var formulasR1C1 = ReadRangeArray(target, r => r.FormulaR1C1);   // 公式快照（写回用）
                var formulaCells = new List<(int r, int c, string f)>();
                // A cell whose HasFormula check throws is skipped and treated as a constant.
                for (int r = first; r < rows; r++) for (int c = 0; c < cols; c++) { var s = formulasR1C1[r, c] as string; if (s != null && s.StartsWith("=")) try { if ((bool)(dynamic)target.Cells[r + 1, c + 1].HasFormula) formulaCells.Add((r, c, s)); } catch {} }   // 只记录确有公式的单元格
                var mergedRegions = DetectMergedRegions(target);   // 选区内的合并区域
                var rows2d = new List<IReadOnlyList<object>>(rows - first);
                // Each data row is its own List instance, and that reference identifies the row
                // after sorting.
                for (int r = first; r < rows; r++) { var o = new List<object>(cols); for (int c = 0; c < cols; c++) o.Add(v[r, c]); rows2d.Add(o); }   // 数据行值矩阵
                var regs = new List<Dratetra.Core.Algorithms.MergedCellRegion>();
                // Regions that start at or below `first` are shifted to data-relative rows; with a
                // header, a merge on rows 3–4 becomes 2–3. Regions wholly inside the header are
                // skipped.
                foreach (var m in mergedRegions) if (m.TopRow >= first) regs.Add(new Dratetra.Core.Algorithms.MergedCellRegion(m.TopRow - first, m.BottomRow - first, m.LeftColumn, m.RightColumn));
                    else if (m.BottomRow >= first) return FeatureResult.Fail("合并区域跨越表头与数据行（选区第 " + (m.TopRow + 1) + " 行起），无法安全排序——请先取消该合并再排序");
                Dratetra.Core.Algorithms.MergedSortResult sorted;
                // Only DratetraException becomes a failure result; no cell has been changed yet at
                // this point.
                try { sorted = Dratetra.Core.Algorithms.MergedCellSorter.Sort(rows2d, keyIdx, desc, regs, dateText); } catch (DratetraException e) { return FeatureResult.Fail(e.Message); }
                var rowMap = new Dictionary<IReadOnlyList<object>, int>();   // 数据行引用 → 原始相对行序
                // The dictionary uses List reference equality, so the lookup relies on the sorter
                // returning the same row instances it was given.
                for (int i = 0; i < rows2d.Count; i++) rowMap[rows2d[i]] = i;
                var originalRowAt = new int[sorted.Rows.Count]; var newRowOf = new int[sorted.Rows.Count];
                // originalRowAt maps a new position to its old index, and newRowOf is the inverse.
                // Sorted rows [r2, r0, r1] give originalRowAt [2, 0, 1] and newRowOf [1, 2, 0].
                for (int k = 0; k < originalRowAt.Length; k++) { originalRowAt[k] = rowMap[sorted.Rows[k]]; newRowOf[originalRowAt[k]] = k; }
                // Only data-area merges are unmerged, through each region's top-left MergeArea;
                // header merges stay intact.
                foreach (var m in mergedRegions) if (m.TopRow >= first) target.Cells[m.TopRow + 1, m.LeftColumn + 1].MergeArea.UnMerge();   // 先解除旧的数据区合并，再按 sorted 重建
                // The offset skips the header row, so writes cover only the data rows.
                var dataRange = target.Offset[first, 0].Resize[rows - first, cols];   // 数据区
                // sourceRow adds `first` back because v still contains the header row.
                var sortedValues = new object[rows - first, cols]; for (int k = 0; k < originalRowAt.Length; k++) { int sourceRow = first + originalRowAt[k]; for (int c = 0; c < cols; c++) sortedValues[k, c] = v[sourceRow, c]; }   // 按新行序排列的值
                // Value2 writes plain values, so formula cells temporarily hold their computed
                // results until the loop below restores the formulas.
                dataRange.Value2 = sortedValues;
                // A failed write leaves the plain value in that cell.
                foreach (var (r, c, f) in formulaCells) { int nr = newRowOf[r - first]; try { target.Cells[first + nr + 1, c + 1].FormulaR1C1 = f; } catch {} }   // 公式随行写回新位置
                // Sorted regions are data-relative and zero-based, so `first` and 1 are added to
                // reach 1-based Cells coordinates.
                foreach (var m in sorted.MergedRegions) { target.Cells[m.TopRow + first + 1, m.LeftColumn + 1].Resize[m.RowSpan, m.RightColumn - m.LeftColumn + 1].Merge(); }   // 按 sorted 重建合并区域
                // Reaching this line means hasMerge or dateText is true, so the final branch
                // covers date text without merges.
                var tag = hasMerge ? (dateText ? "含合并单元格与日期文本" : "含合并单元格") : "日期文本";
                return FeatureResult.Ok("按第 " + (keyIdx + 1) + " 列（" + keyCol + "）" + dir + "（" + tag + "安全排序，公式随行保真）" + (withHeader ? "，首行表头不参与" : ""));
            }
            // 去重：color=JSON {"cols":[...],"hasHeader":false}
            if (what == "dedup") {
                var dedupArgs = JsonValue.Parse(color ?? "");
                List<int> dedupCols;
                // ParseColLetters yields selection-relative 1-based column numbers, which is the
                // form RemoveDuplicates takes.
                try { dedupCols = ParseColLetters(dedupArgs.Get("cols")); } catch (FormatException fe) { return FeatureResult.Fail(fe.Message); }
                if (dedupCols.Count == 0) return FeatureResult.Fail("去重参数缺失 cols（arg={\"cols\":[\"A\",\"B\"]}）");
                // A header is assumed unless hasHeader is exactly "false" or "0", so a missing key
                // keeps the first row.
                var withHeader = dedupArgs.Get("hasHeader") != "false" && dedupArgs.Get("hasHeader") != "0";
                if (target.Areas.Count > 1) return FeatureResult.Fail("去重不支持多区域选区（多块不相邻区域），请框选连续区域再去重");
                var dupUndo = AppAssembly.Undo;
                // The snapshot is taken before the edit and completed by CaptureAfter, so one undo
                // step covers the whole removal. If RemoveDuplicates throws, nothing is recorded.
                var dupOp = new RangeSnapshotOperation("删除重复行", target);
                target.RemoveDuplicates(dedupCols.ToArray(), withHeader ? XlYesNoGuess.xlYes : XlYesNoGuess.xlNo);
                dupUndo.Record(dupOp.CaptureAfter());   // 记录撤销
                return FeatureResult.Ok("已按 " + dedupCols.Count + " 列去重" + (withHeader ? "，首行表头保留" : ""));
            }
            // 分列：color=JSON {"delimiter":",","cols":["B"]}，使用 TextToColumns，结果向右覆盖相邻列
            if (what == "split") {
                var splitArgs = JsonValue.Parse(color ?? "");
                var delim = splitArgs.Get("delimiter");
                if (delim.Length == 0) return FeatureResult.Fail("分列参数缺失 delimiter（arg={\"delimiter\":\",\",\"cols\":[\"B\"]}）");
                List<int> splitCols;
                try { splitCols = ParseColLetters(splitArgs.Get("cols")); } catch (FormatException fe) { return FeatureResult.Fail(fe.Message); }
                if (splitCols.Count == 0) return FeatureResult.Fail("分列参数缺失 cols（arg={\"delimiter\":\",\",\"cols\":[\"B\"]}）");
                if (target.Areas.Count > 1) return FeatureResult.Fail("分列不支持多区域选区（多块不相邻区域），请框选连续区域再分列");
                // Numbers are 1-based, so a value equal to the column count is the last selected
                // column and is still valid.
                foreach (var c0 in splitCols) if (c0 > target.Columns.Count) return FeatureResult.Fail("分列列号超出选区列数（选区共 " + target.Columns.Count + " 列）");
                // 分隔符：逗号/分号/空格/制表符为内建选项，其余按单字符自定义分隔符处理
                var tab = delim == "\t";
                // Comma, semicolon, space and tab map to built-in TextToColumns flags; anything
                // else goes through Other/OtherChar, which takes a single character.
                var custom = delim != "," && delim != ";" && delim != " " && !tab;
                if (custom && delim.Length > 1) return FeatureResult.Fail("分隔符「" + delim + "」过长（自定义分隔符只支持单字符）");
                // 估算分列后向右扩出的列数，超出工作表右边界时提前中止
                var after = target.Columns.Count;
                // partsN is the largest delimiter count in the column, which equals the number of
                // extra columns the split fills to its right. "a,b,c" has two commas, so it fills
                // c0 through c0+2.
                foreach (var c0 in splitCols) { Microsoft.Office.Interop.Excel.Range col; col = target.Columns[c0]; int partsN = 0;
                    // A failed read aborts the whole operation before any cell has been changed.
                    for (int rr = 1; rr <= target.Rows.Count; rr++) { string txt; try { txt = col.Cells[rr, 1].Text as string ?? ""; } catch { return FeatureResult.Fail("无法读取分列列的显示文本（选区第 " + rr + " 行），已放弃分列——请重试"); }   // 按显示文本统计分隔符个数
                        int np = 0; int idx = txt.IndexOf(delim, StringComparison.Ordinal);
                        while (idx >= 0) { np++; idx = txt.IndexOf(delim, idx + delim.Length, StringComparison.Ordinal); }
                        if (np > partsN) partsN = np; }
                    // Another split column in the range (c0, c0+partsN] would be overwritten
                    // before it is split itself, so the operation is rejected.
                    if (splitCols.Exists(other => other > c0 && other <= c0 + partsN)) return FeatureResult.Fail("选区第 " + c0 + " 列分列后会覆盖同样要分列的右侧列——请分次分列或先插入空列");
                    if (c0 + partsN > after) after = c0 + partsN; }
                var added = after - target.Columns.Count;
                // avail counts the sheet columns right of the selection. With 16384 columns, start
                // column 16380 and width 3, that is 16384-16380-3+1 = 2.
                if (added > 0) { int avail = target.Worksheet.Columns.Count - target.Column - target.Columns.Count + 1;
                    if (added > avail) return FeatureResult.Fail("分列结果超出工作表右边界（需向右 " + added + " 列，仅剩 " + avail + " 列）——请缩小分列范围或先插入空列"); }
                var splitUndo = AppAssembly.Undo;
                // When output spills past the selection, the snapshot is widened by `added`
                // columns so undo restores those cells too.
                var splitOp = new RangeSnapshotOperation("分列", added > 0 ? target.Resize[target.Rows.Count, target.Columns.Count + added] : target);
                foreach (var c0 in splitCols) {
                    dynamic colR = target.Columns[c0];
                    // The destination is the column's own first cell, so results start in place.
                    // Text inside double quotes is not split.
                    colR.TextToColumns(Destination: colR.Cells[1, 1], DataType: XlTextParsingType.xlDelimited, TextQualifier: XlTextQualifier.xlTextQualifierDoubleQuote, Tab: tab, Semicolon: delim == ";", Comma: delim == ",", Space: delim == " ", Other: custom, OtherChar: custom ? delim : Type.Missing);   // 原位分列，数据向右覆盖相邻列
                }
                splitUndo.Record(splitOp.CaptureAfter());   // 可撤销
                return FeatureResult.Ok("已按「" + delim + "」分列 " + splitCols.Count + " 列（数据向右覆盖相邻列" + (added > 0 ? "，溢出选区右侧 " + added + " 列已纳入撤销范围" : "") + "）");
            }
            long bgr;
            // Reached only when no earlier keyword matched, so colour resolution runs before fill
            // or fontcolor is even checked.
            if (!PerceptionService.TryResolveColor(color, out bgr)) return FeatureResult.Fail("无法识别的颜色「" + color + "」（支持中文色名或 6 位十六进制）");
            if (what == "fill")      { target.Interior.Color = bgr; return FeatureResult.Ok("填充为「" + color + "」"); }
            if (what == "fontcolor") { target.Font.Color = bgr; return FeatureResult.Ok("的字体颜色设为「" + color + "」"); }
            // An unknown keyword reaches this line only when its argument happens to resolve as a
            // colour; otherwise the colour error above is returned instead.
            return FeatureResult.Fail("未知格式动作「" + what + "」（支持 fill/fontcolor/bold）");
        }
    }
}
