/*
 * These helpers read and write Excel cell formatting for the perception layer. They name colours
 * against a shared Palette and resolve colour text back to BGR values. They also name alignment
 * codes and classify a clear by comparing FmtSnap snapshots with the range's current format.
 * CheckStruct compares the active sheet's used-range size with the size stored per sheet in
 * StructSnap and posts a struct event through PostEventAsync. The first call for a sheet only
 * stores the baseline, so later calls report growth or shrinkage relative to it.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Windows.Forms;

namespace SelneZo
{
    internal static partial class PerceptionService
    {
        /// <summary>
        /// 判断清除操作的类型：原先无格式返回 "empty"；
        /// 仍残留格式返回 "clear-contents"，否则返回 "clear-all"。
        /// </summary>
        private static string ClearKind(Microsoft.Office.Interop.Excel.Range target, string address)
        {
            // Any COM or cast failure falls back to "empty", the same answer as having no earlier
            // format.
            try
            {
                bool hadFormat = false;
                // Snapshot keys are "address|kind". The per-address entry wins, and "R|kind" is
                // the fallback when that address has none.
                foreach (string kind in new[] { "bold", "italic", "fontcolor", "fill", "numberfmt" })
                {
                    string prev = "";
                    string snap;
                    if (FmtSnap.TryGetValue(address + "|" + kind, out snap))
                        prev = snap;
                    else if (FmtSnap.TryGetValue("R|" + kind, out snap))
                        prev = snap;

                    // Default values such as 0, none, white, General and a black font colour count
                    // as "no format", so only a real earlier format sets hadFormat.
                    if (prev.Length > 0 && prev != "0" && prev != "none" && prev != "无" && prev != "白色" && prev != "General"
                        && !(kind == "fontcolor" && prev == ColorName(0)))
                    {
                        hadFormat = true;
                        break;
                    }
                }
                // "empty" means none of the five kinds held a non-default earlier value, so
                // clearing an unformatted cell is reported separately.
                if (!hadFormat) return "empty";

                bool stillFormatted = false;
                // The pattern match treats any result that is not a boolean true as not bold. Each
                // later check runs only while nothing has been found yet.
                object bold = target.Font.Bold;
                if (bold is bool isBold && isBold)
                    stillFormatted = true;
                if (!stillFormatted)
                {
                    object italic = target.Font.Italic;
                    if (italic is bool isItalic && isItalic)
                        stillFormatted = true;
                }
                if (!stillFormatted)
                {
                    var fill = ColorValue(target.Interior.Color);
                    // -1 is ColorValue's failure result, -4142 is the value ColorName names as no
                    // colour, and 16777215 is 0xFFFFFF white. Any other fill counts as remaining
                    // format.
                    if (fill != -1 && fill != -4142 && fill != 16777215)
                        stillFormatted = true;
                }
                if (!stillFormatted)
                {
                    // NumberFormat is read with "as string", so a non-string result counts as not
                    // formatted.
                    string numberFormat = target.NumberFormat as string;
                    if (numberFormat != null && numberFormat != "General")
                        stillFormatted = true;
                }
                // For example, if a snapshot held a fill colour and the cell is now white, not
                // bold, not italic and General, the result is "clear-all". Any surviving format
                // gives "clear-contents".
                return stillFormatted ? "clear-contents" : "clear-all";
            }
            catch
            {
                return "empty";
            }
        }

        /// <summary>反查命中的颜色名</summary>
        private static string ColorName(double c)
        {
            // -4142 is handled before the byte split because its bytes would otherwise be matched
            // as a colour.
            if (c == -4142) return "无";
            // 32-bit BGR：r = low byte / g = mid byte / b = high byte
            int r = (int)c & 0xFF;
            // For c = 255, r = 255 and g = b = 0.
            int g = ((int)c >> 8) & 0xFF;
            int b = ((int)c >> 16) & 0xFF;

            // 最近邻匹配（避免红色字体被判成橙色）
            string best = null;
            long bestDist = long.MaxValue;
            foreach (var (name, pr, pg, pb) in Palette)
            {
                // The squared distance is computed in long. The strict "<" keeps the first Palette
                // entry on ties.
                long dist = (long)(r - pr) * (r - pr) + (g - pg) * (g - pg) + (b - pb) * (b - pb);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = name;
                }
            }

            // 如果最近距离过大（distance^2 > 5000 ≈ ~70 的 RGB 差），返回十六进制值
            if (bestDist > 5000)
                return ((int)c).ToString("X6");
            // Reaching this line means the nearest entry is within a squared distance of 5000.
            // Otherwise the raw value is returned as six hex digits, in the value's own
            // blue-green-red byte order.
            return best;
        }

        /// <summary>
        /// 颜色名 → BGR 数值解析（VBA / Excel 颜色编码）。
        /// 支持：
        ///   - 中文颜色名："蓝"、"粉"、"玫红"、"青"
        ///   - hex 编码：rrggbb（HTML 兼容）
        ///   - 英文名：red/yellow/green/blue/orange/white/black/gray/purple/pink
        /// 失败返回 false（让调用方告诉模型"未知颜色，请用 red/blue/pink"）。
        /// </summary>
        internal static bool TryResolveColor(string input, out long bgr)
        {
            // bgr is preset to 0xFFFFFF, so every false return leaves it at white.
            bgr = 0xFFFFFF; // 默认白
            if (string.IsNullOrEmpty(input)) return false;

            // 1. hex 直读（6 位十六进制 rrggbb -> 转 BGR）
            var hex = input.Trim().TrimStart('#');
            // Hex is tried before names, so any six-digit hex text is read as a colour. For
            // example, "#FF0000" gives R=255, G=0, B=0 and bgr=0x0000FF.
            if (hex.Length == 6 && long.TryParse(hex, NumberStyles.HexNumber, null, out var hv))
            {
                int R = (int)((hv >> 16) & 0xFF);
                int G = (int)((hv >> 8) & 0xFF);
                int B = (int)(hv & 0xFF);
                bgr = (long)((B << 16) | (G << 8) | R); // 转 BGR
                return true;
            }

            // 2. 中文颜色名 / 英文名匹配 Palette
            foreach (var (name, pr, pg, pb) in Palette)
            {
                // This accepts the stripped text, the trimmed input, or a Palette name without its
                // trailing "色", so a short form matches an entry that has the suffix. The first
                // hit wins.
                if (name == hex || name == input.Trim() ||
                    (name.EndsWith("色") && name.Substring(0, name.Length - 1) == hex))
                {
                    // Palette stores r, g, b, which are packed with red in the low byte, matching
                    // ColorName's unpacking.
                    bgr = (long)((pb << 16) | (pg << 8) | pr);
                    return true;
                }
            }

            // 3. 英文颜色名兜底（模型常用英文如 red/blue/green/orange）
            switch (hex.ToLowerInvariant())
            {
                case "red": bgr = 0x0000FF; return true;          // BGR of 255,0,0
                case "yellow": bgr = 0x00FFFF; return true;       // 255,255,0
                case "green": bgr = 0x50B000; return true;        // 0,176,80
                case "blue": bgr = 0xC07000; return true;         // 0,112,192
                case "orange": bgr = 0x0099FF; return true;       // 255,153,0
                case "white": bgr = 0xFFFFFF; return true;        // 255,255,255
                case "black": bgr = 0x000000; return true;        // 0,0,0
                case "gray": case "grey": bgr = 0x808080; return true; // 128,128,128
                case "purple": bgr = 0xA03070; return true;       // 112,48,160
                case "pink": bgr = 0xCBC0FF; return true;         // 255,192,203
            }

            // bgr stays at white here.
            return false;
        }

        private static string ColorOf(object v)
        {
            // Non-numeric input makes Convert.ToInt64 throw, which yields null rather than a name.
            try { return ColorName(Convert.ToInt64(v)); } catch { return null; }
        }

        private static string FontSizeOf(object v)
        {
            try
            {
                double d = Convert.ToDouble(v);
                // "0.#" drops a zero fraction, so 12.0 becomes "12" and 10.5 stays "10.5".
                return d.ToString("0.#");
            }
            catch { return null; }
        }

        private static long ColorValue(object v)
        {
            // -1 is the failure value that ClearKind screens out of its fill check.
            try { return Convert.ToInt64(v); } catch { return -1; }
        }

        private static string AlignName(int v)
        {
            // Codes not listed fall through to their number text.
            switch (v)
            {
                case -4108: return "居中";
                case -4131: return "左对齐";
                case -4152: return "右对齐";
                case 1: return "常规";
                case -4130: return "两端对齐";
                case -4117: return "分散对齐";
                case 7: return "跨列居中";
                case 5: return "填充";
                default: return v.ToString();
            }
        }

        private static string VAlignName(int v)
        {
            // -4108 here gives the vertical-centre name, although AlignName maps the same code to
            // horizontal centre.
            switch (v)
            {
                case -4160: return "顶端对齐";
                case -4107: return "底端对齐";
                case -4108: return "垂直居中";
                case -4130: return "两端对齐";
                case -4117: return "分散对齐";
                default: return v.ToString();
            }
        }

        private static void CheckStruct(string sheetName)
        {
            try
            {
                // An empty name returns without touching StructSnap.
                if (string.IsNullOrEmpty(sheetName)) return;
                // The size is measured on the active sheet but stored under the sheetName
                // argument.
                dynamic sheet = Globals.ThisAddIn.App.ActiveSheet;
                if (sheet == null) return;
                dynamic used = sheet.UsedRange;
                if (used == null) return;
                long rows = (long)used.Rows.Count;
                long cols = (long)used.Columns.Count;

                long[] prev;
                // The first call for a sheet only records its size below.
                if (StructSnap.TryGetValue(sheetName, out prev))
                {
                    if (prev[0] != rows || prev[1] != cols)
                    {
                        long dr = rows - prev[0];
                        long dc = cols - prev[1];

                        // Filter: ignore huge deltas (>1000) and small drag-fill deltas right after a format edit
                        bool isStructural = Math.Abs(dr) <= 1000 && !(Math.Abs(dc) > 1000);
                        // For example, dr = 1 and dc = 0 one second after a format edit counts as
                        // drag fill and posts nothing. The same delta three seconds later posts an
                        // event.
                        bool isDragFill = (Math.Abs(dr) <= 2 && Math.Abs(dc) <= 2) && (DateTime.Now - _lastFmtAt).TotalSeconds < 2;

                        if (isStructural && !isDragFill)
                        {
                            // String fields go through JsonStr, and the deltas are written as
                            // signed plain numbers.
                            PostEventAsync("{" + "\"type\":\"struct\"," +
                                "\"ts\":" + JsonStr(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")) + "," +
                                "\"sheet\":" + JsonStr(sheetName) + "," +
                                "\"rows_delta\":" + dr.ToString() + "," +
                                "\"cols_delta\":" + dc.ToString() + "}");
                        }
                    }
                }
                // The baseline is updated after every successful read, even when the event was
                // filtered, so the next delta is measured from this size.
                StructSnap[sheetName] = new[] { rows, cols };
            }
            catch { }
        }
    }
}
