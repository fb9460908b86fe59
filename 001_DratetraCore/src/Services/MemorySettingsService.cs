/*
 * Holds settings in a process-local dictionary with ordinal, case-sensitive keys. Values vanish
 * with the process, and a missing key reads as null.
 */
using System;
using System.Collections.Generic;

namespace Dratetra.Core.Services;

/// <summary>进程内设置(内存字典,不持久化)。</summary>
public sealed class MemorySettingsService : ISettingsService
{
    private readonly Dictionary<string, string> _store = new Dictionary<string, string>(StringComparer.Ordinal);

    public string? Get(string key)
        => _store.TryGetValue(key, out var v) ? v : null;

    public void Set(string key, string value) => _store[key] = value;
}
