/*
 * Late-bound COM automation helpers. Create resolves a ProgID and instantiates it, falling back to
 * a CLSID for KWPP.Application. Connect and ConnectKwpp take an instance from a per-thread
 * ComAppCache through the replaceable Factory and prepare it. Get, GetAt, Call, CallVoid and Set
 * all go through InvokeMember, which retries server-busy COM errors; GetAt and Call also fall back
 * between property and method binding.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Dratetra.DemoBridge {
    /// <summary>COM 注册永久缺失（0x80040154 / REGDB_E_CLASSNOTREG）。重试无意义，调用方应立刻停止重试。</summary>
    internal sealed class ComRegistrationMissingException : InvalidOperationException {
        public ComRegistrationMissingException(string message) : base(message) { }
    }

    internal static class OfficeCom {
        /// <summary>
        /// InvokeMember retries busy errors while under 15 s, sleeping 400 ms between tries, so a
        /// call that fails instantly is attempted about 38 times.
        /// </summary>
        private const int ComRetryBudgetMs = 15_000;
        private const int ComRetryDelayMs = 400;
        /// <summary>
        /// Total time ConnectKwpp keeps retrying before it gives up.
        /// </summary>
        private const int KwppConnectBudgetMs = 60_000;

        /// <summary>
        /// Each thread sees its own cache, which Cache creates lazily.
        /// </summary>
        [ThreadStatic] private static ComAppCache _cache;
        private static ComAppCache Cache { get { return _cache ?? (_cache = new ComAppCache(IsAlive)); } }
        /// <summary>
        /// Clears only the calling thread's cache and restores the real Create factory.
        /// </summary>
        internal static void ResetCacheForTests() { _cache = null; Factory = Create; }
        private static bool IsAlive(object app) {
            // A cached object counts as alive if reading its Visible property does not throw.
            try { Get(app, "Visible"); return true; } catch { return false; }
        }
        // COM 创建类型：按 HResult 判定 COM 注册永久缺失，供不该重试的调用方特判。
        public static object Create(string progId) {
            bool kwpp = string.Equals(progId, "KWPP.Application", StringComparison.OrdinalIgnoreCase);
            Type type = Type.GetTypeFromProgID(progId);
            bool byClsid = false;
            // ProgID 未注册时按 CLSID 创建
            if (type == null && kwpp) {
                type = Type.GetTypeFromCLSID(KwppApplicationClsid);
                byClsid = type != null;
            }
            // Both a missing ProgID and a missing CLSID end here as the non-retryable exception.
            if (type == null) throw new ComRegistrationMissingException(kwpp
                ? "找不到 WPS 演示的 COM 注册（KWPP.Application / CLSID " + KwppApplicationClsid.ToString("B") + "）"
                : "找不到 COM 组件：" + progId);
            object app;
            try {
                app = Activator.CreateInstance(type);
            } catch (COMException ex) when (ex.HResult == unchecked((int)0x80040154)) {
                throw new ComRegistrationMissingException("WPS 演示的 COM 组件未注册（0x80040154）：" + progId);
            }
            if (app == null) throw new InvalidOperationException("无法创建 COM 组件：" + progId);
            if (byClsid) Log.Write("KWPP.Application 的 ProgID 未注册，已按 CLSID " + KwppApplicationClsid.ToString("B") + " 创建");
            return app;
        }

        // 取缓存的 COM 实例，没有时通过 Factory 新建。
        public static object Connect(string progId) {
            bool created;
            object app = Cache.GetOrCreate(progId, Factory, out created);
            // A freshly created server gets 600 ms before the first property set.
            if (created) System.Threading.Thread.Sleep(600);
            Set(app, "Visible", true);
            Set(app, "DisplayAlerts", false);
            return app;
        }

        // WPS 演示刚弹窗时首个 COM 调用可能失败：每次重试都丢弃缓存实例重新获取。
        public static object ConnectKwpp() {
            var watch = Stopwatch.StartNew();
            Exception last = null;
            for (int attempt = 1; ; attempt++) {
                try {
                    bool created;
                    object app = Cache.GetOrCreate("KWPP.Application", Factory, out created);
                    if (created) System.Threading.Thread.Sleep(1500);
                    // Reading Presentations.Count checks that the server answers calls before the
                    // instance is returned.
                    Get(Get(app, "Presentations"), "Count");
                    Set(app, "Visible", true);
                    DisableKwppAlerts(app);
                    return app;
                } catch (ComRegistrationMissingException) {
                    throw;
                } catch (Exception exc) {
                    last = exc;
                    Cache.Forget("KWPP.Application");
                    Log.Write("连接 KWPP 失败（第 " + attempt.ToString() + " 次，" + watch.ElapsedMilliseconds.ToString() + " ms）：" + exc.Message);
                    // The budget is checked after each failure, so the last attempt can start just
                    // under 60 s and the total can exceed the budget by one attempt.
                    if (watch.ElapsedMilliseconds >= KwppConnectBudgetMs) break;
                    System.Threading.Thread.Sleep(1000);
                }
            }
            throw new InvalidOperationException("无法连接 WPS 演示（KWPP.Application），请确认 WPS 演示已正常打开、没有弹窗遮挡后重试" + (last == null ? "" : "：" + last.Message), last);
        }

        public static void ForgetKwpp() {
            Cache.Forget("KWPP.Application");
        }

        /// <summary>
        /// Tries DisplayAlerts = 1 first. If that fails with a busy error it stops there; otherwise
        /// it tries false, and a failure there is only logged.
        /// </summary>
        private static void DisableKwppAlerts(object app) {
            try {
                Set(app, "DisplayAlerts", 1);
                return;
            } catch (Exception exc) {
                Log.Write("[kwpp] 设置 DisplayAlerts=1 失败：" + exc.Message);
                if (IsBusy(exc)) return;
            }
            try {
                Set(app, "DisplayAlerts", false);
            } catch (Exception exc) {
                Log.Write("[kwpp] 关闭 DisplayAlerts 失败，继续生成：" + exc.Message);
            }
        }

        // RPC_E_CALL_REJECTED 等“服务端忙”类错误
        private static bool IsBusy(Exception exc) {
            while (exc is TargetInvocationException && exc.InnerException != null) exc = exc.InnerException;
            // An error counts as busy when, after unwrapping any TargetInvocationException chain,
            // it is a COMException whose HRESULT is one of the three listed values.
            var com = exc as COMException;
            if (com == null) return false;
            uint hr = unchecked((uint)com.HResult);
            return hr == 0x80010001u || hr == 0x8001010Au || hr == 0x8001010Bu;
        }

        private static object InvokeMember(object target, string name, BindingFlags flags, object[] args) {
            var watch = Stopwatch.StartNew();
            while (true) {
                try {
                    return target.GetType().InvokeMember(name, flags, null, target, args);
                } catch (Exception exc) when (IsBusy(exc) && watch.ElapsedMilliseconds < ComRetryBudgetMs) {
                    Log.Write("[com] " + name + " 忙，稍后重试：" + exc.Message);
                    System.Threading.Thread.Sleep(ComRetryDelayMs);
                }
            }
        }

        public static object Get(object target, string name) {
            return GetAt(target, name, Array.Empty<object>());
        }

        public static object GetAt(object target, string name, params object[] args) {
            try {
                // A null result counts as failure, so GetAt never returns null.
                return InvokeMember(target, name, BindingFlags.GetProperty, args) ?? throw new InvalidOperationException("COM 属性返回 null：" + name);
            } catch (Exception first) {
                // A busy error means InvokeMember already used its retry budget, so the other
                // binding is not tried.
                if (IsBusy(first)) throw;
                try {
                    return InvokeMember(target, name, BindingFlags.InvokeMethod, args) ?? throw new InvalidOperationException("COM 方法返回 null：" + name);
                } catch (Exception second) {
                    if (IsBusy(second)) throw;
                    // When both bindings fail, the first error is rethrown with its original stack
                    // trace and the second is discarded.
                    ExceptionDispatchInfo.Capture(first).Throw();
                    throw;
                }
            }
        }

        /// <summary>
        /// Same as GetAt with the order reversed: method first, then property.
        /// </summary>
        public static object Call(object target, string name, params object[] args) {
            try {
                return InvokeMember(target, name, BindingFlags.InvokeMethod, args) ?? throw new InvalidOperationException("COM 方法返回 null：" + name);
            } catch (Exception first) {
                if (IsBusy(first)) throw;
                try {
                    return InvokeMember(target, name, BindingFlags.GetProperty, args) ?? throw new InvalidOperationException("COM 属性返回 null：" + name);
                } catch (Exception second) {
                    if (IsBusy(second)) throw;
                    ExceptionDispatchInfo.Capture(first).Throw();
                    throw;
                }
            }
        }

        /// <summary>
        /// Unlike Call, CallVoid allows a null result and has no property fallback.
        /// </summary>
        public static void CallVoid(object target, string name, params object[] args) {
            InvokeMember(target, name, BindingFlags.InvokeMethod, args);
        }

        public static void Set(object target, string name, object value) {
            InvokeMember(target, name, BindingFlags.SetProperty, new object[] { value });
        }

        /// <summary>
        /// Runs an optional step, logging and swallowing any exception.
        /// </summary>
        public static void Try(Action action) {
            try {
                action();
            } catch (Exception exc) {
                Log.Write("[try] " + exc.Message);
            }
        }

        /// <summary>
        /// These conversions use the invariant culture, so values read the same under any locale.
        /// </summary>
        public static double AsDouble(object value) {
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public static int AsInt(object value) {
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static string AsString(object value) {
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        private static readonly Guid KwppApplicationClsid = new Guid("44720441-94BF-4940-926D-4F38FECF2A48");

        /// <summary>
        /// Shared by all threads. Program replaces it when the Mono.Runtime type is present, and
        /// ResetCacheForTests restores Create.
        /// </summary>
        internal static System.Func<string, object> Factory = Create;
    }
}
