/*
 * Keeps the most recent catalog text on disk as a fallback for failed refreshes. Save writes a
 * uniquely named temporary file beside the target and swaps it in, swallowing every error. TryLoad
 * reports a missing, blank or unreadable file as false with an empty string. The caller supplies
 * the path, typically from DefaultPath.
 */
using System;
using System.IO;
using System.Text;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 离线兜底：磁盘缓存最近一次商城目录。
    /// 每次视图刷新成功写入、失败时读回；路径由调用方注入，Core 不依赖 Office。
    /// </summary>
    public static class CatalogDiskCache
    {
        /// <summary>默认缓存路径：%LOCALAPPDATA%\DratetraOffice\catalog-cache.txt。</summary>
        public static string DefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DratetraOffice", "catalog-cache.txt");
        }

        /// <summary>写原始目录文本；任何失败静默忽略（不影响主流程）。</summary>
        public static void Save(string rawCatalog, string path)
        {
            // Blank text returns before touching disk, so an empty download never overwrites the
            // last good cache.
            if (string.IsNullOrWhiteSpace(rawCatalog))
            {
                return;
            }
            string tmp = null;
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // The temporary name carries a fresh GUID and sits in the target's own directory,
                // so concurrent saves don't share a file and the replace stays on one volume.
                tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, rawCatalog, new UTF8Encoding(false));
                // 同目录临时文件 + 原子替换。
                try
                {
                    // File.Replace throws FileNotFoundException when no cache exists yet, so the
                    // first save falls back to Move. An IOException, such as one from a briefly
                    // locked target, gets one more identical attempt.
                    File.Replace(tmp, path, null);
                }
                catch (FileNotFoundException)
                {
                    File.Move(tmp, path);
                }
                catch (IOException)
                {
                    try
                    {
                        File.Replace(tmp, path, null);
                    }
                    catch (FileNotFoundException)
                    {
                        File.Move(tmp, path);
                    }
                }
                // Cleared only once the file is in place. A non-null value tells the finally block
                // that a leftover temp file may need deleting.
                tmp = null;
            }
            catch
            {
            }
            finally
            {
                if (tmp != null)
                {
                    try
                    {
                        if (File.Exists(tmp))
                        {
                            File.Delete(tmp);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>读缓存原始文本；无缓存或读失败返回 false（rawCatalog 置空）。</summary>
        public static bool TryLoad(string path, out string rawCatalog)
        {
            rawCatalog = "";
            try
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                string raw = File.ReadAllText(path, Encoding.UTF8);
                // A leading U+FEFF left in the text is dropped, so callers get the same content
                // whether or not the file starts with a byte order mark.
                if (raw.Length > 0 && raw[0] == '\uFEFF')
                {
                    raw = raw.Substring(1); // 兼容历史 UTF8BOM 写入
                }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return false;
                }
                rawCatalog = raw;
                return true;
            }
            catch
            {
                rawCatalog = "";
                return false;
            }
        }
    }
}
