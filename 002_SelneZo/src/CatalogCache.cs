/*
 * Keeps a process-wide list of server modules, filled either from the catalog text fetched over
 * HTTP or from the on-disk copy of the last good fetch. EnsureDiskCacheLoaded gives a quick
 * offline fill. EnsureLoaded tries the network, replaces the list and rewrites the disk copy on
 * success. Set replaces the list with one that is already merged. All three take the same lock,
 * and once _loaded is true EnsureLoaded stops fetching.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Dratetra.Core.Modules;
using Dratetra.Core.Services;

namespace SelneZo
{
    /// <summary>
    /// 目录缓存：从服务器的 catalog.txt 拉取并解析，填充全局 Modules。
    /// 拉取成功时同时刷新磁盘缓存；拉取失败时进入 60 秒冷却，并在 Modules 为空时回退磁盘缓存。
    /// </summary>
    public static class CatalogCache
    {
        /// <summary>
        /// Guards Modules, _loaded and _failAt; LoadDiskCacheLocked relies on its callers already
        /// holding it.
        /// </summary>
        private static readonly object Lock = new object();
        // 最近一次失败的时间；失败后冷却 60 秒内不再重试。
        private static DateTime _failAt = DateTime.MinValue;
        /// <summary>全局可用模块列表；Ribbon 据此构建菜单。</summary>
        public static List<ServerCatalogParser.ServerModule> Modules { get; } =
            new List<ServerCatalogParser.ServerModule>();
        /// <summary>
        /// Set only after a network parse yields modules, or by Set; a disk-cache fill leaves it
        /// false, so a later EnsureLoaded still fetches fresh data.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// 从磁盘缓存静默填充内存模块表：无网或网络慢时也能看到上次抓到的模块。
        /// 之后 EnsureLoaded 成功时会覆盖为网络最新。
        /// </summary>
        public static void EnsureDiskCacheLoaded()
        {
            // The unlocked check skips the lock once anything is present; it is repeated inside
            // the lock because another thread may have filled the list in the meantime.
            if (_loaded || Modules.Count > 0)
                return;
            lock (Lock)
            {
                if (_loaded || Modules.Count > 0)
                    return;
                LoadDiskCacheLocked();
            }
        }

        private static void LoadDiskCacheLocked()
        {
            // Never overwrites a non-empty list, so after a network failure the data already in
            // memory wins over the disk copy.
            if (Modules.Count > 0)
                return;
            try
            {
                if (!CatalogDiskCache.TryLoad(CatalogDiskCache.DefaultPath(), out string text))
                    return;
                var parsed = ServerCatalogParser.Parse(text);
                // An empty parse leaves Modules untouched rather than clearing it.
                if (parsed.Count == 0)
                    return;
                Modules.AddRange(parsed);
            }
            catch
            {
                // 磁盘缓存损坏等 —— 忽略
            }
        }

        public static void EnsureLoaded()
        {
            if (_loaded)
                return;
            lock (Lock)
            {
                // Rechecked under the lock so that callers who were waiting return once another
                // thread's fetch has succeeded.
                if (_loaded)
                    return;

                // 失败冷却：最近 60 秒内失败过就静默跳过。
                if ((DateTime.UtcNow - _failAt).TotalSeconds < 60)
                    return;

                // Cooldown example: with _failAt set at T, a call at T+30s returns silently and
                // one at T+61s tries again; the initial MinValue lets the first call through.
                try
                {
                    // A blank server URL skips the network and uses only the disk copy, without
                    // starting the cooldown; a trailing '/' is trimmed so the joined path has a
                    // single slash before catalog.txt.
                    string url = AppConfig.Load().MallServerUrl.Trim().TrimEnd('/');
                    if (string.IsNullOrEmpty(url))
                    {
                        LoadDiskCacheLocked();
                        return;
                    }

                    // Blocks the calling thread for up to 15 seconds; a timeout, a non-success
                    // status or a read error all land in the catch below.
                    using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                    using (var resp = client.GetAsync(url + "/catalog.txt").GetAwaiter().GetResult())
                    {
                        resp.EnsureSuccessStatusCode();
                        string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        var parsed = ServerCatalogParser.Parse(text);
                        // 解析出 0 模块视为失败：保留现有 Modules 并进入失败冷却
                        if (parsed.Count == 0)
                        {
                            // Zero modules counts as a failure: the cooldown starts, the disk copy
                            // fills the list only if it is empty, and _loaded stays false so a
                            // retry happens after 60 seconds.
                            _failAt = DateTime.UtcNow;
                            LoadDiskCacheLocked();
                            return;
                        }
                        // The list is replaced only after a non-empty parse, so a bad response
                        // never empties it.
                        Modules.Clear();
                        Modules.AddRange(parsed);
                        // 网络 catalog 成功 → 刷新磁盘缓存
                        CatalogDiskCache.Save(text, CatalogDiskCache.DefaultPath());
                        // 解析成功才置标志
                        _loaded = true;
                    }
                }
                catch
                {
                    // 网络失败 → 进入失败冷却，回退磁盘缓存
                    _failAt = DateTime.UtcNow;
                    // Network failures start the same 60-second cooldown and fall back to disk
                    // only when the list is still empty.
                    LoadDiskCacheLocked();
                }
            }
        }

        /// <summary>用已合并的模块列表替换缓存，并标记为已加载。</summary>
        public static void Set(IEnumerable<ServerCatalogParser.ServerModule> merged)
        {
            // Marks the cache loaded, which stops later EnsureLoaded fetches; an empty merged list
            // still counts as loaded.
            lock (Lock)
            {
                Modules.Clear();
                Modules.AddRange(merged);
                _loaded = true;
            }
        }
    }
}
