/*
 * Holds the add-in's process-wide state: one shared undo/redo history and the two telemetry
 * uploaders. Startup hands the uploaders in through SetUploaders. FlushTelemetryNow starts their
 * flushes on the thread pool, and StopUploaders detaches them and then disposes them at unload.
 * OperationHistory keeps undo entries in a list capped at 100 and redo entries in a stack, both
 * guarded by one lock. An entry moves between them only after its Undo or Redo call returns
 * without throwing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Services;

[assembly: InternalsVisibleTo("Dratetra.Tests")]

namespace SelneZo
{
    /// <summary>加载项的进程级组合根：撤销历史与遥测上传器。</summary>
    internal static class AppAssembly
    {
        /// <summary>
        /// Null when telemetry is off. Every reader copies the field into a local first, so a
        /// concurrent StopUploaders clearing it cannot null the reference between the check and the
        /// call.
        /// </summary>
        private static TelemetryUploader _uploader;
        private static L0Uploader _l0Uploader;

        /// <summary>全部可撤销操作的历史（功能区撤销/重做按钮使用）。</summary>
        public static OperationHistory Undo { get; } = new OperationHistory();

        /// <summary>
        /// Called with real uploaders only when telemetry is enabled, and with nulls by
        /// StopUploaders.
        /// </summary>
        internal static void SetUploaders(TelemetryUploader uploader, L0Uploader l0Uploader)
        {
            _uploader = uploader;
            _l0Uploader = l0Uploader;
        }

        /// <summary>加载项卸载时：停止并释放上传器。</summary>
        internal static void StopUploaders()
        {
            // The fields are cleared before disposing, so later flush requests see null and do
            // nothing. Each uploader is disposed in its own try, so a failure in the first does
            // not stop the second.
            var uploader = _uploader;
            var l0 = _l0Uploader;
            SetUploaders(null, null);
            try { uploader?.Dispose(); } catch { }
            try { l0?.Dispose(); } catch { }
        }

        /// <summary>立即在后台上传遥测（不等定时器）；未同意遥测时没有上传器，什么也不做。</summary>
        public static void FlushTelemetryNow()
        {
            var uploader = _uploader;
            var l0 = _l0Uploader;
            // Fire-and-forget: the tasks are not awaited, so this returns at once and any flush
            // error stays inside the task.
            if (uploader != null) Task.Run(() => uploader.FlushAsync());
            if (l0 != null) Task.Run(() => l0.FlushAsync());
        }
    }

    /// <summary>
    /// 撤销/重做历史。操作在撤销或重做时若拒绝执行（抛异常，例如区域已被手动修改），
    /// 该条目原样保留在原栈中，异常交给调用方提示用户。
    /// </summary>
    internal sealed class OperationHistory
    {
        /// <summary>与 Excel 的撤销深度一致，最旧的条目先丢弃。</summary>
        private const int MaxEntries = 100;
        /// <summary>
        /// One lock covers both collections, so moving an entry from one to the other and the
        /// CanUndo/CanRedo reads never see a half-finished move.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// A linked list rather than a stack, because the oldest entry must be dropped from the
        /// front when the cap is exceeded.
        /// </summary>
        private readonly LinkedList<IUndoableOperation> _undo = new LinkedList<IUndoableOperation>();
        private readonly Stack<IUndoableOperation> _redo = new Stack<IUndoableOperation>();

        public bool CanUndo { get { lock (_gate) return _undo.Count > 0; } }
        public bool CanRedo { get { lock (_gate) return _redo.Count > 0; } }

        /// <summary>记录一个已完成的操作；新操作使重做栈失效。</summary>
        public void Record(IUndoableOperation operation)
        {
            if (operation == null) return;
            lock (_gate)
            {
                _undo.AddLast(operation);
                // Recording the 101st operation removes the first one, so Count stays at 100.
                if (_undo.Count > MaxEntries) _undo.RemoveFirst();
                _redo.Clear();
            }
        }

        /// <summary>撤销最近一个操作并返回它；没有可撤销的操作时返回 null。</summary>
        public IUndoableOperation Undo()
        {
            lock (_gate)
            {
                if (_undo.Count == 0) return null;
                // The entry is only read here. If op.Undo throws, the removal and push below never
                // run and both collections are unchanged.
                var op = _undo.Last.Value;
                op.Undo();   // 拒绝时抛出，条目保留
                _undo.RemoveLast();
                _redo.Push(op);
                return op;
            }
        }

        /// <summary>重做最近撤销的操作并返回它；没有可重做的操作时返回 null。</summary>
        public IUndoableOperation Redo()
        {
            lock (_gate)
            {
                if (_redo.Count == 0) return null;
                var op = _redo.Peek();
                op.Redo();   // 拒绝时抛出，条目保留
                // The entry is popped only after Redo succeeded. Otherwise the same refusal rule
                // applies as in Undo.
                _redo.Pop();
                _undo.AddLast(op);
                return op;
            }
        }
    }
}
