/*
 * Wraps a feature so each run emits one telemetry event. A normal return emits an "op" event with
 * duration and ok/fail, and a throw emits an "err" event with exception details before the
 * exception is rethrown unchanged. Every run, successful or not, appends the feature Id to a
 * process-wide queue of the last five Ids, and error events carry that queue. Telemetry calls are
 * wrapped so their own failures never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace Dratetra.Core.Diagnostics
{
    /// <summary>
    /// 功能执行遥测装饰器 — 包 FeatureRegistry 返回的 IFeature, 埋 op/err 线时序。
    /// <para>包装 IFeature 即可拦截 ExecuteAsync(object, ct) — 真实线时序。</para>
    /// <para>op 含 Mode（调用时的 context 类型名作上下文）, err 含 StackTop/InnerChain/Trail——
    /// 报错 JSONL Trail 可复用同一份事件流尾部。</para>
    /// </summary>
    public sealed class TelemetryFeatureProxy : IFeature
    {
        private readonly IFeature _inner;
        private readonly ITelemetryService _telemetry;
        private const int TrailCapacity = 5;
        /// <summary>最近 N 个功能 Id 滚动队列（线程安全, 进程级）。</summary>
        private static readonly Queue<string> Trail = new Queue<string>();
        /// <summary>
        /// Queue&lt;T&gt; is not thread-safe, so every read and write of Trail locks on this
        /// object.
        /// </summary>
        private static readonly object TrailGate = new object();

        public TelemetryFeatureProxy(IFeature inner, ITelemetryService telemetry)
        {
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
            _telemetry = telemetry ?? throw new ArgumentNullException(nameof(telemetry));
        }

        /// <summary>
        /// Identity and readiness pass straight through, so the proxy can stand wherever the inner
        /// feature is expected.
        /// </summary>
        public string Id { get { return _inner.Id; } }
        public string Name { get { return _inner.Name; } }
        public string Group { get { return _inner.Group; } }
        public bool IsReady { get { return _inner.IsReady; } }

        /// <summary>报错 JSONL Trail — 功能调用滚动队列, 异常报错附带。</summary>
        public static string[] RecentTrail()
        {
            lock (TrailGate) return Trail.ToArray();
        }

        /// <summary>重置 trail。</summary>
        public static void ResetTrail()
        {
            lock (TrailGate) Trail.Clear();
        }

        public async Task<FeatureResult> ExecuteAsync(object context, CancellationToken ct)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var result = await _inner.ExecuteAsync(context, ct).ConfigureAwait(false);
                sw.Stop();
                // A cancelled or faulted run never reaches this line; the catch branch times and
                // reports it instead.
                PushTrail(_inner.Id);
                TrackOp(result, sw.ElapsedMilliseconds, context);
                return result;
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Pushing before TrackError means the error's Trail ends with this failing
                // feature's Id.
                PushTrail(_inner.Id);
                TrackError(ex, sw.ElapsedMilliseconds, context);
                // A bare throw keeps the original stack trace, which TopFrames has already read.
                throw;
            }
        }

        private static void PushTrail(string id)
        {
            lock (TrailGate)
            {
                // Enqueuing and then trimming keeps at most TrailCapacity (5) entries, so a sixth
                // Id drops the oldest.
                Trail.Enqueue(id);
                while (Trail.Count > TrailCapacity) Trail.Dequeue();
            }
        }

        private void TrackOp(FeatureResult result, long ms, object context)
        {
            // Any exception from Track is swallowed, so a telemetry failure cannot turn a
            // successful feature run into an error.
            try
            {
                // Mode records the context's runtime type name, or "" when context is null.
                _telemetry.Track(new TrackedEvent
                {
                    Type = "op",
                    Op = _inner.Id,
                    Mode = context?.GetType().Name ?? "",
                    Result = IsOk(result) ? "ok" : "fail",
                    DurationMs = ms,
                });
            }
            catch { /* 遥测异常绝不向上传 */ }
        }

        private void TrackError(Exception ex, long ms, object context)
        {
            try
            {
                _telemetry.Track(new TrackedEvent
                {
                    Type = "err",
                    Op = _inner.Id,
                    Mode = context?.GetType().Name ?? "",
                    Result = "fail",
                    DurationMs = ms,
                    Error = new ErrorInfo
                    {
                        Type = ex.GetType().Name,
                        Message = ex.Message ?? "",
                        StackTop = TopFrames(ex),
                        InnerChain = BuildInnerChain(ex),
                        Trail = RecentTrail(),
                    },
                });
            }
            catch { /* 遥测异常绝不向上传 */ }
        }

        private static bool IsOk(FeatureResult result)
        {
            // Only Failed counts as failure: Success and Info both report "ok", and a null result
            // reports "fail".
            return result != null && result.Status != FeatureStatus.Failed;
        }

        /// <summary>栈顶框架 — 跳过 async/state machine 框架(System.* + `<>` / `d__` / MoveNext), 保留业务方法名, 最多 10 个。</summary>
        private static string[] TopFrames(Exception ex)
        {
            // This reads the exception's own trace, where it arose; frames are filtered below to
            // reach business methods.
            var trace = new StackTrace(ex, fNeedFileInfo: true);
            var frames = trace.GetFrames();
            if (frames == null || frames.Length == 0) return System.Array.Empty<string>();
            var list = new List<string>();
            foreach (var f in frames)
            {
                var m = f.GetMethod();
                if (m == null) continue;
                var typeName = m.DeclaringType?.Name ?? "";
                var typeFull = m.DeclaringType?.FullName ?? "";
                // Frames from task plumbing, from this proxy, from MoveNext and from
                // compiler-generated types (names containing "<>" or "d__") are skipped, so the
                // list starts at feature code.
                if (typeFull.StartsWith("System.Threading.Tasks", StringComparison.Ordinal) ||
                    typeFull.StartsWith("System.Runtime.CompilerServices", StringComparison.Ordinal) ||
                    typeFull.StartsWith("System.Runtime.ExceptionServices", StringComparison.Ordinal) ||
                    typeFull == typeof(TelemetryFeatureProxy).FullName ||
                    m.Name == "MoveNext" ||
                    typeName.IndexOf("<>", StringComparison.Ordinal) >= 0 ||  // c__DisplayClass / <>c
                    typeName.IndexOf("d__", StringComparison.Ordinal) >= 0)   // async 状态机类 d__N
                    continue;
                var file = f.GetFileName();
                var line = f.GetFileLineNumber();
                var label = $"{typeName}.{m.Name}";
                // File and line appear only when symbol information yields a positive line number;
                // otherwise the entry is just Type.Method.
                list.Add(line > 0 ? $"{label} ({file}:{line})" : label);
                if (list.Count >= 10) break;
            }
            return list.ToArray();
        }

        /// <summary>InnerException 链（外→内, " → " 分隔类型名）。</summary>
        private static string BuildInnerChain(Exception ex)
        {
            var sb = new StringBuilder();
            var e = ex;
            // Example: a TargetInvocationException wrapping a NullReferenceException yields
            // "TargetInvocationException → NullReferenceException".
            while (e != null)
            {
                if (sb.Length > 0) sb.Append(" → ");
                sb.Append(e.GetType().Name);
                e = e.InnerException;
            }
            return sb.ToString();
        }
    }
}
