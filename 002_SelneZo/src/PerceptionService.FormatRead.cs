using System;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Dratetra.Core;

namespace SelneZo
{
    /// <summary>
    /// Perception.Read：range_read + workbook_map 的 C# 实现，沿用同一契约。
    /// range_read：地址 / 维度 / 值预览 / 公式 / 校验列（=[a]*100%）更新检查 ——全走 COM
    ///（cells.Value2/Formula 为 1-基 object[r,c]，嵌套数组以 && 二维索引 arrv[j,i] 访问）。
    /// workbook_map：工作簿地图 / 工作表地图的"约定俗成"自动识别 + 触碰文件，场景区/指标区识别并落盘 sheet_map.json。
    ///</summary>
    internal static partial class PerceptionService
    {
        /// <summary>读目标区每格格式：底纹色名/默认色 + 字色名 + 加粗，有异常的格才成行（_fmt_snapshot 搬运）。</summary>
        internal static string ReadFormatSnapshot(string rangeAddr)
        {
            try
            {
                var app = Globals.ThisAddIn.App;
                var target = app.Range[rangeAddr, Type.Missing];
                if (target == null) return "执行失败：找不到选区 " + rangeAddr;
                var total = target.Cells.Count;
                // This is checked before any per-cell COM reads, so a 100x100 selection (10000
                // cells) is refused without touching a single cell.
                if (total > 5000) return "执行失败：格式读取上限 5000 格（当前 " + total + " 格），请缩小范围或分批读";
                var lines = new StringBuilder();
                var formattedCount = 0;
                var shown = 0;
                var rowCount = target.Rows.Count;
                var colCount = target.Columns.Count;
                // Cells[r, c] is 1-based and relative to the top-left of target, so the loops run
                // from 1 through the row and column counts.
                for (var r = 1; r <= rowCount; r++)
                {
                    for (var c = 1; c <= colCount; c++)
                    {
                        dynamic cell = target.Cells[r, c];
                        var fillName = ColorName((long)cell.Interior.Color, "无填充");
                        var fontColorName = cell.Font.Color is DBNull ? "默认字色" : ColorName((long)cell.Font.Color, "默认字色");
                        var bold = cell.Font.Bold is bool && (bool)cell.Font.Bold;
                        // A cell produces a line only if it has a fill, a non-default font colour,
                        // or bold; a cell with all three defaults is counted in neither formattedCount nor
                        // the list.
                        if (!(fillName == "无填充" && fontColorName == "默认字色" && !bold))
                        {
                            formattedCount++;
                            // At most 500 lines are written, which bounds the output size even
                            // when all 5000 cells are formatted.
                            if (shown < 500)
                            {
                                lines.Append(cell.Address);
                                lines.Append(" ");
                                lines.Append(fillName);
                                lines.Append("|");
                                lines.Append(fontColorName);
                                lines.Append("|");
                                lines.Append(bold ? "加粗" : "不加粗");
                                lines.Append("\n");
                                shown++;
                            }
                        }
                    }
                }
                // The "+" suffix and "only first 500" note appear only when formattedCount exceeds 500; formattedCount
                // keeps counting past the 500 listed lines, so the header reports the true total.
                var head = "格式清单（" + rangeAddr + " 共 " + total + " 格，有格式 " + formattedCount + (formattedCount > 500 ? ("+，仅示前 " + 500) : "") + " 格）";
                return formattedCount == 0 ? (head + "\n（全部为默认格式）") : (head + "\n" + lines.ToString().TrimEnd('\n'));
            }
            catch (Exception ex)
            {
                ThisAddIn.SafeLog("PERCEPTION format read FAIL " + ex.GetType().Name + ": " + ex.Message);
                // On any failure the result is an empty string, not an "执行失败" message, so callers
                // must treat "" as a failure.
                return "";
            }
        }

        /// <summary>区域小懂预览：行/列受限地扫前若干行列，嵌套越进维度越低（_build_preview 搬运）。</summary>
        private static string BuildPreview(Range target, long count, int maxRows = 6, int maxCols = 4)
        {
            if (count > 100000L) return "（区域过大，仅记录地址）";
            return BuildPreviewWindow(target, maxRows, maxCols, (long)maxRows * maxCols, false);
        }

        /// <summary>工作簿地图专属预览：较大窗口（行不限 × 30 列 / 2 万格）——目的是让工作簿小懂
        /// 看到【成块的指标区】，而不只是表头角落一条横线。上限 2 万格
        /// 防止扫描巨型空表。</summary>
        private static string BuildPreview(Range target)
        {
            // With no row limit, the 20000-cell budget is the only bound; at 30 columns that
            // allows about 666 rows.
            return BuildPreviewWindow(target, int.MaxValue, 30, 20000L, true);
        }

    }
}
