/*
 * Keeps one automation application object per ProgID, matched case-insensitively, and hands it
 * back while the supplied isAlive check passes. A missing or dead entry is replaced by what the
 * factory returns, and created reports which case happened.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.DemoBridge {
    /// <summary>
    /// 按 ProgID 缓存已启动的自动化应用实例；OfficeCom 每个线程持有一份，因此不加锁。
    /// </summary>
    internal sealed class ComAppCache {
        private readonly Func<object, bool> _isAlive;
        private readonly Dictionary<string, object> _apps = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public ComAppCache(Func<object, bool> isAlive) {
            _isAlive = isAlive;
        }

        // 缓存的实例仍响应时直接复用；否则丢弃并用 factory 新建。
        public object GetOrCreate(string progId, Func<string, object> factory, out bool created) {
            object app;
            if (_apps.TryGetValue(progId, out app) && _isAlive(app)) {
                created = false;
                return app;
            }
            // The stale entry is removed before factory runs, so if factory throws, no dead
            // instance is left for the next call.
            _apps.Remove(progId);
            app = factory(progId);
            _apps[progId] = app;
            created = true;
            return app;
        }

        public void Forget(string progId) {
            _apps.Remove(progId);
        }
    }
}
