/*
 * Detects formatting changes in the previously selected region. Format attributes are stored in
 * FmtSnap under keys like "R|attr" for a value that covers the whole region, or "address|attr" for
 * a single cell. When the selection moves, the old region is read again and compared with that
 * snapshot. DiffCurrentSelection runs the comparison through DiffRegion and then snapshots the new
 * selection, so each comparison measures against the state captured at the previous selection
 * change. Changes are grouped and posted as one JSON "fmt" event per attribute.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;


namespace SelneZo
{
    static partial class PerceptionService
    {
        // 记录区域或单元格的某一格式属性到快照
        static void SnapAttr(Excel.Range target, string attr, Func<string> regionRead)
        {
            // Only a null from regionRead, meaning the region has no single value, falls through
            // to reading cells one by one; an exception skips the attribute entirely.
            try
            {   // 优先走区域级：1 次 COM 调用取单值属性，远快于逐单元格
                string v = regionRead();
                if (v != null) { FmtSnap["R|" + attr] = v; return; }
            }
            catch { return; } // 跨表/无法区域读取就跳过，不指望退化
            // n counts cells recorded successfully; a cell whose read throws does not advance it,
            // and recording stops at 60 cells, so large regions are only partly covered.
            int n = 0;
            foreach (Excel.Range c in target.Cells)
            {
                try
                {
                    string v = null;
                    switch (attr)
                    {
                        // Boolean properties become "1" or "0"; any other value is stored as an
                        // empty string.
                        case "bold": v = c.Font.Bold is bool ? ((bool)c.Font.Bold ? "1" : "0") : ""; break;
                        case "italic": v = c.Font.Italic is bool ? ((bool)c.Font.Italic ? "1" : "0") : ""; break;
                        case "fontname": v = (c.Font.Name as string) ?? ""; break;
                        case "fontsize": v = FontSizeOf(c.Font.Size) ?? ""; break;
                        case "fontcolor": v = ColorOf(c.Font.Color) ?? ""; break;
                        case "fill": v = ColorOf(c.Interior.Color) ?? ""; break;
                        case "numberfmt": v = (c.NumberFormat as string) ?? ""; break;
                        case "merge": v = c.MergeCells is bool ? ((bool)c.MergeCells ? "1" : "0") : ""; break;
                        case "wrap": v = c.WrapText is bool ? ((bool)c.WrapText ? "1" : "0") : ""; break;
                        case "halign": v = c.HorizontalAlignment is int ? AlignName((int)c.HorizontalAlignment) : ""; break;
                        case "valign": v = c.VerticalAlignment is int ? VAlignName((int)c.VerticalAlignment) : ""; break;
                        case "strike": v = c.Font.Strikethrough is bool ? ((bool)c.Font.Strikethrough ? "1" : "0") : ""; break;
                        // Underline and borders are reduced to on/off: any style other than the
                        // "none" constant counts as "1".
                        case "underline": v = c.Font.Underline is int ? (((int)c.Font.Underline) == (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone ? "0" : "1") : ""; break;
                        case "superscript": v = c.Font.Superscript is bool ? ((bool)c.Font.Superscript ? "1" : "0") : ""; break;
                        case "subscript": v = c.Font.Subscript is bool ? ((bool)c.Font.Subscript ? "1" : "0") : ""; break;
                        case "borders": v = c.Borders.LineStyle is int ? (
                                             ((int)c.Borders.LineStyle) == (int)Excel.XlLineStyle.xlLineStyleNone ? "0" : "1") : ""; break;
                        case "condfmt": v = c.FormatConditions.Count > 0 ? "1" : "0"; break;
                        default: v = ""; break;
                    }
                    // The cell's A1 address goes before the bar, which DiffRegion later splits
                    // back out.
                    FmtSnap[c.Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1] + "|" + attr] = v;
                    if (++n >= 60) break;
                }
                catch { }
            }
        }

        // 选区变化时：比对旧选区的快照与最新值
        static void DiffCurrentSelection(bool deep)
        {
            if (_snapAddr.Length == 0 /*首次还没建立快照*/) return;
            try
            {
                Excel.Application app = Globals.ThisAddIn.App;
                string sheetName = ActiveSheetName();
                // When the sheet has changed, the old snapshot is neither compared nor replaced
                // here.
                if (sheetName != _snapSheet) return; // 换表直接重扫
                Excel.Worksheet ws = app.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                // Comparison must run before the new selection is snapshotted, because
                // SnapshotSelection replaces the baseline being compared against.
                DiffRegion(ws, _snapAddr, deep);
                // 更新选区快照（新选区基准)
                try
                {
                    Excel.Range sel = app.Selection as Excel.Range;
                    if (sel != null)
                        SnapshotSelection(sel, sheetName, sel.Address[Type.Missing, Type.Missing,
                                          Excel.XlReferenceStyle.xlA1], Convert.ToInt64(sel.CountLarge));
                }
                catch { }
            }
            catch { }
        }

        // 比对给定区域的属性与快照，合并为区域格式事件发出
        static void DiffRegion(Excel.Worksheet ws, string address, bool deep)
        {
            try
            {
                Excel.Range tgt = ws.Range[address];
                if (tgt == null) return;
                Dictionary<string, string> cur = new Dictionary<string, string>();
                SnapRegionInto(tgt, cur, deep);
                Dictionary<string, List<string>> reasons = new Dictionary<string, List<string>>();
                HashSet<string> allKeys = new HashSet<string>(FmtSnap.Keys);
                allKeys.UnionWith(cur.Keys);

                foreach (string key in allKeys)
                {
                    // Without deep, only region-level keys ("R|attr") are compared and per-cell
                    // keys are skipped.
                    if (!deep && (key.IndexOf('|') <= 0 || key[0] != 'R')) continue;
                    // A key present on only one side compares against an empty string, so an
                    // attribute that appears or disappears counts as a change.
                    string o; string vOld = FmtSnap.TryGetValue(key, out o) ? o : "";
                    string n; string vNew = cur.TryGetValue(key, out n) ? n : "";
                    if (vOld == vNew) continue;
                    int bar = key.IndexOf('|');
                    string attr = bar > 0 ? key.Substring(bar + 1) : key;
                    string adr = bar > 0 ? key.Substring(0, bar) : key;
                    // Region-level keys are reported under the full region address.
                    if (adr == "R") adr = address;
                    List<string> addrs;
                    if (!reasons.TryGetValue(attr, out addrs)) reasons[attr] = addrs = new List<string>();
                    addrs.Add(adr);
                }

                foreach (KeyValuePair<string, List<string>> kv in reasons)
                {
                    List<string> addrs = kv.Value;
                    // More than five changed locations collapse to the region address plus a
                    // count. For example, seven cells with changed bold give the address followed
                    // by "（7处）". Five or fewer are listed, joined by "、".
                    string area = (addrs.Count > 5) ? address + "（" + addrs.Count + "处）" : string.Join("、", addrs);
                    // The reported value is the current value at the first changed location, with
                    // the region address mapped back to its "R" key.
                    string curKey = (addrs[0] == address ? "R" : addrs[0]) + "|" + kv.Key;
                    string v; string curVal = cur.TryGetValue(curKey, out v) ? v : "";
                    PostEventAsync("{\"type\":\"fmt\",\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) +
                              ",\"sheet\":" + JsonStr(ActiveSheetName()) +
                              ",\"attr\":" + JsonStr(kv.Key) +
                              ",\"area\":" + JsonStr(area) +
                              ",\"value\":" + JsonStr(curVal) + "}");
                    // Set after each event is posted, so it holds the time of the most recent
                    // format event.
                    _lastFmtAt = DateTime.Now;
                }
            }
            catch { } // 格式比对失败不影响主流程
        }
    }
}
