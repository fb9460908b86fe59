using System;

namespace Dratetra.Core.Common
{
    /// <summary>
    /// 文件名净化 + 不重名 — 离屏 xUnit 可测。
    /// <para>按区域写列值当文件名可能含非法字符 <c>\ / : * ? &lt; &gt; |</c> → SaveAs 抛 COMException；
    ///     名过长或撞名 → 覆盖静默。所以文件名必须经此工具拼装，含 UniquePath 不重名。</para>
    /// <para>自身不做文件 I/O — 是否存在由调用方传入的闭包判断。</para>
    /// </summary>
    public static class FileNameSanitizer
    {
        /// <summary>基名长度上限（为路径可读性取 100）。</summary>
        public const int MaxBaseLength = 100;

        /// <summary>默认扩展名。</summary>
        public const string Extension = ".xlsx";

        /// <summary>空白占位 — 空串或裁剪后为空时。</summary>
        public const string Fallback = "工作簿";

        /// <summary>文件系统非法字符替换为 `_` + 去除首尾空白/点。
        /// null/空 → 返回兜底名。</summary>
        public static string Sanitize(string? raw)
        {
            var s = raw ?? string.Empty;
            foreach (var ch in System.IO.Path.GetInvalidFileNameChars())
                s = s.Replace(ch, '_');
            // Leading and trailing spaces and dots are stripped after replacement, so "..."
            // becomes the fallback name.
            s = s.Trim(' ', '.');
            return s.Length == 0 ? Fallback : s;
        }

        /// <summary>同名追加序号 + 长度截断 — 纯函数, 可离屏 xUnit 测。
        /// <para>流程：净化 → 截断至 <see cref="MaxBaseLength"/> →
        /// 拼 folderPath\base.xlsx → 撞名依次试 " (2)"..." (N)" 后缀, 后缀长度计入 <see cref="MaxBaseLength"/>。</para>
        /// <para><paramref name="exists"/> 闭包判文件存在 — 测试喂假闭包、运行喂 File.Exists。</para>
        /// </summary>
        public static string UniquePath(string folderPath, string baseName, Func<string, bool> exists) =>
            UniquePath(folderPath, baseName, Extension, exists);

        /// <summary>同 <see cref="UniquePath(string, string, Func{string, bool})"/> 但可指定扩展名（如 .xlsm）。</summary>
        public static string UniquePath(string folderPath, string baseName, string extension, Func<string, bool> exists)
        {
            if (folderPath is null) throw new ArgumentNullException(nameof(folderPath));
            if (exists is null) throw new ArgumentNullException(nameof(exists));
            var ext = string.IsNullOrEmpty(extension) ? Extension : extension;
            // Accepts "xlsm" as well as ".xlsm".
            if (!ext.StartsWith(".", StringComparison.Ordinal)) ext = "." + ext;
            var fileBase = Sanitize(baseName);
            // Truncation happens after sanitizing, so the 100-character limit applies to the final
            // base name.
            if (fileBase.Length > MaxBaseLength) fileBase = fileBase.Substring(0, MaxBaseLength);
            var candidate = System.IO.Path.Combine(folderPath, fileBase + ext);
            if (!exists(candidate)) return candidate;
            int n = 2;
            // Loops until exists returns false; a predicate that always returns true never ends.
            while (true)
            {
                // 后缀 " (N)" 计入长度: 基名 + 后缀 ≤ MaxBaseLength。
                var suffix = " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
                var budget = MaxBaseLength - suffix.Length;
                // The base is cut again per attempt so base plus suffix stays within 100, e.g. a
                // 100-character base becomes 96 characters plus " (2)".
                var stem = fileBase.Length > budget ? fileBase.Substring(0, budget) : fileBase;
                candidate = System.IO.Path.Combine(folderPath, stem + suffix + ext);
                if (!exists(candidate)) return candidate;
                n++;
            }
        }
    }
}
