/*
 * Appends event records as single lines to a per-day JSON Lines file in one directory. Append
 * turns an event into a line with ToJson and passes it to AppendRaw, which does all file work
 * under a lock and swallows every exception.
 */
using System;
using System.IO;
using System.Text;
using Dratetra.Core.Services;

namespace Dratetra.Core.Diagnostics;

/// <summary>
/// 把事件按天写进 JSONL 文件（每行一条）。
/// </summary>
public sealed class JsonlEventWriter
{
    private readonly string _dir;
    private readonly string _prefix;
    private readonly object _gate = new();

    public JsonlEventWriter(string dir, string filePrefix = "ops-")
    {
        _dir = dir;
        _prefix = filePrefix;
    }

    /// <summary>把一条埋点追加到当天的文件，失败时完全静默。</summary>
    public void Append(TrackedEvent? evt)
    {
        if (evt is null)
            return;

        AppendRaw(evt.ToJson());
    }

    /// <summary>追加一行已经拼好的 JSON。</summary>
    public void AppendRaw(string line)
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(_dir);
                // The local date is read on every call, so once the date changes, writes go to a
                // new file named prefix + yyyyMMdd + .jsonl.
                var file = Path.Combine(_dir, _prefix + DateTime.Now.ToString("yyyyMMdd") + ".jsonl");

                // The file is opened and closed for each line, so no handle is held between calls.
                // ReadWrite sharing lets others open the file while it is being written, and the
                // encoding writes no byte-order mark.
                using var stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                using var writer = new StreamWriter(stream, new UTF8Encoding(false));
                writer.WriteLine(line);
                writer.Flush();
            }
        }
        catch
        {
            // 埋点是锦上添花，绝不允许反过来打断业务。
        }
    }
}
