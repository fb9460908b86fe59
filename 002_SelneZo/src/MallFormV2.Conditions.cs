/*
 * Applies a formatting feature only to the data rows of a range that satisfy a parsed condition,
 * and supplies helpers for reading ranges and parsing arguments. Range values are read in one COM
 * call and normalised into a zero-based object[,], which both the condition mask and the
 * key-column read index into. The argument helpers turn column letters into indices and decide
 * whether the first row is a header. Read and parse failures surface as FormatException, which
 * RunFmtByCondition catches and reports through push as an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Dratetra.Core.Algorithms;
using Dratetra.Core.Common;
using Dratetra.Core.Recipe;
using Excel = Microsoft.Office.Interop.Excel;

namespace SelneZo
{
    public sealed partial class MallFormV2 : Form
    {
        /// <summary>
        /// Builds a per-data-row match mask, runs RunFmt on each matching row separately, then
        /// writes one ledger entry and one summary message through push.
        /// </summary>
        private static void RunFmtByCondition(Excel.Range target, string range, string feature, string arg,
            string condition, Action<string, string> push)
        {
            try
            {
                // Parse may throw FormatException, which is handled by the catch at the end of
                // this method.
                ConditionSpec spec = ConditionSpec.Parse(condition);
                bool[] mask = ConditionSpec.RowMatchMask(ReadRangeValues(target), spec);
                // An empty mask means there are no data rows below the header, which is reported
                // as an error rather than as "no matches".
                if (mask.Length == 0)
                {
                    push($"执行失败：{range} 无数据行（首行按表头跳过），无法按条件匹配", "error");
                    return;
                }
                int matched = 0;
                string lastMsg = "";
                for (int r = 0; r < mask.Length; r++)
                {
                    if (!mask[r]) continue;
                    // mask 基于表头跳过后的“数据行序号”；映射回工作表行：序号 0 = 表头下一行 = target.Rows(2)
                    Excel.Range cell = target.Rows[r + 2];
                    dynamic single = RunFmt(cell, feature, arg);
                    // The first failing row stops the loop, so rows already formatted stay changed
                    // and no ledger entry is written.
                    if (single.Status == FeatureStatus.Error)
                    {
                        push($"执行失败：{(string)single.Message}", "error");
                        return;
                    }
                    matched++;
                    // Only the last row's message is kept for the ledger entry and the summary.
                    lastMsg = (string)single.Message;
                }
                OperationLedger.Record("fmt", feature, range, arg,
                    $"条件匹配 {matched} 行" + (matched > 0 ? "：" + lastMsg : "")); // 仅一条台账(避免 N 条噪音刷爆网页期数)
                push(matched == 0
                    ? $"已按条件检查 {mask.Length} 行，无匹配行，未做任何修改"
                    : $"已按条件匹配 {matched} 行，为 {range} 逐行{lastMsg}", "ok");
            }
            catch (FormatException fe)
            {
                // Only FormatException is handled here; any other exception propagates to the
                // caller.
                push($"执行失败：{fe.Message}", "error");
            }
        }

        // 读写 Range.Value2 的双向转换工具(用 2D object[rows,cols] 批量读写,
        // 避免逐格 COM 调用;数据区通常 5-10 列 × 30-800 行)
        private static object[,] ReadRangeValues(Excel.Range target)
        {
            return ReadRangeArray(target, r => r.Value2);
        }

        private static object[,] ReadRangeArray(Excel.Range target, Func<Excel.Range, object?> read)
        {
            try
            {
                object? v = read(target);
                // A null value still yields an array sized to the range, so callers can index rows
                // and columns without a null check.
                if (v == null) return new object[target.Rows.Count, target.Columns.Count];
                var arr = v as System.Array;
                if (arr != null && arr.Rank == 2)
                {
                    if (arr.GetLowerBound(0) == 0 && arr.GetLowerBound(1) == 0)
                    {
                        // A zero-based object[,] is returned as is, without copying.
                        if (v is object[,] raw) return raw;
                    }

                    // Non-zero lower bounds, such as the 1-based arrays Excel returns, are shifted
                    // so that element (1,1) lands at [0,0].
                    int lower0 = arr.GetLowerBound(0);
                    int lower1 = arr.GetLowerBound(1);
                    int rows = arr.GetLength(0);
                    int cols = arr.GetLength(1);
                    object[,] values = new object[rows, cols];
                    for (int row = 0; row < rows; row++)
                    for (int col = 0; col < cols; col++)
                        values[row, col] = arr.GetValue(lower0 + row, lower1 + col);
                    return values;
                }

                // A single cell returns a scalar, which is wrapped as a 1×1 array.
                return new object[,] { { v } };
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Converting to FormatException lets the caller's catch report the problem to the
                // user.
                throw new FormatException("该区域无法整体读取（多区域选区不支持结构操作），请框选连续区域再执行");
            }
        }

        // 从选区中指定列（0-based）读出 key 列的全部单元格值（含表头行）
        private static List<object?> ReadKeyColumnValues(Excel.Range target, int keyIdx)
        {
            var keyVals = new List<object?>();
            try
            {
                // If keyIdx is beyond the last column, the exception is logged and the list keeps
                // only the rows read before it.
                dynamic raw = ReadRangeValues(target);
                for (int r = 0; r < raw.GetLength(0); r++)
                    keyVals.Add(raw[r, keyIdx]);
            }
            catch (Exception ex) { ThisAddIn.SafeLog($"SORT keycol read FAIL {ex.GetType().Name}: {ex.Message}"); }
            return keyVals;
        }

        // 解析 has_header：传 true/false 字面值则用之；否则自动识别（与 CSV 侧同启发式）
        private static bool ResolveHasHeader(string raw, List<object?> keyValues)
        {
            // A null or unrecognised value falls through to auto detection.
            string v = (raw ?? "").Trim().ToLowerInvariant();
            if (v == "true" || v == "1") return true;
            if (v == "false" || v == "0") return false;
            // auto
            if (keyValues.Count == 0) return false;
            List<object?> rest = new List<object?>();
            // Compares the first value with at most the next ten, at indices 1 to 10.
            for (int r = 1; r <= 10 && r < keyValues.Count; r++) rest.Add(keyValues[r]);
            return SortHeuristics.LooksLikeHeader(keyValues[0], rest);
        }

        // 参数解析辅助 —— 把 A/B/AA/BC 这种 Excel 列字母转 0-based 列号
        // 例 "A" → 0, "Z" → 25, "AA" → 26, "BC" → 54；非法字符抛 FormatException
        private static int ColLetterToIndex(string letter)
        {
            // Two letters cap the result at ZZ, which maps to 26×26+26−1 = 701.
            if (letter.Length == 0 || letter.Length > 2)
                throw new FormatException($"列字母「{letter}」非法（应为 A-ZZ 列字母）");
            int n = 0;
            foreach (var c in letter)
            {
                // Lowercase letters are rejected here; ParseColLetters upper-cases its input
                // before calling.
                if (c < 'A' || c > 'Z')
                    throw new FormatException($"列字母「{letter}」非法（应为 A-ZZ 列字母）");
                // For example, "BC" gives n = 2, then 2×26+3 = 55, and the method returns 54.
                n = n * 26 + (c - 'A' + 1);
            }
            return n - 1; // 0-based
        }

        // cols 参数解析辅助 —— "[A, B]" / "[A,B]" / "[ A , B ]" 都行
        // 返回 1-based 列号列表
        private static List<int> ParseColLetters(string rawArray)
        {
            var result = new List<int>();
            string trimmed = (rawArray ?? "").Trim();
            // 去掉外层方括号
            if (trimmed.Length >= 2 && trimmed[0] == '[' && trimmed[trimmed.Length - 1] == ']')
                trimmed = trimmed.Substring(1, trimmed.Length - 2);
            // 按逗号切分
            foreach (var segRaw in trimmed.Split(','))
            {
                // Surrounding quotes are dropped, so "a" in quotes becomes A.
                string seg = segRaw.Trim().Trim('"').ToUpperInvariant();
                // Empty segments are skipped, so "[]" or a trailing comma adds no entry.
                if (seg.Length == 0) continue;
                // For example, "[A, C]" yields [1, 3].
                result.Add(ColLetterToIndex(seg) + 1); // 转 1-based
            }
            return result;
        }
    }
}
