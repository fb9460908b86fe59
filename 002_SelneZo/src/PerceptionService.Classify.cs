/*
 * Gathers lightweight facts about the Excel workbook for the add-in: the active sheet name, a
 * coarse value kind for a range, and a text overview of the sheet that holds the selection. It
 * also posts feature-click audit events as JSON through PostEventAsync. Classify reads only
 * HasFormula, Formula and Value2. SheetOverview builds a header line and then appends the
 * BuildPreview, FormatOverview and FormatTypeOverview results, each only when it is non-empty.
 * CacheOld and TakeOld share the OldValues dictionary.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    internal static partial class PerceptionService
    {
        private static string ActiveSheetName()
        {
            // AI 编辑并发/竞态归因：记录本次作用的工作表名（无活动表时为空）。
            try
            {
                // Any exception while reading the sheet also yields an empty string.
                return Globals.ThisAddIn.App.ActiveSheet != null ? (string)Globals.ThisAddIn.App.ActiveSheet.Name : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 点击入口审计哨兵（feature_event.type="feature"）：聊天泡"赞/踩"、声音等统一调用。
        /// 失败静默吞，绝不阻断业务热路径。
        /// </summary>
        internal static void EmitFeature(string featureId, string mode, string result, long durationMs)
        {
            try
            {
                // The JSON is built by concatenation: text fields go through JsonStr, null
                // arguments become empty strings, and duration_ms is written as a bare number. The
                // timestamp is local time with no offset.
                PostEventAsync("{\"type\":\"feature\",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) + ",\"feature\":" + JsonStr(featureId ?? "") + ",\"mode\":" + JsonStr(mode ?? "") + ",\"result\":" + JsonStr(result ?? "") + ",\"duration_ms\":" + durationMs + "}");
            }
            catch { }
        }

        private static string Classify(Excel.Range target, long count, out string formula)
        {
            // value_kind：简化分类。formula 仅 count==1 返回。仅读 Formula/Value2，无修改副作用。
            formula = "";
            try
            {
                bool hasFormula;
                // A failure while reading HasFormula counts as no formula, so classification falls
                // through to Value2.
                try { hasFormula = target.HasFormula; } catch { hasFormula = false; }
                if (hasFormula)
                {
                    // Formula text is captured only for a single cell; for multi-cell ranges the
                    // out value stays empty.
                    if (count == 1) { try { formula = target.Formula ?? ""; } catch { } }
                    return "formula";
                }
                var v = target.Value2;
                if (v == null) return "empty";
                // A single cell's Value2 is a scalar, while a multi-cell range gives an array.
                if (!(v is Array))
                    return IsNumber(v) ? "number" : "text";
                // 多维 range 取 Value2：逐格粗抽样（上限 50 格）
                bool anyN = false, anyT = false; int n = 0;
                foreach (var item in (Array)v)
                {
                    if (item == null) continue;
                    if (IsNumber(item)) anyN = true;
                    else anyT = true;
                    // Only non-null cells count toward the 50-cell cap. For example, if the first
                    // 50 filled cells are numbers and text appears later, the result is "number".
                    if (++n >= 50) break;
                }
                // An array whose cells are all null reports "empty".
                return anyN && anyT ? "mixed" : anyT ? "text" : anyN ? "number" : "empty";
            }
            catch { return "text"; }
        }

        private static bool IsNumber(object v)
        {
            // Any other type, such as bool, is classified as text by the caller.
            return v is double || v is int || v is long || v is decimal || v is float || v is short;
        }

        /// <summary>
        /// Once the cache holds more than 256 entries, it is cleared entirely before the new key is
        /// stored. TakeOld returns an empty string for a missing key.
        /// </summary>
        private static void CacheOld(string key, string value) { if (OldValues.Count > 256) OldValues.Clear(); OldValues[key] = value; }
        private static string TakeOld(string key) { string v; return OldValues.TryGetValue(key, out v) ? v : ""; }

        /// <summary>
        /// 读取当前选区快照（写操作前的感知注入入口）。
        /// </summary>
        internal static string ReadSelectionSnapshot() { return ReadRangeSnapshot(null); }

        /// <summary>
        /// 工作表概况（工作表概念的基础性信息，事先给 AI 省读取操作）。
        /// 懒加载入口无 targetRange：取选区所属工作表。
        /// 输出结构：【工作表】首行 → 数据预览 → 统计 → 类型分布。
        /// </summary>
        internal static string SheetOverview()
        {
            try
            {
                Excel.Range sel = Globals.ThisAddIn.App.Selection as Excel.Range;
                if (sel == null) return "";
                Excel.Worksheet ws = sel.Worksheet;
                Excel.Range used = ws != null ? ws.UsedRange : null;
                // A used range of one cell or fewer is reported as having no content.
                if (used == null || used.Cells.Count <= 1)
                    return "工作表概况：" + (ws != null ? ws.Name : "") + "，暂无内容";

                // 输出结构：【工作表】首行 → 数据预览 → 统计 → 类型分布。
                // The address is taken from the whole used area, so it starts where the data
                // starts and matches the row and column counts that come from used itself.
                string addr = Convert.ToString(used.Address).Replace("$", ""); // used 绝对坐标 → 干净作答范围
                // For example, a used range of $A$1:$C$5 is shown as A1:C5 with 5 rows × 3
                // columns.
                string sheet = "工作表概况：" + ws.Name + "，已用区域 " + addr + "（" + used.Rows.Count + " 行 × " + used.Columns.Count + " 列）";

                string preview = BuildPreview(used, used.Cells.Count, 10, 12);
                if (!string.IsNullOrEmpty(preview)) sheet += "\n" + preview;

                string stats = FormatOverview(used);
                if (!string.IsNullOrEmpty(stats)) sheet += "\n" + stats;

                string types = FormatTypeOverview(used);
                if (!string.IsNullOrEmpty(types)) sheet += "\n" + types;

                return sheet;
            }
            catch (Exception ex)
            {
                // On failure, the exception type and message are logged and an empty string is
                // returned, so callers receive no overview.
                ThisAddIn.SafeLog("PERCEPTION overview FAIL " + ex.GetType().Name + ": " + ex.Message);
                return "";
            }
        }
    }
}
