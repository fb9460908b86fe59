/*
 * Keeps an in-memory list of operations performed in this session and appends each one as a JSON
 * line to a per-day file under the local application data folder. The first Record call sets the
 * file path and replays today's earlier lines into the list before adding its own entry. Summary
 * and HabitsSummary read the same list under the same lock to build the numbered history and the
 * top-five frequency text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SelneZo
{
    /// <summary>
    /// OperationLedger — session log for the AI panel's retrospective summary
    /// 「功能 + 范围 + 行为 + 结果」.
    /// </summary>
    internal static class OperationLedger
    {
        /// <summary>
        /// One ledger row; every field is plain text, and Time is stored already formatted and
        /// never parsed back.
        /// </summary>
        private sealed class Entry
        {
            public string Time;
            public string Action = "";
            public string Feature = "";
            public string Range = "";
            public string Arg = "";
            public string Result = "";
        }

        /// <summary>
        /// Guarded by _lock; LoadToday has no lock of its own and is only reached from inside
        /// Record's lock.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>();
        private static readonly object _lock = new object();
        /// <summary>
        /// Stays empty until the first Record sets it; the date in the file name is fixed at that
        /// moment, so a session running past midnight keeps writing the first day's file.
        /// </summary>
        private static string _logPath = "";

        internal static void Record(string action, string feature, string range, string arg, string result)
        {
            lock (_lock)
            {
                Entry e = new Entry
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Action = action,
                    Feature = feature ?? "",
                    Range = range ?? "",
                    Arg = arg ?? "",
                    Result = (result ?? "").Length <= 80 ? (result ?? "") : (result ?? "").Substring(0, 80)
                };
                _entries.Add(e);
                // Failures are logged, not thrown, and the entry stays in memory either way; if
                // setup fails before _logPath is assigned, the next call tries the setup again.
                try
                {
                    if (_logPath.Length == 0)
                    {
                        string dir = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "DratetraOffice", "ledger");
                        Directory.CreateDirectory(dir);
                        _logPath = Path.Combine(dir, "session-" + DateTime.Now.ToString("yyyyMMdd") + ".jsonl");
                        // Taking the new entry out before the replay and adding it back afterwards
                        // puts today's earlier lines first, so Summary numbers entries in time
                        // order.
                        _entries.Remove(e);
                        LoadToday(_logPath);   // replay today's earlier entries
                        _entries.Add(e);
                    }
                    string line = "{\"t\":\"" + Esc(e.Time) + "\",\"action\":\"" + Esc(e.Action)
                                + "\",\"feature\":\"" + Esc(e.Feature) + "\",\"range\":\"" + Esc(e.Range)
                                + "\",\"arg\":\"" + Esc(e.Arg) + "\",\"result\":\"" + Esc(e.Result) + "\"}\n";
                    File.AppendAllText(_logPath, line, Encoding.UTF8);
                }
                catch (Exception ex) { ThisAddIn.SafeLog("LEDGER write FAIL " + ex.GetType().Name + ": " + ex.Message); }
            }
        }

        private static string Esc(string s)
        {
            // Backslashes are doubled first so the escapes added afterwards are not doubled again:
            // a"b becomes a\"b, CR is dropped and LF becomes the two characters \n, which keeps
            // each record on one line.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        // Replays today's earlier lines from the session file.
        private static void LoadToday(string path)
        {
            try
            {
                if (!File.Exists(path)) return;
                // Blank lines and lines the pattern does not match are skipped; captured values
                // are stored as they appear in the file, still in escaped form.
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.Trim().Length == 0) continue;
                    Match m = Regex.Match(line, "\"t\":\"([^\"]*)\".*?\"action\":\"([^\"]*)\".*?\"feature\":\"([^\"]*)\".*?\"range\":\"([^\"]*)\".*?\"arg\":\"([^\"]*)\".*?\"result\":\"([^\"]*)\"");
                    if (!m.Success) continue;
                    _entries.Add(new Entry
                    {
                        Time = m.Groups[1].Value,
                        Action = m.Groups[2].Value,
                        Feature = m.Groups[3].Value,
                        Range = m.Groups[4].Value,
                        Arg = m.Groups[5].Value,
                        Result = m.Groups[6].Value
                    });
                }
            }
            catch (Exception ex) { ThisAddIn.SafeLog("LEDGER load FAIL " + ex.GetType().Name + ": " + ex.Message); }
        }

        internal static string Summary()
        {
            lock (_lock)
            {
                if (_entries.Count == 0)
                    return "操作账本：（本会话还没有执行过操作）";
                var b = new StringBuilder();
                // Only the last 50 entries are listed, but each keeps its position in the whole
                // list: with 73 entries, start is 23 and the lines are numbered 24 to 73.
                int start = Math.Max(0, _entries.Count - 50);
                b.Append("操作账本（本会话已执行 ").Append(_entries.Count).Append(" 次操作")
                 .Append(_entries.Count > 50 ? "，仅示最近 " + 50 + " 次" : "")
                 .Append("）：");
                for (int i = start; i < _entries.Count; i++)
                {
                    Entry e = _entries[i];
                    b.Append('\n').Append(i + 1).Append(". ").Append(Describe(e));
                }
                return b.ToString();
            }
        }

        private static string Describe(Entry e)
        {
            // "fmt", "write_value" and "clear" get their own wording; any other action, "feature"
            // included, shows the feature name plus Arg in parentheses when Arg is not empty.
            string what = e.Action == "fmt" ? "格式标注（" + e.Feature + " " + e.Arg + "）"
                        : e.Action == "write_value" ? "写入「" + e.Arg + "」"
                        : e.Action == "clear" ? "清空"
                        : "功能「" + e.Feature + "」" + (e.Arg.Length > 0 ? "（" + e.Arg + "）" : "");
            return e.Time + " " + what + " → " + e.Range + "｜结果：" + e.Result;
        }

        // 习惯画像：当前装配的方 + 本会话功能频率。
        internal static string HabitsSummary()
        {
            var b = new StringBuilder();
            try
            {
                // Each subfolder name of the modules folder counts as one installed module; if
                // anything throws, a read-failure marker is written instead.
                string dir = MallFormV2.ModulesDir;
                string[] mods = System.IO.Directory.Exists(dir)
                    ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
                        System.Linq.Enumerable.Select(
                            System.IO.Directory.GetDirectories(dir), System.IO.Path.GetFileName),
                        n => !string.IsNullOrEmpty(n)))
                    : new string[0];
                b.Append("已装配方：").Append(mods.Length > 0 ? string.Join("、", mods) : "（无）");
            }
            catch { b.Append("已装配方：（读取失败）"); }

            lock (_lock)
            {
                if (_entries.Count > 0)
                {
                    // 所有操作类型都计入高频
                    var top = System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Take(
                            System.Linq.Enumerable.OrderByDescending(
                                System.Linq.Enumerable.GroupBy(_entries,
                                    e => e.Action == "feature" ? e.Feature : e.Action),
                                g => g.Count()),
                            5),
                        g => g.Key + "×" + g.Count());
                    b.Append("；本会话高频操作：").Append(string.Join("、", top));
                }
            }
            return b.ToString();
        }
    }
}
