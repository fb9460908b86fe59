/*
 * Keeps a small JSON list of installed module files, each with a hash and a license tag. Read
 * parses the whole file through JsonMini and skips items that have no file name. Set and Remove
 * each read the current list, change it in memory and rewrite the whole file through Write. Both
 * run under one shared lock, so two updates in this process do not interleave. Names match
 * ignoring case, so a Set for "Amount.enc" replaces an existing "amount.enc" entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Dratetra.Core.Ocr;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 已安装 .enc 模块的登记文件（user-modules.json）：JSON 数组，每个已装模块一项，每项一行：
    /// [{"file":"amount.enc","sha":"&lt;安装包 SHA-256 小写十六进制&gt;","license":"free"}]
    /// 文件名不区分大小写；文件缺失或损坏按空登记处理。
    /// </summary>
    public static class UserModuleRegistry
    {
        /// <summary>
        /// One registry item; the fields default to empty strings and "free", so a partly filled
        /// item still writes valid JSON.
        /// </summary>
        public sealed class Entry
        {
            public string File = "";
            public string Sha = "";
            public string License = "free";
        }

        /// <summary>
        /// Serialises Set and Remove within this process; Read on its own takes no lock.
        /// </summary>
        private static readonly object Gate = new object();

        public static List<Entry> Read(string registryPath)
        {
            var list = new List<Entry>();
            try
            {
                if (string.IsNullOrEmpty(registryPath) || !File.Exists(registryPath)) return list;
                JsonValue root = JsonMini.Parse(File.ReadAllText(registryPath, Encoding.UTF8));
                // If the root is not an array, Array is empty and the loop adds nothing.
                foreach (JsonValue item in root.Array)
                {
                    string file = OcrJsonHelper.GetString(item, "file");
                    // Items without a file name are dropped here; the next Set or Remove writes
                    // the list back without them.
                    if (file.Length == 0) continue;
                    list.Add(new Entry
                    {
                        File = file,
                        Sha = OcrJsonHelper.GetString(item, "sha"),
                        License = OcrJsonHelper.GetString(item, "license", "free"),
                    });
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is UnauthorizedAccessException)
            {
                // 损坏的登记文件 = 无登记。
            }
            return list;
        }

        /// <summary>登记（或覆盖同名登记）一个已装模块。</summary>
        public static void Set(string registryPath, string fileName, string sha, string license)
        {
            lock (Gate)
            {
                List<Entry> list = Read(registryPath);
                // Removing before adding leaves one entry for this name. A null sha is stored as
                // "", and a null or empty license is stored as "free".
                list.RemoveAll(e => string.Equals(e.File, fileName, StringComparison.OrdinalIgnoreCase));
                list.Add(new Entry { File = fileName, Sha = sha ?? "", License = string.IsNullOrEmpty(license) ? "free" : license });
                Write(registryPath, list);
            }
        }

        /// <summary>去掉某文件的登记；不存在时不变。</summary>
        public static void Remove(string registryPath, string fileName)
        {
            lock (Gate)
            {
                List<Entry> list = Read(registryPath);
                // RemoveAll returns how many entries it removed. The file is rewritten only when
                // that count is above zero, so removing an unknown name never creates the file.
                if (list.RemoveAll(e => string.Equals(e.File, fileName, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    Write(registryPath, list);
                }
            }
        }

        private static void Write(string registryPath, List<Entry> list)
        {
            var sb = new StringBuilder("[");
            for (int i = 0; i < list.Count; i++)
            {
                // Each entry goes on its own line after "[", with ",\n" between entries; an empty
                // list writes "[\n]\n".
                sb.Append(i == 0 ? "\n" : ",\n")
                  .Append("{\"file\":\"").Append(JsonLite.Esc(list[i].File))
                  .Append("\",\"sha\":\"").Append(JsonLite.Esc(list[i].Sha))
                  .Append("\",\"license\":\"").Append(JsonLite.Esc(list[i].License)).Append("\"}");
            }
            sb.Append("\n]\n");
            string dir = Path.GetDirectoryName(registryPath);
            // GetDirectoryName is empty for a bare file name; then the file lands in the current
            // directory and no folder is created.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(registryPath, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
