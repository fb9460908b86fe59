/*
 * Moves newline-delimited JSON telemetry from a logs directory to an ITransport, and stores a few
 * small user preferences. The two timer-driven uploaders follow one pattern. A one-permit
 * semaphore runs one flush at a time, each file is read whole and its lines are posted in order,
 * and only lines the server confirms are removed before the file is rewritten through a temporary
 * copy. L0Uploader stamps sequence and install id fields into previous-day chat and behavior logs.
 * TelemetryUploader first triggers install registration, then passes ops lines through
 * TelemetryLineFilter, which checks JSON shape and swaps a legacy id. The static helpers read a
 * startup marker, load and save pinned slots and hidden ribbon ids by string scanning, and match
 * spotlight formulas and convert colors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dratetra.Core.Services
{
    /// <summary>L0 行为遥测上报器。扫 Logs/ 下上一日的 ai-chat-*.jsonl 与 behavior-*.jsonl → 每行注入 install_id 与
    /// msg_seq / evt_seq（缺失时按文件内顺序补一个局部整数，只改副本）→
    /// 串行 POST（每批 ≤ 512 KiB / 200 行）→ 按服务端确认数去掉已送达行，剩余行与无法识别的行
    /// 写回同名文件（先写 tmp，再删原文件并改名）。
    ///
    /// 静默尽力（fail-silent）：失败保留重试、永不阻塞主进程；历史 bad 行不阻断同一文件中新增好行；
    /// 时间阈值按本地日界（DateTime.Today）。</summary>
    public sealed class L0Uploader : IDisposable
    {
        /// <summary>
        /// Measured in FlushCoreAsync as the sum of the UTF-8 byte counts of the line texts in one
        /// batch.
        /// </summary>
        private const long MaxBatchBytes = 512 * 1024; // 512 KiB
        private const int MaxBatchLines = 200;
        private readonly string _dir;
        private readonly ITransport _transport;
        private readonly TelemetryUploaderOptions _options;
        private readonly Func<string> _installIdProvider;
        /// <summary>
        /// Null until Start runs; once it is set, later Start calls return without creating a
        /// second timer.
        /// </summary>
        private Timer _timer;
        private bool _disposed;
        /// <summary>
        /// One permit, so a timer tick and a direct FlushAsync call never read and rewrite the same
        /// files at the same time.
        /// </summary>
        private readonly SemaphoreSlim _flushGate = new SemaphoreSlim(1, 1);

        public L0Uploader(string logsDir, ITransport transport, TelemetryUploaderOptions options = null,
            Func<string> installIdProvider = null)
        {
            // Only the directory and transport are required. Missing options fall back to
            // defaults, and a missing id provider means install_id is never touched.
            _dir = logsDir ?? throw new ArgumentNullException(nameof(logsDir));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _options = options ?? new TelemetryUploaderOptions();
            _installIdProvider = installIdProvider;
        }

        public void Start()
        {
            if (_disposed || _timer != null) return;
            // The first tick comes after one FlushInterval and then repeats every interval. The
            // callback blocks a thread-pool thread until the flush ends, and overlapping ticks
            // wait on _flushGate.
            _timer = new Timer(_ =>
            {
                try { FlushAsync().GetAwaiter().GetResult(); }
                catch { /* swallow-by-design：退避重试 */ }
            }, null, _options.FlushInterval, _options.FlushInterval);
        }

        public async Task FlushAsync()
        {
            if (_disposed) return;
            // Every exception from a flush is swallowed here, so the timer and callers always see
            // completion. Unsent lines stay in their files for the next call.
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try { await FlushCoreAsync().ConfigureAwait(false); }
            catch { /* swallow-by-design：尽力遥测，队列文件保留下次重试 */ }
            finally { _flushGate.Release(); }
        }

        private async Task FlushCoreAsync()
        {
            // A missing directory is treated as having nothing to send.
            if (!Directory.Exists(_dir)) return;
            // IsPriorDayFile filters out today's files, so a log still being appended to is never
            // rewritten. Ordinal ordering sends all ai-chat files before behavior files, and
            // within one prefix, names that differ only in the date go oldest first.
            var files = Directory.GetFiles(_dir, "ai-chat-*.jsonl")
                .Concat(Directory.GetFiles(_dir, "behavior-*.jsonl"))
                .Where(IsPriorDayFile).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            // Read once per flush. A null provider or a null result gives an empty id, which
            // PrepareLine treats as "leave install_id alone".
            string installId = _installIdProvider?.Invoke() ?? "";

            foreach (var file in files)
            {
                string[] lines;
                // An unreadable file, for example a locked one, is skipped for this flush and does
                // not stop the remaining files.
                try { lines = File.ReadAllLines(file); } catch { continue; }
                if (lines.Length == 0) continue;

                // 序号键按文件名决定：ai-chat-* → msg_seq，其余 → evt_seq
                string seqKey = Path.GetFileName(file).StartsWith("ai-chat-") ? "msg_seq" : "evt_seq";

                // —— 解析/补序号副本（不修改原始行）——
                var prepared = new List<string>(lines.Length);
                var poisonLines = new List<string>(); // 历史 bad：写回文件时附在剩余行之后
                // Restarts at 1 for every file, so injected numbers are only unique within that
                // one file.
                long nextSeq = 1;
                foreach (var raw in lines)
                {
                    // PrepareLine returns null when the line's t is neither ai_chat nor behavior.
                    // Those raw lines are kept aside so they are neither sent nor lost.
                    var line = PrepareLine(raw, installId, seqKey, ref nextSeq);
                    if (line != null) prepared.Add(line); else poisonLines.Add(raw); // 原始形态，不改写
                }
                // The renamed file no longer ends in .jsonl, so later scans stop picking it up. If
                // the rename throws, for example because the target name exists, the file stays
                // where it is and is examined again on the next flush.
                if (prepared.Count == 0)
                {
                    // 全 bad：改名而不是丢弃（调试痕迹）；后续文件继续发送，不能整目录卡住
                    try { File.Move(file, file + ".poison-" + System.DateTime.Now.ToString("yyyyMMdd")); } catch { }
                    continue;
                }

                // —— 串行上传，按服务端确认数推进 ——
                int totalConfirmed = 0;
                // Index of the first unconfirmed prepared line; it only moves forward by confirmed
                // counts.
                int offset = 0;
                while (offset < prepared.Count)
                {
                    var batch = new List<string>();
                    long size = 0;
                    // Packing stops at 200 lines or at the byte cap. The batch.Count > 0 test lets
                    // one line larger than 512 KiB still go out alone instead of stalling the
                    // file. Example: three lines of 300 KiB each are posted as three one-line
                    // batches, because 300 + 300 exceeds 512.
                    while (batch.Count < MaxBatchLines && offset + batch.Count < prepared.Count)
                    {
                        var line = prepared[offset + batch.Count];
                        int lineBytes = System.Text.Encoding.UTF8.GetByteCount(line);
                        if (batch.Count > 0 && size + lineBytes > MaxBatchBytes) break;
                        batch.Add(line);
                        size += lineBytes;
                    }
                    long accepted;
                    // A thrown transport error ends this file without moving offset, so the whole
                    // batch is posted again on a later flush.
                    try { accepted = await _transport.PostAsync(batch.ToArray(), CancellationToken.None).ConfigureAwait(false); }
                    catch { break; }
                    // Zero or a negative count counts as nothing delivered.
                    if (accepted <= 0) break; // ok:false 或网络错误 → 保留整批，下次重试
                    // 保守取 min(accepted, batch.Count)，确认数只作用于本批
                    int confirmed = (int)Math.Min(accepted, batch.Count);
                    offset += confirmed;
                    totalConfirmed += confirmed;
                    // A partial confirmation ends this file's upload. With a 200-line batch and
                    // accepted 150, offset advances by 150, and lines 151–200 go first on the next
                    // flush.
                    if (accepted < batch.Count) break; // 未覆盖整批，剩余下次重试
                }

                // —— 剩余行写回同名文件 ——
                if (totalConfirmed > 0)
                {
                    // The remaining lines are the prepared copies, not the raw ones, so injected
                    // seq and install_id values become part of the file. On the next flush
                    // HasField finds the seq and keeps it, which keeps the numbering stable across
                    // retries. Rejected raw lines are appended after them unchanged.
                    var remaining = prepared.Skip(totalConfirmed).Concat(poisonLines).ToArray();
                    // When everything is delivered and there are no rejected lines, the file is
                    // removed.
                    if (remaining.Length == 0) { try { File.Delete(file); } catch { } }
                    else
                    {
                        // The new content goes to a sibling .tmp file before the original is
                        // deleted. If writing tmp throws, tmp is cleaned up and the original file
                        // is left as it was, so its confirmed lines are offered again on the next
                        // flush.
                        string tmp = file + ".tmp";
                        try
                        {
                            File.WriteAllLines(tmp, remaining);
                            File.Delete(file); // tmp 已落盘
                            File.Move(tmp, file);
                        }
                        catch
                        {
                            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works on the raw text without a JSON parser. It checks the first t key, then either
        /// reads an existing sequence field or injects one, then injects or overwrites install_id.
        /// Example with seqKey evt_seq, nextSeq 3 and an empty installId: {"t":"behavior"} becomes
        /// {"evt_seq":3,"t":"behavior"} and nextSeq becomes 4.
        /// </summary>
        internal static string PrepareLine(string raw, string installId, string seqKey, ref long nextSeq)
        {
            // 只接受本地日志协议行：ai_chat（消息）与 behavior（用户动作），
            // 其他来源的行都进不了上传队列。
            bool isChat = HasStringField(raw, "t", "ai_chat");
            bool isBehavior = HasStringField(raw, "t", "behavior");
            // HasStringField looks only at the first "t" key in the text, so that occurrence alone
            // decides whether the line is kept.
            if (!isChat && !isBehavior) return null;

            string prepared = raw;
            if (HasField(raw, seqKey))
            {
                // 已有该序号，不重新分配；但要把 nextSeq 推进到 max+1，防止同一文件中
                // 后续缺失序号的行取到已被占用的旧值。
                var key = "\"" + seqKey + "\"";
                int keyPos = raw.IndexOf(key, StringComparison.Ordinal);
                // Example: in {"evt_seq":7} reading starts just after the colon, ParseSeq reads 7,
                // and nextSeq becomes 8 if it was 7 or lower.
                if (ParseSeq(raw, keyPos + key.Length + 1, out long seq) && seq >= nextSeq) nextSeq = seq + 1;
            }
            else
            {
                // 缺失：写入局部副本（不修改原始文件）
                prepared = InjectField(prepared, "\"" + seqKey + "\":" + nextSeq);
                nextSeq++;
            }
            // An empty install id leaves any existing install_id field exactly as written.
            if (installId.Length > 0)
            {
                const string key = "\"install_id\":";
                int idKeyPos = prepared.IndexOf(key, StringComparison.Ordinal);
                // When the key is absent, the id is escaped with JsonLite.Esc and injected at the
                // front.
                if (idKeyPos < 0) prepared = InjectField(prepared, key + "\"" + JsonLite.Esc(installId) + "\"");
                else
                {
                    // When the key is present with a string value, only the text between its
                    // quotes is replaced, and the closing quote is taken to be the next quote
                    // character. A non-string value is left untouched.
                    int q = idKeyPos + key.Length;
                    while (q < prepared.Length && (prepared[q] == ' ' || prepared[q] == '\t')) q++;
                    if (q < prepared.Length && prepared[q] == '"')
                    {
                        int qe = prepared.IndexOf('"', q + 1);
                        if (qe > q) prepared = prepared.Substring(0, q + 1) + JsonLite.Esc(installId) + prepared.Substring(qe);
                    }
                }
            }
            return prepared;
        }

        /// <summary>
        /// Replaces the first character of raw with "{", the field and a comma. Example: {"a":1}
        /// with field "b":2 gives {"b":2,"a":1}.
        /// </summary>
        private static string InjectField(string raw, string field)
            => "{" + field + "," + raw.Substring(1);

        /// <summary>
        /// True when the quoted name is followed by a colon, after optional spaces or tabs. Only
        /// the first occurrence of the quoted name is inspected, so if that occurrence is a string
        /// value rather than a key, the result is false.
        /// </summary>
        private static bool HasField(string raw, string name)
        {
            var key = "\"" + name + "\"";
            int i = raw.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return false;
            int c = i + key.Length;
            while (c < raw.Length && (raw[c] == ' ' || raw[c] == '\t')) c++;
            return c < raw.Length && raw[c] == ':';
        }

        /// <summary>判定直接属性为字符串且值为 value（容忍键/冒号前后的空白）。</summary>
        private static bool HasStringField(string raw, string name, string value)
        {
            var key = "\"" + name + "\"";
            int i = raw.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return false;
            int c = i + key.Length;
            while (c < raw.Length && (raw[c] == ' ' || raw[c] == '\t')) c++;
            if (c >= raw.Length || raw[c] != ':') return false;
            c++;
            while (c < raw.Length && (raw[c] == ' ' || raw[c] == '\t')) c++;
            // The closing quote must come right after the expected text, so "behavior" matches but
            // "behaviors" does not. The length test keeps the Substring and the index inside the
            // string.
            return c + value.Length + 2 <= raw.Length && raw[c] == '"'
                   && raw.Substring(c + 1, value.Length) == value && raw[c + 1 + value.Length] == '"';
        }

        /// <summary>读非负整数序号（可能前缀空白）；返回是否成功解析一个数字。</summary>
        private static bool ParseSeq(string s, int start, out long v)
        {
            // Skips spaces and tabs, then accumulates digits as v * 10 + d until the first
            // non-digit. If no digit is found it returns false, and the caller leaves nextSeq
            // unchanged.
            v = 0; int i = start;
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t')) i++;
            int s0 = i;
            while (i < s.Length && char.IsDigit(s[i])) { v = v * 10 + (s[i] - '0'); i++; }
            return i > s0;
        }

        /// <summary>文件名末 8 位为 yyyyMMdd（本地日期）且早于今天，才视为上一日文件。</summary>
        private static bool IsPriorDayFile(string path)
        {
            // Uses the name without its extension, so the last eight characters before .jsonl must
            // be the date. Parsing must match the pattern exactly with the current culture, and
            // the result is compared with local midnight today.
            var n = Path.GetFileNameWithoutExtension(path);
            if (n.Length < 8) return false;
            return DateTime.TryParseExact(
                n.Substring(n.Length - 8), "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out var d) && d < DateTime.Today;
        }

        public void Dispose()
        {
            // Setting _disposed first makes later Start and FlushAsync calls return at once;
            // disposing the timer stops further ticks.
            _disposed = true;
            _timer?.Dispose();
            _flushGate.Dispose();
        }
    }

    /// <summary>PdfStartupMarker：启动标记。读取 version= 与 time= 两行；不含任何凭据。</summary>
    public sealed class PdfStartupMarker
    {
        public string Version { get; }
        public DateTime Utc { get; }
        /// <summary>
        /// A null version is stored as an empty string.
        /// </summary>
        public PdfStartupMarker(string version, DateTime utc) { Version = version ?? ""; Utc = utc; }

        /// <summary>读启动标记。缺文件/损坏返回 null（优雅降级）。</summary>
        public static PdfStartupMarker TryRead(string path)
        {
            try
            {
                // Each line is trimmed and matched by a case-insensitive prefix; when a key
                // appears more than once, the last one wins.
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                string version = null, timeStr = null;
                foreach (var ln in File.ReadAllLines(path))
                {
                    var t = ln.Trim();
                    if (t.StartsWith("version=", StringComparison.OrdinalIgnoreCase)) version = t.Substring("version=".Length).Trim();
                    else if (t.StartsWith("time=", StringComparison.OrdinalIgnoreCase)) timeStr = t.Substring("time=".Length).Trim();
                }
                // Both keys must be present with non-empty values, otherwise the marker counts as
                // missing.
                if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(timeStr)) return null;
                // Invariant culture with RoundtripKind keeps an explicit Z or offset.
                // ToUniversalTime then converts the result to UTC, and a time without any marker
                // is treated as local.
                if (!DateTime.TryParse(timeStr, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var parsedTime)) return null;
                return new PdfStartupMarker(version, parsedTime.ToUniversalTime());
            }
            catch { return null; }
        }
    }

    /// <summary>PinnedSlotsStore：置顶槽位（bCatNN slot → 标签）的持久化。
    /// 格式：UTF-8 无 BOM 的扁平 JSON 对象 {"bCatNN":"标签",...}。
    /// 仅加载/保存类目槽；加载时自动跳过非法条目，加载失败返回空。
    /// 保存采用"目标目录下唯一临时文件 + File.Replace（目标不存在则 File.Move）"的替换；
    /// 失败静默忽略——不影响主流程，下次改动再试。</summary>
    public static class PinnedSlotsStore
    {
        /// <summary>默认写死路径：%LOCALAPPDATA%\DratetraOffice\pinned-slots.json。</summary>
        public static string DefaultPath()
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DratetraOffice", "pinned-slots.json");

        /// <summary>读取槽位字典。文件不存在或解析失败返回空字典。
        /// 仅接受 bCatNN（01–13）键；标签校验失败时跳过。</summary>
        public static Dictionary<string, string> Load(string path)
        {
            // Ordinal comparer, so keys are case-sensitive and bcat01 is a different key from
            // bCat01.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(path)) return d;
                var json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                // 剥 UTF-8 BOM（写入端不写 BOM，但读旧/外部文件兼容）
                if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
                // 提取所有已知槽位键
                for (int cat = 1; cat <= 13; cat++)
                {
                    // Two-digit padding means that searching for "bCat01": cannot match bCat1 or
                    // bCat010. Only the first occurrence of each key is read.
                    var key = "bCat" + cat.ToString("D2");
                    var keyQuote = "\"" + key + "\":";
                    int kp = json.IndexOf(keyQuote, StringComparison.Ordinal);
                    if (kp < 0) continue;
                    // Only blanks after the colon are skipped. Whitespace between the key and the
                    // colon means the key is not found at all, because the search text includes
                    // the colon.
                    int q = kp + keyQuote.Length;
                    while (q < json.Length && (json[q] == ' ' || json[q] == '\t')) q++;
                    if (q >= json.Length || json[q] != '"') continue;
                    int qs = q + 1;
                    // The value ends at the next quote, with no escape handling. A stored value
                    // holding an escaped quote therefore ends in a backslash, and IsValidTag
                    // rejects it.
                    int qe = json.IndexOf('"', qs);
                    if (qe < 0) continue;
                    var raw = json.Substring(qs, qe - qs);
                    if (IsValidTag(raw)) d[key] = raw;
                }
            }
            catch { }
            // On an exception, the entries collected so far are returned, usually none.
            return d;
        }

        /// <summary>写回槽位字典。
        /// 写前校验每个 key（bCatNN 01–13）和 value（非空白、≤200 字符、非空白边界、无控制字符、无 " 与 \），非法条目直接丢弃。
        /// 序列化为合法 JSON 对象：{"bCatNN":"标签",...}；字符串中的 \ 和 " 做转义。
        /// 写入唯一临时文件后 File.Replace 替换；失败静默忽略。</summary>
        public static void Save(string path, System.Collections.Generic.IDictionary<string, string> slots)
        {
            // Stays non-null until the replacement succeeds, so the finally block can remove a
            // leftover temp file.
            string tmp = null;
            try
            {
                var entries = new System.Collections.Generic.List<string>();
                foreach (var kv in slots)
                {
                    // Invalid pairs are dropped silently, so the file can hold fewer slots than
                    // were passed in.
                    if (!IsValidKey(kv.Key) || !IsValidTag(kv.Value)) continue;
                    entries.Add(kv.Key);
                }
                // 稳定输出：按 key 排序
                entries.Sort(StringComparer.Ordinal);
                var sb = new System.Text.StringBuilder();
                sb.Append('{');
                for (int i = 0; i < entries.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    var k = entries[i];
                    // Each value is looked up again by key. Example output:
                    // {"bCat02":"A","bCat05":"B"}.
                    sb.Append('"').Append(k).Append("\":\"").Append(Esc(slots[k])).Append('"');
                }
                sb.Append('}');
                var dir = System.IO.Path.GetDirectoryName(path);
                // Creates the folder on the first save; a bare file name has no directory part and
                // skips this step.
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // 用目标目录下的唯一临时文件，避免固定 .tmp 名被其他程序占用。
                tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                // Writing without a BOM keeps the file free of the mark that Load strips from
                // older files.
                System.IO.File.WriteAllText(tmp, sb.ToString(),
                    new System.Text.UTF8Encoding(false)); // 无 BOM
                try
                {
                    // Replaces path with tmp and keeps no backup. When path does not exist yet
                    // this throws FileNotFoundException, which the first catch handles because
                    // that type derives from IOException, and the temp file is moved into place
                    // instead.
                    System.IO.File.Replace(tmp, path, null);
                }
                catch (System.IO.FileNotFoundException)
                {
                    System.IO.File.Move(tmp, path);
                }
                catch (System.IO.IOException)
                {
                    // 替换失败时再试一次。
                    try
                    {
                        // A second IOException, or any other failure, reaches the outer catch. The
                        // finally block then deletes tmp and the previous file stays as it was.
                        System.IO.File.Replace(tmp, path, null);
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        System.IO.File.Move(tmp, path);
                    }
                }
                // Signals success to the finally block, so it does not try to delete a temp file
                // that has already become path.
                tmp = null;
            }
            catch { }
            finally
            {
                if (tmp != null)
                {
                    try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                }
            }
        }

        /// <summary>允许的槽位键：bCat01–bCat13。</summary>
        private static bool IsValidKey(string key)
        {
            // Compares the key against each of the thirteen generated names: bCat13 passes, while
            // bCat14 and bCat3 fail.
            if (string.IsNullOrEmpty(key)) return false;
            for (int i = 1; i <= 13; i++)
                if (string.Equals(key, "bCat" + i.ToString("D2"), StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>标签合法性：
        /// 非空白、长度 1–200 UTF-16 code unit；不允许头尾空白（trim 后等于原值）；
        /// 不允许控制字符（\r \n \t、char.IsControl）、双引号、反斜杠。</summary>
        private static bool IsValidTag(string value)
        {
            if (value == null) return false;
            // Length is counted in UTF-16 units, so a character outside the Basic Multilingual
            // Plane counts as two.
            if (value.Length < 1 || value.Length > 200) return false; // 200 个 UTF-16 码元
            // Trim removes all Unicode whitespace, so a tag with a leading space or a trailing
            // newline fails.
            if (value != value.Trim()) return false; // 不允许头尾空白
            foreach (var c in value)
            {
                if (char.IsControl(c)) return false;
                // Rejecting quotes and backslashes lets Load's quote-to-quote scan read back every
                // tag that Save writes.
                if (c == '"' || c == '\\') return false;
            }
            return true;
        }

        /// <summary>转义 JSON 字符串内容中的 \ 与 "。</summary>
        private static string Esc(string s)
        {
            // Puts a backslash before each backslash or quote: a"b becomes a\"b.
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var c in s)
            {
                if (c == '\\' || c == '"') sb.Append('\\');
                sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>RibbonHideStore：功能区面板的用户隐藏偏好。
    /// 持久化到 %LOCALAPPDATA%\DratetraOffice\ribbon-hide.json（与置顶同目录）：
    /// {"hidden":["Pnn","ref:xxx"]}。
    /// 读失败 → 空偏好。</summary>
    public static class RibbonHideStore
    {
        /// <summary>默认写死路径：%LOCALAPPDATA%\DratetraOffice\ribbon-hide.json。</summary>
        public static string DefaultPath()
            => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DratetraOffice", "ribbon-hide.json");

        /// <summary>读取隐藏 id 集合。文件不存在或解析失败返回空集合。</summary>
        public static System.Collections.Generic.HashSet<string> Load(string path)
        {
            // Case-insensitive, so P01 and p01 count as one id.
            var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!System.IO.File.Exists(path)) return set;
                var json = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
                // 剥 UTF-8 BOM（写入端不写 BOM，但读旧/外部文件兼容）
                if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
                // 提取 "hidden":[...]
                int hp = json.IndexOf("\"hidden\"", StringComparison.Ordinal);
                // With no "hidden" key, or no [ after it, the set stays empty.
                if (hp < 0) return set;
                int bracket = json.IndexOf('[', hp);
                if (bracket < 0) return set;
                // The array is taken to end at the first ] after the opening bracket.
                int end = json.IndexOf(']', bracket);
                if (end < 0) return set;
                // 扫描数组内的字符串条目
                int i = bracket + 1;
                while (i < end)
                {
                    // Each pass takes the text between the next pair of quotes inside the
                    // brackets, stepping over commas and blanks between items. Example: ["P03",
                    // "ref:a"] yields P03 and ref:a.
                    int qs = json.IndexOf('"', i);
                    if (qs < 0 || qs >= end) break;
                    int qe = json.IndexOf('"', qs + 1);
                    if (qe < 0 || qe > end) break;
                    var item = json.Substring(qs + 1, qe - qs - 1);
                    if (IsValidId(item)) set.Add(item);
                    i = qe + 1;
                }
            }
            catch { }
            return set;
        }

        /// <summary>
        /// Same rules as PinnedSlotsStore.IsValidTag: 1 to 200 UTF-16 units, no surrounding
        /// whitespace, and no control characters, quotes or backslashes.
        /// </summary>
        private static bool IsValidId(string value)
        {
            if (value == null || value.Length == 0) return false;
            if (value.Length > 200) return false;
            if (value != value.Trim()) return false;
            foreach (var c in value)
            {
                if (char.IsControl(c)) return false;
                if (c == '"' || c == '\\') return false;
            }
            return true;
        }
    }

    /// <summary>SpotlightRules：无色条件格式镜亮的约定公式与颜色换算（Core，可单测）。
    /// 当前选区的行 + 列（CELL("row")/CELL("col")）镜亮。
    /// 颜色为 #RRGGBB 六字符十六进制；转换为 OLE BGR int。</summary>
    public static class SpotlightRules
    {
        /// <summary>约定的镜亮公式（比较时忽略空白与大小写）。</summary>
        public const string Formula = "=OR(ROW()=CELL(\"row\"),COLUMN()=CELL(\"col\"))";

        /// <summary>默认镜亮底色 #FFF2CC（柔黄）。</summary>
        public const string DefaultFillHex = "#FFF2CC";

        /// <summary>判断公式字符串是否为约定镜亮公式。
        /// 去空白、去开头等号后逐字比较（忽略大小写）。</summary>
        public static bool IsSpotlightFormula(string formula)
        {
            if (formula == null) return false;
            // All whitespace is removed, including inside the quoted row and col arguments, so
            // spacing anywhere in the formula does not affect the match.
            var t = RemoveWhitespace(formula.Trim());
            if (t.Length == 0) return false;
            // 去掉可能的外层等号
            if (t.Length > 0 && t[0] == '=') t = t.Substring(1);
            var expected = RemoveWhitespace(Formula);
            if (expected.Length > 0 && expected[0] == '=') expected = expected.Substring(1);
            // Case-insensitive, so =or(row()=cell("ROW"),column()=cell("COL")) also matches.
            return string.Equals(t, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>#RRGGBB → OLE 用的 BGR int。非法输入抛 ArgumentException。</summary>
        public static int ToOleColor(string hex)
        {
            // Exactly seven characters starting with # are required before any parsing.
            if (hex == null || hex.Length != 7 || hex[0] != '#')
                throw new ArgumentException("颜色必须是 #RRGGBB 格式。", nameof(hex));
            int val;
            // HexNumber parsing rejects signs and non-hex characters, and six hex digits always
            // fit in an int.
            if (!int.TryParse(hex.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out val))
                throw new ArgumentException("颜色必须是 #RRGGBB 格式。", nameof(hex));
            // Red and blue trade places. Example: #112233 gives r 0x11, g 0x22 and b 0x33, and the
            // method returns 0x332211.
            int r = (val >> 16) & 0xFF, g = (val >> 8) & 0xFF, b = val & 0xFF;
            return (b << 16) | (g << 8) | r;
        }

        private static string RemoveWhitespace(string text)
        {
            // Copies the non-whitespace characters into a buffer as long as the input and returns
            // only the filled part.
            var chars = new char[text.Length];
            int count = 0;
            foreach (var ch in text)
            {
                if (!char.IsWhiteSpace(ch)) chars[count++] = ch;
            }
            return new string(chars, 0, count);
        }
    }

    /// <summary>TelemetryLineFilter：遥测队列行过滤 + id 就地替换（Core，可单测）。
    /// 确认：(a) 整行是合法 JSON；(b) 有 id 且非空；(c) 有 t，且 seq 为数字。
    /// 不合格行跳过。id 换新 = 只替换 "id":"legacy" 的值。</summary>
    public static class TelemetryLineFilter
    {
        /// <summary>处理单行：
        /// 返回 null 表示该行应跳过（不合格）；
        /// 否则返回过滤后的行（id 已替换）。
        /// JSON 校验为轻量递归下降检查器。</summary>
        public static string PrepareLine(string line, string legacy, string current)
        {
            // Cheap field checks run before the full JSON scan. Example with legacy A and current
            // B: {"id":"A","t":"x","seq":3} becomes {"id":"B","t":"x","seq":3}.
            // {"id":"C","t":"x","seq":3} is dropped by the final id check. A quoted "seq":"3" also
            // passes, because the extracted text 3 is all digits.
            if (string.IsNullOrEmpty(line)) return null;
            // (b) 有 id 且非空
            var id = ExtractField(line, "id");
            if (id == null || id.Length == 0) return null;
            // (c) 有 t 和 seq
            var t = ExtractField(line, "t");
            // t only has to exist; its value is never checked.
            if (t == null) return null;
            var seq = ExtractField(line, "seq");
            if (seq == null || !IsDigits(seq)) return null;
            // (a) JSON 合法性（轻量）
            if (!IsValidJson(line)) return null;
            // 过滤通过 → 换 id
            var result = legacy.Length > 0 && current.Length > 0 && legacy != current
                ? SwapId(line, legacy, current)
                : line;
            // 替换后 id 仍不是 current 的行丢弃。
            if (current.Length > 0 && ExtractField(result, "id") != current) return null;
            return result;
        }

        /// <summary>从 "key":value 中提取原始值（去引号或取数字/标识符）。
        /// 找不到返回 null。</summary>
        private static string ExtractField(string line, string name)
        {
            // Reads the first occurrence of the quoted name that is followed by a colon. A string
            // value runs to the next quote and is accepted only when a comma, brace or whitespace
            // follows it. Any other value runs to the next comma or brace and is trimmed. Example:
            // {"seq": 12} gives 12.
            var key = "\"" + name + "\"";
            int i = line.IndexOf(key, StringComparison.Ordinal);
            if (i < 0) return null;
            int c = i + key.Length;
            while (c < line.Length && (line[c] == ' ' || line[c] == '\t')) c++;
            if (c >= line.Length || line[c] != ':') return null;
            c++;
            while (c < line.Length && (line[c] == ' ' || line[c] == '\t')) c++;
            if (c >= line.Length) return null;
            if (line[c] == '"')
            {
                // 字符串值：取到下一个引号（不处理转义）
                int qs = c + 1;
                int qe = line.IndexOf('"', qs);
                if (qe < 0) return null;
                // 确认右引号后是合法 JSON 结束（, } 或空白）
                if (qe + 1 < line.Length)
                {
                    var next = line[qe + 1];
                    // A value containing an escaped quote, such as a\"b, fails here because the
                    // character after the first inner quote is b.
                    if (next != ',' && next != '}' && next != ' ' && next != '\t' && next != '\r' && next != '\n')
                        return null;
                }
                return line.Substring(qs, qe - qs);
            }
            // 非字符串：截到 , 或 }
            int end = line.IndexOfAny(new[] { ',', '}' }, c);
            // With no comma or brace, the value runs to the end of the line.
            if (end < 0) end = line.Length;
            var raw = line.Substring(c, end - c).Trim();
            return raw.Length > 0 ? raw : null;
        }

        private static bool IsDigits(string s)
        {
            // Only ASCII 0 to 9 count; a sign, a decimal point or an empty string fails.
            if (s.Length == 0) return false;
            foreach (char ch in s) if (ch < '0' || ch > '9') return false;
            return true;
        }

        /// <summary>把 line 中的 "id":"legacy" 替换成 "id":"current"。
        /// 只替换 id 字段的值，其他字段不受影响。
        /// 向前扫描：每次找 "id" 键，检查 : 后值是否匹配 legacy，匹配则替换。</summary>
        public static string SwapId(string line, string legacy, string current)
        {
            // Each "id" occurrence is checked in turn. Only the first one whose string value
            // equals legacy exactly, by ordinal comparison and equal length, is replaced. Example
            // with legacy A and current B: {"id":"AB","x":{"id":"A"}} becomes
            // {"id":"AB","x":{"id":"B"}}.
            var idKey = "\"id\"";
            int pos = line.IndexOf(idKey, StringComparison.Ordinal);
            while (pos >= 0)
            {
                int c = pos + idKey.Length;
                while (c < line.Length && (line[c] == ' ' || line[c] == '\t')) c++;
                if (c < line.Length && line[c] == ':')
                {
                    int v = c + 1;
                    while (v < line.Length && (line[v] == ' ' || line[v] == '\t')) v++;
                    if (v < line.Length && line[v] == '"')
                    {
                        int vs = v + 1;
                        int ve = line.IndexOf('"', vs);
                        if (ve >= 0 && ve - vs == legacy.Length && string.CompareOrdinal(line, vs, legacy, 0, legacy.Length) == 0)
                        {
                            // vs to ve spans the old value between its quotes. Keeping the quote
                            // at ve means only the characters inside change.
                            return line.Substring(0, vs) + current + line.Substring(ve);
                        }
                    }
                }
                // 继续搜下一个 "id" 键（跳过刚处理的）
                pos = line.IndexOf(idKey, pos + 1, StringComparison.Ordinal);
            }
            return line;
        }

        /// <summary>轻量 JSON 合法性检查：递归下降确认整段可解析为一个 JSON 值（容忍前后空白）。
        /// 合法值 true，否则 false。</summary>
        private static bool IsValidJson(string s)
        {
            // One value must consume the whole string apart from surrounding blanks: {"a":1}x
            // fails because x is left over.
            int i = 0;
            if (!ParseValue(s, ref i)) return false;
            while (i < s.Length && IsWs(s[i])) i++;
            return i == s.Length;
        }

        private static bool ParseValue(string s, ref int i)
        {
            while (i < s.Length && IsWs(s[i])) i++;
            // Dispatch is by the first character. Anything else falls to ParseNumber, which
            // rejects starts that are not a sign or a digit.
            if (i >= s.Length) return false;
            switch (s[i])
            {
                case '{': return ParseObject(s, ref i);
                case '[': return ParseArray(s, ref i);
                case '"': return ParseString(s, ref i);
                case 't': return Lit(s, ref i, "true");
                case 'f': return Lit(s, ref i, "false");
                case 'n': return Lit(s, ref i, "null");
                default: return ParseNumber(s, ref i);
            }
        }

        private static bool ParseObject(string s, ref int i)
        {
            i++; // {
            while (i < s.Length && IsWs(s[i])) i++;
            // An empty object is accepted. Otherwise each member needs a quoted key, a colon and a
            // value, so a trailing comma as in {"a":1,} fails at the key check.
            if (i < s.Length && s[i] == '}') { i++; return true; }
            while (true)
            {
                while (i < s.Length && IsWs(s[i])) i++;
                if (i >= s.Length || s[i] != '"') return false;
                if (!ParseString(s, ref i)) return false;
                while (i < s.Length && IsWs(s[i])) i++;
                if (i >= s.Length || s[i] != ':') return false;
                i++;
                if (!ParseValue(s, ref i)) return false;
                while (i < s.Length && IsWs(s[i])) i++;
                if (i >= s.Length) return false;
                if (s[i] == '}') { i++; return true; }
                if (s[i] != ',') return false;
                i++;
            }
        }

        private static bool ParseArray(string s, ref int i)
        {
            i++; // [
            while (i < s.Length && IsWs(s[i])) i++;
            // An empty array is accepted. In [1,] the value after the comma starts with ], which
            // goes to ParseNumber and fails.
            if (i < s.Length && s[i] == ']') { i++; return true; }
            while (true)
            {
                if (!ParseValue(s, ref i)) return false;
                while (i < s.Length && IsWs(s[i])) i++;
                if (i >= s.Length) return false;
                if (s[i] == ']') { i++; return true; }
                if (s[i] != ',') return false;
                i++;
            }
        }

        private static bool ParseString(string s, ref int i)
        {
            i++; // "
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '"') { i++; return true; }
                // Raw characters below U+0020 fail, because JSON requires them to be escaped
                // inside strings.
                if (c < ' ') return false; // 控制字符不允许
                if (c == '\\')
                {
                    i++;
                    if (i >= s.Length) return false;
                    if (s[i] == 'u')
                    {
                        if (i + 4 >= s.Length) return false;
                        for (int k = 1; k <= 4; k++) if (!IsHex(s[i + k])) return false;
                        i += 5;
                    }
                    else
                    {
                        // Any other character after a backslash is stepped over without checking
                        // which letter it is.
                        i++; // 其余转义字符
                    }
                }
                else i++;
            }
            // Reaching the end without a closing quote means the string is unterminated.
            return false;
        }

        private static bool ParseNumber(string s, ref int i)
        {
            int start = i;
            if (i < s.Length && s[i] == '-') i++;
            if (i >= s.Length) return false;
            // A leading 0 may not be followed by more integer digits. In 01 only the 0 is
            // consumed, and the leftover 1 makes the enclosing parse fail.
            if (s[i] == '0') { i++; }
            else if (!IsDigit(s[i])) return false;
            else while (i < s.Length && IsDigit(s[i])) i++;
            // A fraction and an exponent each need at least one digit: 1. and 1e fail, while
            // 1.5e-3 passes.
            if (i < s.Length && s[i] == '.')
            {
                i++;
                if (i >= s.Length || !IsDigit(s[i])) return false;
                while (i < s.Length && IsDigit(s[i])) i++;
            }
            if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
            {
                i++;
                if (i < s.Length && (s[i] == '+' || s[i] == '-')) i++;
                if (i >= s.Length || !IsDigit(s[i])) return false;
                while (i < s.Length && IsDigit(s[i])) i++;
            }
            return i > start;
        }

        private static bool Lit(string s, ref int i, string lit)
        {
            // Requires the exact lowercase word. tru at the end of the input fails the length
            // check.
            if (i + lit.Length > s.Length) return false;
            if (string.CompareOrdinal(s, i, lit, 0, lit.Length) != 0) return false;
            i += lit.Length;
            return true;
        }

        /// <summary>
        /// JSON whitespace only: space, tab, CR and LF.
        /// </summary>
        private static bool IsWs(char c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n'; }
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }
        private static bool IsHex(char c)
        {
            return IsDigit(c) || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }
    }

    /// <summary>TelemetryUploader：运营队列上传器。
    /// 上传前先 EnsureRegisteredAsync（1 次尝试，force:false），再扫 Logs/ops-*.jsonl，
    /// 逐文件过滤、替换 id 后上传合法行。
    /// 服务端按每行 seq 幂等推进；上传后重建剩余行（tmp+File.Move）。</summary>
    public sealed class TelemetryUploader : IDisposable
    {
        private readonly string _dir;
        private readonly ITransport _transport;
        private readonly TelemetryUploaderOptions _options;
        /// <summary>
        /// Optional. Without it no registration happens and both ids are empty, so lines are only
        /// validated, never rewritten.
        /// </summary>
        private readonly InstallRegistrar _registrar;
        private System.Threading.Timer _timer;
        private bool _disposed;
        private readonly System.Threading.SemaphoreSlim _flushGate = new System.Threading.SemaphoreSlim(1, 1);

        public TelemetryUploader(string logsDir, ITransport transport,
            TelemetryUploaderOptions options = null, InstallRegistrar registrar = null)
        {
            _dir = logsDir ?? throw new ArgumentNullException(nameof(logsDir));
            _transport = transport ?? throw new ArgumentNullException(nameof(transport));
            _options = options ?? new TelemetryUploaderOptions();
            _registrar = registrar;
        }

        /// <summary>启动循环定时器（幂等）。</summary>
        public void Start()
        {
            if (_disposed || _timer != null) return;
            // Same timer scheme as L0Uploader: the first tick comes after one interval, and
            // overlapping ticks wait on _flushGate.
            _timer = new System.Threading.Timer(_ =>
            {
                try { FlushAsync().GetAwaiter().GetResult(); }
                catch { /* swallow-by-design：退避重试 */ }
            }, null, _options.FlushInterval, _options.FlushInterval);
        }

        /// <summary>扫一次队列并上传（失败留待下次）。</summary>
        public async System.Threading.Tasks.Task FlushAsync()
        {
            if (_disposed) return;
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try { await FlushCoreAsync().ConfigureAwait(false); }
            catch { /* swallow-by-design：尽力遥测，队列文件保留下次重试 */ }
            finally { _flushGate.Release(); }
        }

        /// <summary>
        /// Registration runs before the directory check, once per flush with a single attempt. If
        /// it throws, the exception reaches FlushAsync's catch and no file is sent this round.
        /// </summary>
        private async System.Threading.Tasks.Task FlushCoreAsync()
        {
            // 上传前先确保一次安装登记
            if (_registrar != null)
                await _registrar.EnsureRegisteredAsync(
                    System.Threading.CancellationToken.None, maxAttempts: 1, force: false)
                    .ConfigureAwait(false);

            if (!System.IO.Directory.Exists(_dir)) return;

            // id 替换：把队列里的 legacy id 换成 current
            string legacy = _registrar?.LegacyInstallId ?? "";
            // The ids are read after registration, so an InstallId assigned just now is already
            // used in this flush.
            string current = _registrar?.InstallId ?? "";

            var files = System.IO.Directory.GetFiles(_dir, "ops-*.jsonl");
            // Ordinal sorting sends the ops files in name order.
            Array.Sort(files, StringComparer.Ordinal);
            foreach (var file in files)
            {
                string[] lines;
                try { lines = System.IO.File.ReadAllLines(file); } catch { continue; }
                if (lines.Length == 0) continue;

                // 行数超出上限时只保留最后 MaxQueueLines 行
                if (lines.Length > _options.MaxQueueLines)
                    lines = lines.Skip(lines.Length - _options.MaxQueueLines).ToArray();

                // 本地过滤 + id 替换：不改旧行 seq；服务端幂等守卫负责去重
                var filtered = new System.Collections.Generic.List<string>(lines.Length);
                foreach (var ln in lines)
                {
                    var f = TelemetryLineFilter.PrepareLine(ln, legacy, current);
                    if (f != null) filtered.Add(f);
                }
                // The file is rewritten only when filtering removed a line, and deleted when no
                // line survives. Lines cut only by the MaxQueueLines limit are not written back
                // here. Example: with a limit of 1000, a 1200-line file skips its first 200 lines,
                // and they disappear from disk only when a later upload rewrites or deletes the
                // file.
                if (filtered.Count != lines.Length)
                {
                    if (filtered.Count == 0) { try { System.IO.File.Delete(file); } catch { } continue; }
                    // 过滤后行数与原始不同 → 重建文件
                    var tmp = file + ".tmp";
                    try
                    {
                        System.IO.File.WriteAllLines(tmp, filtered);
                        System.IO.File.Delete(file);
                        System.IO.File.Move(tmp, file);
                    }
                    catch
                    {
                        try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                    }
                }
                // From here on only the filtered lines are uploaded, and offsets refer to this
                // list.
                lines = filtered.ToArray();

                int totalConfirmed = 0;
                int offset = 0;
                while (offset < lines.Length)
                {
                    // Each batch holds up to BatchSize lines. Example: BatchSize 100 and 250 lines
                    // post 100, 100, then 50, as long as each batch is fully confirmed.
                    var batch = new string[Math.Min(_options.BatchSize, lines.Length - offset)];
                    Array.Copy(lines, offset, batch, 0, batch.Length);
                    long confirmed;
                    try { confirmed = await _transport.PostAsync(batch, System.Threading.CancellationToken.None).ConfigureAwait(false); }
                    catch { break; } // 网络错误 → 保留整批
                    if (confirmed <= 0) break; // ok:false 或网络错误 → 保留
                    // Clamped so an over-reported count cannot move offset past the batch.
                    int accepted = (int)Math.Min(confirmed, batch.Length);
                    offset += accepted;
                    totalConfirmed += accepted;
                    // A partial count stops this file. Example: 100 posted and 60 confirmed leaves
                    // the lines from index 60 on for the next flush.
                    if (confirmed < batch.Length) break; // 剩余下次重试
                }

                // 重建剩余行（tmp+File.Move）
                if (totalConfirmed > 0)
                {
                    // When every filtered line is confirmed, the file is removed.
                    if (totalConfirmed >= lines.Length)
                        try { System.IO.File.Delete(file); } catch { } // 全部送达 → 删除
                    else
                    {
                        // The rewritten file holds the id-swapped lines, so on the next flush they
                        // already carry the current id.
                        var remaining = lines.Skip(totalConfirmed).ToArray();
                        var tmp = file + ".tmp";
                        try
                        {
                            System.IO.File.WriteAllLines(tmp, remaining);
                            System.IO.File.Delete(file);
                            System.IO.File.Move(tmp, file);
                        }
                        catch
                        {
                            try { if (System.IO.File.Exists(tmp)) System.IO.File.Delete(tmp); } catch { }
                        }
                    }
                }
                // totalConfirmed == 0：全部未确认 → 保留原文件
            }
        }

        public void Dispose()
        {
            // As in L0Uploader, setting the flag first makes later Start and FlushAsync calls
            // return at once, and disposing the timer stops further ticks.
            _disposed = true;
            _timer?.Dispose();
            _flushGate.Dispose();
        }
    }
}
