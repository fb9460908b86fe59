/*
 * Records cold-start timing per named step. The constructor fixes the allowed step list and starts
 * a stopwatch. Each Mark checks the name, stores the milliseconds since the previous mark and
 * appends one JSON line through JsonlEventWriter; the last marked step is kept for the state
 * block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dratetra.Core.Diagnostics
{
    /// <summary>
    /// 启动耗时探针 — 冷启动每一步落盘 {与 JsonlEventWriter 的按天 JSONL 同格式, startup-*.jsonl}。
    /// 步骤名由宿主传入（与 StartupSteps 1:1 校验 — 该清单属于外壳, 不在 Core）,
    /// Core 只负责记账: 计时 + 落盘 + {LastReachedStep}。
    /// 落盘是背景诊断职能, 绝不可阻塞启动 — _writer 内部已异步串行写入。
    /// </summary>
    public sealed class StartupProbe
    {
        private readonly JsonlEventWriter _writer;
        private readonly string[] _steps;
        private long _lastMarkMs;
        private readonly Stopwatch _sw = new Stopwatch();
        private readonly Dictionary<string, long> _elapsed = new Dictionary<string, long>();
        private string _last = ""; // 最近一步 — 还没标过时为 ""

        public StartupProbe(string jsonlDir, string stepsCommaSeparated)
        {
            _writer = new JsonlEventWriter(jsonlDir, "startup-");
            // Names are trimmed, so a list written as "a, b" still matches Mark("b").
            _steps = stepsCommaSeparated.Split(',');
            for (int i = 0; i < _steps.Length; i++) _steps[i] = _steps[i].Trim();
            _sw.Start();
        }

        /// <summary>最近一步 — 无步时为 ""。</summary>
        public string LastReachedStep { get { return _last; } }

        public bool Reached(string step) { return _elapsed.ContainsKey(step); }

        public long ElapsedMsOf(string step)
        {
            long ms;
            // -1 means the step was never marked.
            return _elapsed.TryGetValue(step, out ms) ? ms : -1;
        }

        /// <summary>标一步; 未知步骤 → ArgumentException, 防步骤名错位。</summary>
        public void Mark(string step)
        {
            if (Array.IndexOf(_steps, step) < 0) throw new ArgumentException("未知探针步骤: " + step, "step");
            long ms = _sw.ElapsedMilliseconds;
            // Deltas are per step, not cumulative: the first mark measures from construction, and
            // later ones from the previous mark.
            long delta = ms - _lastMarkMs;
            _lastMarkMs = ms;
            // Marking a step again overwrites its stored delta but still appends another line.
            _elapsed[step] = delta;
            _last = step;
            _writer.AppendRaw("{\"t\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\",\"step\":\"" + step + "\",\"elapsed\":" + delta + "}");
        }

        /// <summary>状态块 — {"last":"&lt;最近一步&gt;"} 格式。</summary>
        public string SerializeState() { return "{\"last\":\"" + _last + "\"}"; }
    }
}
