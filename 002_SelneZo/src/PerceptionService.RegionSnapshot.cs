/*
 * Records an Excel range's formatting and row/column layout as string entries in a caller-supplied
 * dictionary, each keyed by a prefix, a '|' and an attribute name. SnapRegionInto drives it: for
 * ranges of at most 200 cells it asks SnapInto for each style attribute, then records height or
 * width and hidden state for up to 50 rows and 50 columns. SnapInto tries one whole-range read
 * stored under an "R|" key and falls back to per-cell keys only when that read yields null and
 * deep is set. Same-named keys are overwritten, and failures are swallowed, leaving a partial
 * snapshot.
 */
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    internal static partial class PerceptionService
    {
        // 区域样式（含 R|attr）与行/列 的逐项快照
        private static void SnapRegionInto(Excel.Range r, Dictionary<string, string> now, bool deep)
        {
            // Any exception ends the whole snapshot, but entries already written to now stay.
            try
            {
                // Larger ranges get no style keys at all; their row and column entries below are
                // still recorded.
                if (r.Cells.Count <= 200)
                {
                    // Each lambda returns null when the whole-range value is not of the expected
                    // type, which is what sends SnapInto to the per-cell path.
                    SnapInto(r, now, "bold", () => r.Font.Bold is bool b ? (b ? "1" : "0") : null, deep);
                    SnapInto(r, now, "italic", () => r.Font.Italic is bool it ? (it ? "1" : "0") : null, deep);
                    SnapInto(r, now, "fontname", () => r.Font.Name as string, deep);
                    SnapInto(r, now, "fontsize", () => FontSizeOf(r.Font.Size), deep);
                    SnapInto(r, now, "fontcolor", () => ColorOf(r.Font.Color), deep);
                    SnapInto(r, now, "fill", () => ColorOf(r.Interior.Color), deep);
                    SnapInto(r, now, "numberfmt", () => r.NumberFormat as string, deep);
                    SnapInto(r, now, "merge", () => r.MergeCells is bool mb ? (mb ? "1" : "0") : null, deep);
                    SnapInto(r, now, "wrap", () => r.WrapText is bool wp ? (wp ? "1" : "0") : null, deep);
                    SnapInto(r, now, "halign", () => r.HorizontalAlignment is int hz ? AlignName(hz) : null, deep);
                    SnapInto(r, now, "valign", () => r.VerticalAlignment is int vz ? VAlignName(vz) : null, deep);
                    SnapInto(r, now, "strike", () => r.Font.Strikethrough is bool sk ? (sk ? "1" : "0") : null, deep);
                    // Any underline style other than none counts as "1".
                    SnapInto(r, now, "underline",
                        () => r.Font.Underline is int ul ? (ul == (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone ? "0" : "1") : null, deep);
                    SnapInto(r, now, "superscript",
                        () => r.Font.Superscript is bool ss ? (ss ? "1" : "0") : null, deep);
                    SnapInto(r, now, "subscript",
                        () => r.Font.Subscript is bool sb ? (sb ? "1" : "0") : null, deep);
                    SnapInto(r, now, "borders",
                        () => r.Borders.LineStyle is int le ? (le == (int)Excel.XlLineStyle.xlLineStyleNone ? "0" : "1") : null, deep);
                    // This read never yields null, so condfmt never reaches the per-cell path.
                    SnapInto(r, now, "condfmt",
                        () => r.FormatConditions.Count > 0 ? "1" : "0", deep);
                }
                int r0 = r.Row;
                // Example: a range starting at row 5 with 80 rows writes keys row5 through row54.
                int rn = r.Rows.Count > 50 ? 50 : r.Rows.Count;
                for (int i = 0; i < rn; i++)
                {
                    var row = r.Worksheet.Rows[r0 + i];
                    // Heights use at most one decimal, so 15 becomes "15" and 12.5 stays "12.5".
                    now["row" + (r0 + i) + "|h"] = row.RowHeight.ToString("0.#");
                    // Hidden counts as "0" whenever the value read is not a bool.
                    bool hid = false; if (row.Hidden is bool rhb) hid = rhb;
                    now["row" + (r0 + i) + "|hidden"] = hid ? "1" : "0";
                }
                int c0 = r.Column;
                int cn = r.Columns.Count > 50 ? 50 : r.Columns.Count;
                for (int i = 0; i < cn; i++)
                {
                    var col = r.Worksheet.Columns[c0 + i];
                    // Widths keep up to two decimals.
                    now["col" + (c0 + i) + "|w"] = col.ColumnWidth.ToString("0.##");
                    bool hid = false; if (col.Hidden is bool chb) hid = chb;
                    now["col" + (c0 + i) + "|hidden"] = hid ? "1" : "0";
                }
            }
            catch { }
        }

        // 区域样式一项：先整体读取；不一致且 deep 时逐格读取（至多 60 格）
        private static void SnapInto(Excel.Range r, Dictionary<string, string> now, string attr,
            System.Func<string> regionRead, bool deep = true)
        {
            try
            {
                // A non-null result means the attribute is uniform and one "R|" entry stands for
                // the whole range.
                var rv = regionRead();
                if (rv != null) { now["R|" + attr] = rv; return; }
            }
            catch { return; }
            // Without deep, a mixed attribute is simply absent from now.
            if (!deep) return;
            int cells = 0;
            // If enumerating the cells throws, the exception is not caught here and propagates to
            // SnapRegionInto's catch, ending the snapshot.
            foreach (Excel.Range cell in r.Cells)
            {
                try
                {
                    // Entries are keyed by the cell's own address, so they sit beside any "R|"
                    // entries rather than replacing them.
                    var key = cell.get_Address();
                    // Unreadable or unexpected values, and unknown attribute names, are stored as
                    // "".
                    string v = attr switch
                    {
                        "bold" => cell.Font.Bold is bool b ? (b ? "1" : "0") : "",
                        "italic" => cell.Font.Italic is bool b ? (b ? "1" : "0") : "",
                        "fontname" => cell.Font.Name as string ?? "",
                        "fontsize" => FontSizeOf(cell.Font.Size) ?? "",
                        "fontcolor" => ColorOf(cell.Font.Color) ?? "",
                        "fill" => ColorOf(cell.Interior.Color) ?? "",
                        "numberfmt" => cell.NumberFormat as string ?? "",
                        "merge" => cell.MergeCells is bool b ? (b ? "1" : "0") : "",
                        "wrap" => cell.WrapText is bool b ? (b ? "1" : "0") : "",
                        "halign" => cell.HorizontalAlignment is int h ? AlignName(h) : "",
                        "valign" => cell.VerticalAlignment is int vz ? VAlignName(vz) : "",
                        "strike" => cell.Font.Strikethrough is bool st ? (st ? "1" : "0") : "",
                        "underline" => cell.Font.Underline is int ulv ? (ulv == (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone ? "0" : "1") : "",
                        "superscript" => cell.Font.Superscript is bool ssc ? (ssc ? "1" : "0") : "",
                        "subscript" => cell.Font.Subscript is bool sbc ? (sbc ? "1" : "0") : "",
                        "borders" => cell.Borders.LineStyle is int ble ? (ble == (int)Excel.XlLineStyle.xlLineStyleNone ? "0" : "1") : "",
                        "condfmt" => cell.FormatConditions.Count > 0 ? "1" : "0",
                        _ => "",
                    };
                    now[key + "|" + attr] = v;
                    // Cells that threw before this point are not counted, so up to 60 successful
                    // writes are made, e.g. a 100-cell mixed range yields entries for its first 60
                    // cells.
                    if (++cells >= 60) break;
                }
                catch { }
            }
        }
    }
}
