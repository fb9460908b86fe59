/*
 * Extracts embedded cell pictures from an xlsx package and reads the picture id that a DISPIMG
 * formula points at. Read opens the stream as a zip and loads xl/cellimages.xml and its
 * relationships part. It maps each relationship id to a target, then walks every pic element: the
 * pic's name is the picture id, and its blip embed is the relationship id that gets resolved to a
 * package path whose bytes are copied. XML lookups go through Descendants, FirstDescendant and
 * ReadAttr, which compare local names only. Zip lookups go through FindEntry. A missing part,
 * malformed XML or a dangling relationship leaves the result shorter or empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace Dratetra.Core.Services
{
    /// <summary>
    /// 单元格图片（WPS「嵌入式图片 / DISPIMG」）。<para/>
    /// 图片并不是 `=DISPIMG(...)` 公式得出的值，而是统一存放在 `xl/cellimages.xml`，单元格
    /// 只在公式里记一个图片 ID（即 DISPIMG 的第一个参数）。<para/>
    /// 这里直接读 zip 包和 XML，只按本地名匹配节点，不依赖命名空间。
    /// </summary>
    public static class CellImageArchive
    {
        /// <summary>cellimages.xml 的大小上限。</summary>
        private const long MaxXmlBytes = 32L * 1024 * 1024;

        /// <summary>
        /// 读出 xlsx 里全部单元格图片。`cellimages.xml` 或其关系文件不存在时返回空列表；
        /// XML 畸形或关系指向不存在的媒体一律当成"读不到图片"，不抛异常。
        /// </summary>
        public static IReadOnlyList<CellImage> Read(Stream xlsx)
        {
            var result = new List<CellImage>();
            // A null stream gives the same empty list as a package that has no cell pictures.
            if (xlsx == null) return result;
            ZipArchive zip;
            // leaveOpen keeps the caller's stream open after the using block disposes the archive.
            // A stream that is not a zip makes the constructor throw InvalidDataException, which
            // becomes an empty result.
            try { zip = new ZipArchive(xlsx, ZipArchiveMode.Read, leaveOpen: true); }
            catch (InvalidDataException) { return result; }
            using (zip)
            {
                string? xml = ReadEntryText(zip, "xl/cellimages.xml");
                string? rels = ReadEntryText(zip, "xl/_rels/cellimages.xml.rels");
                // Both parts are required, because without the relationships there is no way to
                // turn a blip's embed id into a media path. ReadEntryText also returns null when a
                // part exceeds MaxXmlBytes.
                if (xml is null || rels is null) return result;

                var relToMedia = ReadRelationships(rels);
                if (relToMedia.Count == 0) return result;

                XmlDocument document;
                // XmlResolver is null so parsing does not fetch external resources referenced by
                // the document. A parse error means no pictures.
                try { document = new XmlDocument { XmlResolver = null }; document.LoadXml(xml); }
                catch (XmlException) { return result; }

                foreach (XmlNode pic in Descendants(document, "pic"))
                {
                    // id = pic/nvPicPr/cNvPr/@name，不是 cNvPr/@id；
                    // 图片关系 = pic/blipFill/blip/@embed。
                    string? id = ReadAttr(FirstDescendant(pic, "cNvPr"), "name");
                    string? rel = ReadAttr(FirstDescendant(pic, "blip"), "embed");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(rel)) continue;
                    // A pic lacking a name or an embed is skipped, and so is one whose embed id
                    // has no relationship entry.
                    if (!relToMedia.TryGetValue(rel!, out var target)) continue;

                    // A missing media entry drops just that picture. Duplicate ids are not merged,
                    // so two pic elements with the same name both land in the list.
                    byte[]? bytes = ReadEntryBytes(zip, ResolveMediaPath(target));
                    if (bytes is null) continue;

                    // The extension comes from the raw target, not the resolved path, and falls
                    // back to .png. For example, target media/image1.JPEG gives .jpeg.
                    string ext = Path.GetExtension(target);
                    if (string.IsNullOrEmpty(ext)) ext = ".png";
                    result.Add(new CellImage { Id = id!, Extension = ext!.ToLowerInvariant(), Data = bytes });
                }
            }
            return result;
        }

        /// <summary>
        /// 从公式里取 DISPIMG 的图片 ID：`=DISPIMG("ID_6B98...",1)` → `ID_6B98...`。
        /// 公式形态不对时返回 null。
        /// </summary>
        public static string? ParseDispImgId(string? formula)
        {
            if (formula is null || formula.Length == 0) return null;
            // Example: for =DISPIMG("ID_X1",1), tag finds DISPIMG( case-insensitively, open is the
            // first quote after it, close is the next quote, and the text between them, ID_X1, is
            // returned.
            int tag = formula.IndexOf("DISPIMG(", StringComparison.OrdinalIgnoreCase);
            if (tag < 0) return null;
            int open = formula.IndexOf('"', tag);
            if (open < 0) return null;
            int close = formula.IndexOf('"', open + 1);
            // close <= open + 1 covers both a missing closing quote (-1) and an empty pair of
            // quotes, so an empty id is never returned.
            if (close <= open + 1) return null;
            return formula.Substring(open + 1, close - open - 1);
        }

        /// <summary>读取 `cellimages.xml.rels`，`rId` → Target。</summary>
        private static Dictionary<string, string> ReadRelationships(string relsXml)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            XmlDocument document;
            try { document = new XmlDocument { XmlResolver = null }; document.LoadXml(relsXml); }
            catch (XmlException) { return map; }

            foreach (XmlNode relationship in Descendants(document, "Relationship"))
            {
                string? id = ReadAttr(relationship, "Id");
                string? target = ReadAttr(relationship, "Target");
                // Entries missing Id or Target are ignored, and a repeated Id keeps the last
                // Target seen. The ordinal comparer makes rId1 and RID1 distinct keys.
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(target)) map[id!] = target!;
            }
            return map;
        }

        /// <summary>
        /// 把 `_rels/*.rels` 里的 Target 解析成绝对包内路径：
        /// 以 `/` 开头的按包内绝对路径处理，其余一律视为 `xl/` 下的相对路径（cellimages.xml 在 `xl/`）。
        /// </summary>
        private static string ResolveMediaPath(string target)
        {
            string normalized = target.Replace('\\', '/');
            // A leading slash marks a package-absolute target, so /xl/media/a.png becomes
            // xl/media/a.png.
            if (normalized.StartsWith("/")) return normalized.TrimStart('/');

            // Relative targets resolve against xl, the folder of cellimages.xml. media/image1.png
            // becomes xl/media/image1.png, and ../media/x.png pops xl and becomes media/x.png.
            // Empty and . segments vanish, and a .. with nothing left to pop is dropped.
            var segments = new List<string> { "xl" };
            foreach (string segment in normalized.Split('/'))
            {
                if (segment.Length == 0 || segment == ".") continue;
                if (segment == "..")
                {
                    if (segments.Count > 0) segments.RemoveAt(segments.Count - 1);
                    continue;
                }
                segments.Add(segment);
            }
            return string.Join("/", segments);
        }

        private static string? ReadEntryText(ZipArchive zip, string path)
        {
            ZipArchiveEntry? entry = FindEntry(zip, path);
            // entry.Length is the uncompressed size, so parts over 32 MiB (33,554,432 bytes) are
            // rejected before decompression. The reader defaults to UTF-8 but honors a byte order
            // mark.
            if (entry is null || entry.Length > MaxXmlBytes) return null;
            using Stream stream = entry.Open();
            using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }

        private static byte[]? ReadEntryBytes(ZipArchive zip, string path)
        {
            ZipArchiveEntry? entry = FindEntry(zip, path);
            if (entry is null) return null;
            using Stream stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }

        private static ZipArchiveEntry? FindEntry(ZipArchive zip, string path)
        {
            ZipArchiveEntry? entry = zip.GetEntry(path);   // 先按原样，找不到再忽略大小写
            if (entry is not null) return entry;
            // The fallback is a linear scan in entry order, so when several case variants of one
            // name exist, the first one listed wins.
            foreach (ZipArchiveEntry candidate in zip.Entries)
                if (string.Equals(candidate.FullName, path, StringComparison.OrdinalIgnoreCase)) return candidate;
            return null;
        }

        /// <summary>按本地名取全部后代节点，不看命名空间。</summary>
        private static IEnumerable<XmlNode> Descendants(XmlNode root, string localName)
        {
            foreach (XmlNode child in root.ChildNodes)
            {
                // The walk is depth-first and pre-order, so results come in document order and the
                // root itself is never returned. A node and its matching descendants are both
                // yielded.
                if (child.LocalName == localName) yield return child;
                foreach (XmlNode nested in Descendants(child, localName)) yield return nested;
            }
        }

        private static XmlNode? FirstDescendant(XmlNode root, string localName)
        {
            // Returns the first match in document order by stopping the lazy enumeration early, or
            // null when the subtree has none.
            foreach (XmlNode node in Descendants(root, localName)) return node;
            return null;
        }

        private static string? ReadAttr(XmlNode? node, string localName)
        {
            // A null node (as when FirstDescendant finds nothing) or a node without attributes
            // gives null, so lookups can be chained. The first attribute whose local name matches
            // wins, whatever its prefix.
            if (node?.Attributes is null) return null;
            foreach (XmlAttribute attribute in node.Attributes)
                if (attribute.LocalName == localName) return attribute.Value;
            return null;
        }
    }
}
