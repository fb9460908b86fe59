/*
 * Appends chat and behaviour records as JSON lines to per-day files in a log directory, and hands
 * out per-day message and event sequence numbers plus round ids. Recorders whose directories
 * normalise to the same key share one State object from a static dictionary. All their work runs
 * under one static lock. Each successful append rewrites a state file, merging its counters with
 * the on-disk ones by maximum. The local date is checked before every increment, and a new day
 * resets the counters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dratetra.Core.Services;

/// <summary>L0 正式分: 在本地独立记录用户与精灵的单轮聊天与行为，
/// 与明细区分。客户端自增 msg_seq / evt_seq 与 round_id。
/// 同一日志目录的计数状态在进程内共享，并落盘到状态文件。</summary>
public sealed class L0ChatRecorder
{
    private const string StateFile = "l0-seq-state.json";

    /// <summary>
    /// A single lock covers every directory, so all recorders in the process serialise against each
    /// other.
    /// </summary>
    private static readonly object Sync = new object();
    private static readonly Dictionary<string, State> States = new Dictionary<string, State>(StringComparer.OrdinalIgnoreCase);

    private readonly string _dir;
    private readonly State _state;

    public L0ChatRecorder(string? logsDir = null)
    {
        _dir = logsDir ?? DefaultLogsDir();
        lock (Sync)
        {
            var key = NormalizeKey(_dir);
            // Only the first recorder for a directory loads counters from disk; later instances
            // reuse the cached State.
            if (!States.TryGetValue(key, out var state))
            {
                state = LoadState(_dir);
                States[key] = state;
            }
            _state = state;
        }
        // A failure here is swallowed because Append creates the directory again before each
        // write.
        try { Directory.CreateDirectory(_dir); } catch { }
    }

    public static string DefaultLogsDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DratetraOffice", "logs");

    /// <summary>在开始一轮新时调用，生成新 round_id。</summary>
    public string NewUserRound()
    {
        lock (Sync)
        {
            // RoundDaySeq is neither loaded nor persisted, so a new process numbers rounds from 1
            // again. The third round of a day ends in "_0003". The id's timestamp is UTC, while
            // the day roll uses the local date.
            RollIfNewDay();
            _state.RoundDaySeq++;
            _state.RoundId = "r" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "_" + _state.RoundDaySeq.ToString("D4");
            return _state.RoundId;
        }
    }

    /// <summary>完成一轮时重置，下一次新建轮次。</summary>
    public void ResetRound()
    {
        // Until NewUserRound runs again, chat and behaviour records carry an empty round_id.
        lock (Sync) { _state.RoundId = ""; }
    }

    /// <summary>追加一条聊天记录，返回 msg_seq。</summary>
    public long AppendChat(string kind, string query, string answer, string status, string conv, string installId)
    {
        lock (Sync)
        {
            RollIfNewDay();
            // The counter advances before the write, so a failed write still uses up the returned
            // number.
            _state.Msg++;
            long seq = _state.Msg;
            var line = "{"
                + "\"t\":\"ai_chat\""
                + ",\"ts\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\""
                + ",\"conv\":\"" + JsonLite.Esc(conv) + "\""
                + ",\"kind\":\"" + JsonLite.Esc(kind) + "\""
                + ",\"query\":\"" + JsonLite.Esc(query) + "\""
                + ",\"answer\":\"" + JsonLite.Esc(answer) + "\""
                + ",\"status\":\"" + JsonLite.Esc(status) + "\""
                + ",\"install_id\":\"" + JsonLite.Esc(installId) + "\""
                + ",\"round_id\":\"" + JsonLite.Esc(_state.RoundId) + "\""
                + ",\"msg_seq\":" + seq
                + "}\n";
            // Chat lines go to "ai-chat-" plus the local yyyyMMdd date plus ".jsonl".
            Append("ai-chat-", line);
            return seq;
        }
    }

    /// <summary>追加一条行为记录，返回 evt_seq。</summary>
    public long AppendBehavior(string eventJson, string installId)
    {
        lock (Sync)
        {
            RollIfNewDay();
            _state.Evt++;
            long seq = _state.Evt;
            try
            {
                var trimmed = (eventJson ?? "").TrimEnd();
                // Input that doesn't end in "}" is not recorded, but its evt_seq is still consumed
                // and returned.
                if (!trimmed.EndsWith("}", StringComparison.Ordinal)) return seq;
                // The closing brace is dropped so fields can be appended: {"a":1} becomes
                // {"a":1,"t":"behavior","recv_ts":...,"evt_seq":N}.
                var sb = new StringBuilder(trimmed.Substring(0, trimmed.Length - 1));
                // Each field is added only when its quoted key name doesn't already occur anywhere
                // in the text, so values the caller supplied are kept.
                if (!trimmed.Contains("\"t\"")) sb.Append(",\"t\":\"behavior\"");
                sb.Append(",\"recv_ts\":\"").Append(DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")).Append('"');
                if (!trimmed.Contains("\"install_id\"")) sb.Append(",\"install_id\":\"").Append(JsonLite.Esc(installId)).Append('"');
                if (!trimmed.Contains("\"round_id\"")) sb.Append(",\"round_id\":\"").Append(JsonLite.Esc(_state.RoundId)).Append('"');
                if (!trimmed.Contains("\"evt_seq\"")) sb.Append(",\"evt_seq\":").Append(seq);
                sb.Append("}\n");
                Append("behavior-", sb.ToString());
            }
            catch { }
            return seq;
        }
    }

    private void Append(string prefix, string line)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            File.AppendAllText(Path.Combine(_dir, prefix + DateTime.Now.ToString("yyyyMMdd") + ".jsonl"), line);
            // Counters are persisted only after the line itself was appended without error.
            PersistState();
        }
        catch { /* 本地记录失败不影响编辑 */ }
    }

    private void RollIfNewDay()
    {
        var d = DateTime.Now.ToString("yyyyMMdd");
        if (_state.Date == d) return;
        _state.Date = d; _state.Msg = 0; _state.Evt = 0; _state.RoundDaySeq = 0;
    }

    private void PersistState()
    {
        try
        {
            // 与磁盘上同日状态取较大值,避免多进程写入时计数回退
            var disk = LoadState(_dir);
            // The merge applies only when the disk state is from the same day, and it covers Msg
            // and Evt. With 5 in memory and 8 on disk, memory becomes 8 and the next number handed
            // out is 9.
            if (disk.Date == _state.Date)
            {
                _state.Msg = Math.Max(_state.Msg, disk.Msg);
                _state.Evt = Math.Max(_state.Evt, disk.Evt);
            }
            Directory.CreateDirectory(_dir);
            var json = "{\"date\":\"" + _state.Date + "\",\"msg\":" + _state.Msg + ",\"evt\":" + _state.Evt + "}";
            var path = Path.Combine(_dir, StateFile);
            // The temp name gets 8 random hex characters so concurrent writers don't share a file.
            // Replace or Move then swaps in the complete file.
            var tmp = path + ".tmp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(tmp, json);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
        catch { }
    }

    private static State LoadState(string dir)
    {
        try
        {
            var p = Path.Combine(dir, StateFile);
            if (File.Exists(p))
            {
                var json = File.ReadAllText(p);
                // A file from another day, or one missing any of the three fields, falls through
                // to a fresh zeroed state for today.
                if (JsonLite.TryGetString(json, "date", out var d)
                    && JsonLite.TryGetLong(json, "msg", out var m)
                    && JsonLite.TryGetLong(json, "evt", out var e)
                    && d == DateTime.Now.ToString("yyyyMMdd"))
                {
                    return new State { Date = d, Msg = m, Evt = e };
                }
            }
        }
        catch { }
        return new State { Date = DateTime.Now.ToString("yyyyMMdd"), Msg = 0, Evt = 0 };
    }

    private static string NormalizeKey(string dir)
    {
        // The key is the full path with trailing separators removed, lower-cased, so differently
        // written paths to one directory share state.
        try { return Path.GetFullPath(dir).TrimEnd('\\', '/').ToLowerInvariant(); }
        catch { return dir; }
    }

    /// <summary>
    /// Only Date, Msg and Evt reach the state file; RoundDaySeq and RoundId live in memory only.
    /// </summary>
    private sealed class State
    {
        public long Msg;
        public long Evt;
        public int RoundDaySeq;
        public string Date = "";
        public string RoundId = "";
    }
}
