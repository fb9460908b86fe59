/*
 * Downloads update packages and checks the Authenticode signatures of their executables before the
 * bytes are passed on. GetAsync fetches a URL and, unless the config flag is set, runs the bytes
 * through VerifyPackage; VerifyPdfPackage is the separate check for the PDF component package.
 * Both verifiers open the zip in memory, reject names that collide after backslash and case
 * normalisation, and extract each checked executable to a uniquely named temp file for
 * AuthenticodeVerifier. They delete those temp files in finally, return the same array they
 * received, and signal rejection by throwing InvalidOperationException, a corrupt zip included.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Dratetra.Core.Security;
using Dratetra.Core.Services;

namespace WelneZo
{
    // 下载并验签：dll 必须验签通过，否则抛异常（拒绝）。验过签名的字节原样返回，
    // 交给 Replace(pkg,...)（ZipPatchReplacer）解包；
    // AppConfig.BypassSignatureCheck 打开时直接返回原字节。
    //
    // 更新包是 .zip。只检查 .dll / .exe 条目，manifest / 资源条目不验签。
    internal sealed class SignedDownload : IUpdateHttp
    {
        public async Task<byte[]> GetAsync(string url)
        {
            // A new HttpClient per call with a 120 s timeout; a non-success HTTP status makes
            // GetByteArrayAsync throw.
            using var c = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
            var pkg = await c.GetByteArrayAsync(url).ConfigureAwait(false);
            // The config is loaded again after each download, so a change to the flag takes effect
            // on the next call.
            if (AppConfig.Load().BypassSignatureCheck) return pkg;   // 默认验签强制开启
            return VerifyPackage(pkg);
        }

        // 解开 .zip，校验包根层所有 Dratetra*.dll / Dratetra*.exe 的 Authenticode 签名：任何一个不符 → 整个更新被拒并抛异常。
        // - 只验包根层、以 Dratetra 开头的 .dll / .exe 与 SelneZo.dll：manifest、资源和子目录条目不验签
        // - 多个 .dll / .exe 都验（含替换后会被拉起的 Dratetra.DemoBridge.exe），SelneZo.dll 必须存在且验签通过
        // - 临时解出的 dll 验完删除，不残留
        internal static byte[] VerifyPackage(byte[] pkg)
        {
            // Paths are recorded before extraction so finally also removes partial files left by a
            // failed extract or signature check.
            var temps = new List<string>();
            try
            {
                using (var ms = new MemoryStream(pkg))
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    // 规范化后同名条目直接 throw，
                    // 杜绝验证与替换选中不同条目。
                    var seenEntries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Runs over every entry, subfolders included, before any extraction; e.g.
                    // "a\x.dll" and "A/X.DLL" collide.
                    foreach (var raw in archive.Entries)
                    {
                        var n = raw.FullName.Replace('\\', '/');
                        if (!seenEntries.Add(n))
                            throw new InvalidOperationException("更新包含同名条目：" + n);
                    }
                    bool vstoValid = false;
                    foreach (var entry in archive.Entries)
                    {
                        var rel = entry.FullName.Replace('\\', '/');
                        // After normalisation any slash means a subfolder entry, which is skipped.
                        if (rel.Contains('/')) continue;                      // 只校验包根层 dll / exe
                        bool isDll = rel.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
                        bool isExe = rel.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                        if (!isDll && !isExe) continue;
                        // Root executables that neither start with Dratetra nor are SelneZo.dll
                        // are not checked.
                        if (!rel.StartsWith("Dratetra", StringComparison.OrdinalIgnoreCase)
                            && !rel.Equals("SelneZo.dll", StringComparison.OrdinalIgnoreCase)) continue;
                        // The GUID keeps names unique, and the extension matches the entry's kind.
                        var temp = Path.Combine(Path.GetTempPath(), "dratetra-verify-" + Guid.NewGuid().ToString("N") + (isExe ? ".exe" : ".dll"));
                        temps.Add(temp);
                        entry.ExtractToFile(temp, overwrite: true);
                        if (!AuthenticodeVerifier.IsValidlySignedByDratetra(temp))
                            throw new InvalidOperationException("更新包验签失败（非官方签名）：" + rel);
                        // SelneZo.dll is the only required file; other qualifying files are
                        // checked only when present.
                        if (rel.Equals("SelneZo.dll", StringComparison.OrdinalIgnoreCase)) vstoValid = true;
                    }
                    if (!vstoValid) throw new InvalidOperationException("更新包缺少 SelneZo.dll，无法验签");
                    return pkg;
                }
            }
            catch (InvalidDataException ex)
            {
                // Zip format errors are rethrown as InvalidOperationException with the original as
                // inner exception, so callers handle one type.
                throw new InvalidOperationException("更新包损坏（无法解包）: " + ex.Message, ex);
            }
            finally
            {
                // Deletion errors are ignored so cleanup never hides the exception being thrown.
                foreach (var t in temps) { try { if (File.Exists(t)) File.Delete(t); } catch { } }
            }
        }

        // PDF 组件分发：只验顶层 pdf/MileRex.exe 的官方签名，
        // 其余 pdf/ 条目只做路径检查。包缺少 MileRex.exe → 拒绝；验签失败 → 拒绝。
        internal static byte[] VerifyPdfPackage(byte[] pkg)
        {
            var temps = new List<string>();
            try
            {
                using (var ms = new MemoryStream(pkg))
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    // 规范化后同名条目直接拒绝：杜绝同一压缩包里两条同名成员
                    // 在验证与解压之间产生分歧
                    var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    bool exeValid = false;
                    foreach (var raw in archive.Entries)
                    {
                        var name = raw.FullName.Replace('\\', '/');
                        // Empty names and folder entries ending in "/" are skipped before the
                        // duplicate check.
                        if (name.Length == 0 || name.EndsWith("/")) continue;
                        if (!seen.Add(name))
                            throw new InvalidOperationException("PDF 更新包含同名条目：" + name);
                        // 拒绝路径逃逸
                        if (name.StartsWith("/") || HasTraversalSegment(name))
                            throw new InvalidOperationException("PDF 更新包含非法路径：" + name);
                        // Every file must lie under pdf/; any other entry rejects the whole
                        // package.
                        if (!name.StartsWith("pdf/", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("PDF 更新包含非 pdf/ 条目：" + name);
                        // Only the exact path pdf/MileRex.exe, in any case, is signature-checked;
                        // a MileRex.exe in a deeper folder gets only the path checks.
                        if (!name.Equals("pdf/MileRex.exe", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var temp = Path.Combine(Path.GetTempPath(), "dratetra-pdf-verify-" + Guid.NewGuid().ToString("N") + ".exe");
                        temps.Add(temp);
                        raw.ExtractToFile(temp, overwrite: true);
                        if (!AuthenticodeVerifier.IsValidlySignedByDratetra(temp))
                            throw new InvalidOperationException("PDF 更新包验签失败（非官方签名）：" + name);
                        exeValid = true;
                    }
                    if (!exeValid) throw new InvalidOperationException("PDF 更新包缺少 MileRex.exe，无法验签");
                    return pkg;
                }
            }
            catch (InvalidDataException ex)
            {
                throw new InvalidOperationException("PDF 更新包损坏（无法解包）: " + ex.Message, ex);
            }
            finally
            {
                foreach (var t in temps) { try { if (File.Exists(t)) File.Delete(t); } catch { } }
            }
        }

        /// <summary>
        /// Splits on '/' only, so names must already be normalised, as VerifyPdfPackage does;
        /// "pdf/../x" and "pdf/./x" return true, while "pdf/..x" returns false.
        /// </summary>
        private static bool HasTraversalSegment(string rel)
        {
            foreach (var seg in rel.Split('/'))
                if (seg == ".." || seg == ".") return true;
            return false;
        }
    }
}
