/*
 * Chooses where generated files go and saves them with one fallback. OutDir prefers an override or
 * a desktop folder and falls back to WorkDir. SaveWithFallback writes to a unique name, verifies
 * the file and retries once in WorkDir. CellValue turns cell text into a long, double or string,
 * and Bgr packs colour channels into one integer.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Dratetra.DemoBridge {
    internal static class OutputPaths {
        // 成品放桌面（可用环境变量覆盖），目录不可用时退回本地工作目录
        public static string OutDir() {
            string overrideDir = Environment.GetEnvironmentVariable("DRATETRA_PPT_OUT");
            // DRATETRA_PPT_OUT is used whenever it is non-blank; otherwise a fixed subfolder of
            // the desktop is used.
            string dir = string.IsNullOrWhiteSpace(overrideDir) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "torravik-生成稿") : overrideDir;
            try {
                Directory.CreateDirectory(dir);
                return dir;
            } catch (Exception exc) {
                Log.Write("[out] 成品目录不可用（" + dir + "）：" + exc.Message);
                return WorkDir();
            }
        }

        // 本地工作目录：放 LocalAppData，不放 AppData\Roaming
        public static string WorkDir() {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // An empty LocalApplicationData path falls back to the temp directory.
            if (string.IsNullOrWhiteSpace(basePath)) basePath = Path.GetTempPath();
            string dir = Path.Combine(basePath, "DratetraOffice", "demo-work");
            try {
                Directory.CreateDirectory(dir);
                return dir;
            } catch (Exception exc) {
                Log.Write("[out] 本地工作目录不可用（" + dir + "）：" + exc.Message);
                // This last fallback has no guard, so a failure here propagates to the caller.
                dir = Path.Combine(Path.GetTempPath(), "DratetraOffice-demo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // 保存文件：先写内容，校验；失败时只删“本次刚写入的目标路径”，绝不删用户原有同名文件
        public static string SaveWithFallback(string fileName, Action<string> save, Func<string, bool> verify = null) {
            if (verify == null) verify = FileOk;
            // UniquePath leaves an existing file of the same name untouched by choosing a numbered
            // name instead.
            string primary = UniquePath(Path.Combine(OutDir(), fileName));
            try {
                save(primary);
                if (verify(primary)) return primary;
                Log.Write("[out] 保存后校验失败：" + primary);
                TryDelete(primary);
            } catch (Exception exc) {
                Log.Write("[out] 保存到 " + primary + " 失败：" + exc.Message);
                TryDelete(primary);
            }
            // Reached after a save exception or a failed verify; the fallback name gets its own
            // unique suffix.
            string fallback = UniquePath(Path.Combine(WorkDir(), fileName));
            try {
                save(fallback);
                if (verify(fallback)) { Log.Write("[out] 已改用本地工作目录：" + fallback); return fallback; }
            } catch (Exception exc) {
                Log.Write("[out] 保存到工作目录也失败：" + exc.Message);
                TryDelete(fallback);
                throw new InvalidOperationException("文件保存失败（桌面和本地工作目录都不可写）：" + exc.Message, exc);
            }
            // The fallback save returned but its file did not verify, so the file is removed
            // before failing.
            TryDelete(fallback);
            throw new InvalidOperationException("文件保存失败：没有生成有效文件（" + fallback + "）");
        }

        public static bool FileOk(string path) {
            // An empty file or any IO error counts as not saved.
            try { return File.Exists(path) && new FileInfo(path).Length > 0; } catch { return false; }
        }

        // 只删本次失败写入的目标文件。不得触碰调用方传入的原文档/现有 docx 模板。
        public static void TryDelete(string path) {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* 清理失败不影响业务 */ }
        }

        public static string UniquePath(string path) {
            if (!File.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path) ?? "";
            string stem = Path.GetFileNameWithoutExtension(path);
            string ext = Path.GetExtension(path);
            // Example: if report.pptx exists, report_2.pptx is tried, then report_3.pptx, up to
            // report_999.pptx.
            for (int i = 2; i < 1000; i++) {
                string candidate = Path.Combine(dir, stem + "_" + i.ToString(CultureInfo.InvariantCulture) + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            // After 998 taken names, the suffix is Unix milliseconds modulo 100000, a value from 0
            // to 99999.
            int stamp = (int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 100000);
            return Path.Combine(dir, stem + "_" + stamp.ToString(CultureInfo.InvariantCulture) + ext);
        }

        private static readonly Regex NumPattern = new Regex(@"^-?\d+(\.\d+)?$", RegexOptions.Compiled);
        private static readonly Regex IntPattern = new Regex(@"^-?\d+$", RegexOptions.Compiled);

        public static object CellValue(string text) {
            string t = (text ?? "").Trim();
            if (NumPattern.IsMatch(t)) {
                long l;
                // Example: " 007 " gives long 7 and "-3.5" gives double -3.5.
                // "99999999999999999999" overflows long and becomes a double. "1e5" and "1,000"
                // fail NumPattern and stay strings.
                if (IntPattern.IsMatch(t) && long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                double d;
                if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            }
            return t;
        }

        /// <summary>
        /// Red goes in the low byte and blue in the third byte: Bgr(255,0,0) is 255 and
        /// Bgr(0,0,255) is 16711680. Inputs are not clamped.
        /// </summary>
        public static int Bgr(int r, int g, int b) { return r + g * 256 + b * 65536; }
    }
}
