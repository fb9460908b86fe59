/*
 * Turns an Excel selection into a budget-limited text preview and queues JSON perception events.
 * BuildPreviewWindow renders cells as a pipe-separated grid and calls itself once per area of a
 * multi-area selection. PostEventAsync gives each event a rising sequence number, adds it to a
 * bounded in-memory queue and passes it to the recorder. Readers poll DrainEventsSince with the
 * last sequence they got, and ResetEventQueue empties the queue. Every access to the queue and
 * counter holds JsEventsLock.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Text;
using System.Linq;
using Dratetra.Core;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// L0 统一感知中心：✨按钮 + 文件树双击 + 改选区 → 写 live_context.json（作业面权威快照）。
    /// 外脑是唯一"进行中"权威；按钮只读快照、不带上下文，碎片从不成型。
    /// </summary>
    internal static partial class PerceptionService
    {
        /// <summary>
        /// Held for the whole append, trim, clear or scan, so sequence numbers and list order
        /// always agree.
        /// </summary>
        static readonly object JsEventsLock = new object();
        static readonly List<(long seq, string json)> JsEvents = new List<(long, string)>();
        static readonly L0ChatRecorder Recorder = new L0ChatRecorder(null);

        /// <summary>把选区读成文本预览（多块选区均摊单元格预算，超出部分按行列截断并附提示）。</summary>
        private static string BuildPreviewWindow(Excel.Range target, int maxRows, int maxCols, long cellBudget, bool detailedHint)
        {
            try
            {
                // 共读 create 预算：多块选区均摊；detailedHint=截断丢失提示（builtin 要、preview 勿——preview 复用 L0 快照字节须契合旧 3 行）
                if (target.Areas != null && target.Areas.Count > 1)
                {
                    var parts = new List<string>();
                    // The budget is shared evenly across areas, with at least one cell each: a
                    // 3000-cell budget over 3 areas gives each area 1000.
                    long each = Math.Max(1, cellBudget / target.Areas.Count);
                    foreach (Excel.Range area in target.Areas)
                    {
                        string s = BuildPreviewWindow(area, maxRows, maxCols, each, detailedHint);
                        // Each area's text is headed by its A1 address so the blocks can be told
                        // apart, and empty results are dropped.
                        if (!string.IsNullOrEmpty(s)) parts.Add(area.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1) + "\n" + s);
                    }
                    return parts.Count == 0 ? "" : string.Join("\n", parts);
                }
                int totalRows = target.Rows.Count;
                int totalCols = target.Columns.Count;
                // Takes the tighter of the row-times-column cap and the cell budget: a 50×20 cap
                // with a 600 budget gives 600.
                long effBudget = Math.Min((long)maxRows * maxCols, cellBudget);
                // The budget is clamped because it is a long while Compute takes an int.
                var win = Dratetra.Core.Recipe.ReadWindow.Compute(totalRows, totalCols, (int)Math.Min(int.MaxValue, effBudget), maxCols);
                int rows = win.rows, cols = win.cols;
                if (maxRows > 0) rows = Math.Min(rows, maxRows);
                // Resize anchors at the area's top-left cell, so only the leading rows and columns
                // are read.
                object raw = target.Resize[rows, cols].Value2;
                if (raw == null) { ThisAddIn.SafeLog("PERCEPTION preview Value2 null addr=" + target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)); return ""; }
                Array arr = raw as Array;
                // A single-cell read returns a scalar instead of a 2-D array, so it is printed
                // directly.
                if (arr == null) return raw.ToString();
                // Value2 arrays are usually 1-based, so indexing goes through the actual lower
                // bounds.
                int lb0 = arr.GetLowerBound(0), lb1 = arr.GetLowerBound(1);
                int arrRows = arr.GetLength(0), arrCols = arr.GetLength(1);
                int shownRows = Math.Min(arrRows, rows), shownCols = Math.Min(arrCols, cols);
                var sb = new StringBuilder();
                for (int i = 0; i < shownRows; i++)
                {
                    for (int j = 0; j < shownCols; j++)
                    {
                        if (j > 0) sb.Append(" | ");
                        object v = arr.GetValue(lb0 + i, lb1 + j);
                        sb.Append(v == null ? "空" : v.ToString());
                    }
                    sb.Append('\n');
                }
                if (detailedHint)
                {
                    // Compares against the full selection size and so reports everything the
                    // window left out. The other branch compares only against the array that was
                    // actually read.
                    if (totalRows > shownRows || totalCols > shownCols) sb.Append("（已截断：原区域共 ").Append(totalRows).Append(" 行 × ").Append(totalCols).Append(" 列，仅示前 ").Append(shownRows).Append(" 行 × ").Append(shownCols).Append(" 列；其余请用 range 参数分段读取）\n");
                }
                else
                {
                    if (arrRows > shownRows) sb.Append("（共 ").Append(arrRows).Append(" 行，仅示前 ").Append(shownRows).Append(" 行）\n");
                    if (arrCols > shownCols) sb.Append("（共 ").Append(arrCols).Append(" 列，仅示前 ").Append(shownCols).Append(" 列）\n");
                }
                // Removes the newline left after the last row.
                return sb.ToString().TrimEnd('\n');
            }
            catch (Exception ex) { ThisAddIn.SafeLog("PERCEPTION preview FAIL " + ex.GetType().Name + ": " + ex.Message + " addr=" + target.get_Address(Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing)); return ""; }
        }

        private static void PostEventAsync(string json)
        {
            try
            {
                lock (JsEventsLock)
                {
                    _jsSeq++;
                    JsEvents.Add((_jsSeq, json));
                    // Keeps only the newest 5000 events, so a 5001st entry pushes out the oldest.
                    if (JsEvents.Count > 5000) JsEvents.RemoveRange(0, JsEvents.Count - 5000);
                }
                // The install id is loaded once and reused for later events.
                if (_l0InstallId == null) _l0InstallId = Dratetra.Core.Services.AppConfig.Load().InstallId;
                Recorder.AppendBehavior(json, _l0InstallId); // L0 落盘按匿名包 install_id
            }
            catch { }
        }

        /// <summary>供作用域扩展清事件队。</summary>
        internal static void ResetEventQueue() { lock (JsEventsLock) { JsEvents.Clear(); } }
        internal static (long latest, string[] events) DrainEventsSince(long since)
        {
            lock (JsEventsLock)
            {
                var list = new List<string>();
                // Draining does not remove events, so a reader passing 0 gets everything still
                // held.
                foreach (var e in JsEvents) if (e.seq > since) list.Add(e.json);
                // The caller passes this counter back as `since` next time. Clearing the queue
                // leaves the counter as it is, so sequence numbers keep rising.
                return (_jsSeq, list.ToArray());
            }
        }
        private static string _lastAddress = "";

        /// <summary>
        /// Backslashes are escaped before quotes so the new escape characters are not doubled.
        /// Carriage returns are dropped, line feeds become \n, and null becomes an empty JSON
        /// string.
        /// </summary>
        private static string JsonStr(string s) => s == null ? "\"\"" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";

        // ----- L0 行为流采集：工作事实（值/格式编辑）结构化 JSONL 不入模 -----
        static readonly Dictionary<string, string> OldValues = new Dictionary<string, string>();

        static readonly Dictionary<string, string> FmtSnap = new Dictionary<string, string>();
        // 格式快照所属工作表 + 区域
        static string _snapSheet = ""; static string _snapAddr = "";
        static readonly Dictionary<string, long[]> StructSnap = new Dictionary<string, long[]>();
        static DateTime _lastFmtAt = DateTime.MinValue;
        static DateTime _lastActivityAt = DateTime.MinValue;
        /// <summary>
        /// Pairs Chinese colour names with their red, green and blue components.
        /// </summary>
        static readonly (string, int, int, int)[] Palette =
        {
            ("黑色", 0, 0, 0), ("白色", 255, 255, 255), ("红色", 255, 0, 0), ("深红", 192, 0, 0), ("橙色", 255, 153, 0),
            ("黄色", 255, 255, 0), ("浅黄", 255, 255, 153), ("绿色", 0, 176, 80), ("深绿", 0, 97, 0), ("蓝色", 0, 112, 192),
            ("天蓝", 0, 176, 240), ("深蓝", 31, 56, 100), ("紫色", 112, 48, 160), ("粉色", 255, 192, 203), ("灰色", 128, 128, 128),
            ("深灰", 89, 89, 89), ("浅灰", 217, 217, 217), ("棕色", 131, 60, 12), ("青色", 0, 192, 192),
        };
    }
}
