/*
 * Unpacks an update zip over a target folder in two passes. The first pass checks every entry name
 * and collects the file entries. The second creates folders and writes each file, overwriting
 * existing ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Dratetra.Core.Services;

/// <summary>把更新包(zip)按包内相对路径覆盖到 imageRoot(如包内 pdf/** → &lt;vsto&gt;/pdf/)。
/// 条目名与验签同样规范化(\ → /);同名条目、绝对路径(/x、C:…)、.. / . / 空段一律整包拒绝
/// (InvalidOperationException),且先检查全部条目再写盘,拒绝时不落任何文件;坏 zip → InvalidDataException。</summary>
public static class ZipPatchReplacer
{
    public static void Replace(byte[] pkg, string imageRoot)
    {
        if (pkg == null || pkg.Length == 0) throw new InvalidDataException("更新包为空");
        using var ms = new MemoryStream(pkg);
        using var zip = new ZipArchive(ms, ZipArchiveMode.Read);
        // Names compare ignoring case, so "a/X.dll" and "A/x.dll" count as duplicates; directory
        // entries take part in this check too.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var files = new List<KeyValuePair<string, ZipArchiveEntry>>();
        foreach (var entry in zip.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (!seen.Add(name)) throw new InvalidOperationException("更新包含同名条目：" + name);
            if (name.EndsWith("/")) continue;   // 目录条目:文件落盘时自然建目录
            // Any colon is rejected, and "a//b" or "a/./b" fail on the empty or dot segment.
            if (name.StartsWith("/") || name.Contains(':') || name.Split('/').Any(s => s.Length == 0 || s == "." || s == ".."))
                throw new InvalidOperationException("更新包含非法路径：" + name);
            files.Add(new KeyValuePair<string, ZipArchiveEntry>(name, entry));
        }
        foreach (var f in files)
        {
            var dest = Path.Combine(imageRoot, f.Key.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var src = f.Value.Open();
            // FileMode.Create truncates an existing file before the copy.
            using var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None);
            src.CopyTo(dst);
        }
    }
}
