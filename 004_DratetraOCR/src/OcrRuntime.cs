/*
 * Unpacks an OCR runtime that is embedded as a zip resource into a per-user directory. The
 * directory is named from the payload's SHA-256 and the process bitness, and the runtime's managed
 * assemblies and native onnxruntime library are then loaded into the current process. EnsureLoaded
 * runs LoadCore once under a lock. EnsurePayload hashes the resource and reuses a directory whose
 * .ready stamp matches and whose required files exist; otherwise it extracts under a named mutex
 * into a temporary directory and renames that directory into place. An AssemblyResolve handler is
 * then registered, the managed DLLs are preloaded in a fixed order into shared maps guarded by
 * MapGate, and the native library is loaded before the models path is published.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Dratetra.Core.Common;

namespace Dratetra.OCR
{
    /// <summary>
    /// All state here is static and process-wide, and once _loaded is set nothing is re-extracted
    /// or unloaded for the life of the process.
    /// </summary>
    internal static class OcrRuntime
    {
        /// <summary>
        /// The exact name is tried first; OpenPayload then falls back to any resource ending in
        /// payload.zip, and finally to the largest embedded resource.
        /// </summary>
        private const string ResourceName = "Dratetra.OCR.payload.zip";
        /// <summary>
        /// Must be the first line of the zip's manifest entry, compared ordinally; any other header
        /// rejects the whole payload.
        /// </summary>
        private const string ManifestHeader = "DRATETRA-OCR-PAYLOAD/1";
        /// <summary>
        /// Marker written last into a finished directory, holding the payload hash; IsReady treats
        /// it as proof that extraction completed only when its content matches the hash.
        /// </summary>
        private const string ReadyFileName = ".ready";

        /// <summary>
        /// Gate serializes the one-time load, while MapGate separately guards the three lookup
        /// collections that the resolve handler reads from whatever thread raises the event.
        /// </summary>
        private static readonly object Gate = new object();
        private static readonly object MapGate = new object();
        /// <summary>
        /// The order matters: each dependency is loaded and registered before the assemblies that
        /// reference it, ending with the ONNX runtime wrapper. HasRequiredFiles also requires a
        /// .dll for each name under managed/.
        /// </summary>
        private static readonly string[] ManagedLoadOrder =
        {
            "System.Buffers",
            "System.Numerics.Vectors",
            "System.Runtime.CompilerServices.Unsafe",
            "System.Memory",
            "Microsoft.ML.OnnxRuntime"
        };
        /// <summary>
        /// All three must exist under models/ for a version directory to count as ready.
        /// </summary>
        private static readonly string[] RequiredModelFiles =
        {
            "ch_PP-OCRv4_det_infer.onnx",
            "ch_PP-OCRv4_rec_infer.onnx",
            "ch_ppocr_mobile_v2.0_cls_infer.onnx"
        };

        /// <summary>
        /// Only read and written inside LoadCore while Gate is held, so the handler is attached at
        /// most once.
        /// </summary>
        private static bool _resolverRegistered;
        /// <summary>
        /// Volatile so the unlocked first check in EnsureLoaded sees the value written after
        /// LoadCore finished. It is set only on success, so a failed load is attempted again on the
        /// next call.
        /// </summary>
        private static volatile bool _loaded;
        /// <summary>
        /// Assigned as the last step of LoadCore, after both loads have succeeded.
        /// </summary>
        private static string _modelsDirectory;
        /// <summary>
        /// Handle returned by LoadLibraryW or dlopen; nothing here frees it, so the native library
        /// stays loaded for the process.
        /// </summary>
        private static IntPtr _nativeHandle;
        /// <summary>
        /// Simple assembly name to file path, filled by PreloadManaged; the resolve handler serves
        /// only names present here, matched ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string> ManagedPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// File path to loaded Assembly, so repeated LoadManaged calls for the same path (ignoring
        /// case) return one instance.
        /// </summary>
        private static readonly Dictionary<string, Assembly> LoadedAssemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Assemblies returned by PreloadManaged. Together with this assembly, they are the only
        /// requesters whose resolve events the handler answers.
        /// </summary>
        private static readonly HashSet<Assembly> OwnAssemblies = new HashSet<Assembly>();

        public static string ModelsDirectory
        {
            // Reading this property triggers the full unpack and load on first use, so it can
            // throw DratetraException.
            get { EnsureLoaded(); return _modelsDirectory; }
        }

        /// <summary>
        /// Double-checked locking: the volatile read skips the lock once loading has succeeded, and
        /// the second check stops a waiting thread from repeating LoadCore. If LoadCore throws, the
        /// exception propagates and _loaded stays false.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            lock (Gate)
            {
                if (_loaded)
                {
                    return;
                }

                LoadCore();
                _loaded = true;
            }
        }

        /// <summary>
        /// The resolver is registered before preloading so that references raised while a managed
        /// DLL loads can be answered from entries added earlier in ManagedLoadOrder. The models
        /// directory is checked only after the managed and native loads succeed.
        /// </summary>
        private static void LoadCore()
        {
            string versionRoot = EnsurePayload();
            RegisterResolver();
            PreloadManaged(Path.Combine(versionRoot, "managed"));
            PreloadNative(Path.Combine(versionRoot, "native"));
            string models = Path.Combine(versionRoot, "models");
            if (!Directory.Exists(models))
            {
                throw new DratetraException("本地 OCR 引擎缺少模型目录，请重新安装插件。");
            }

            _modelsDirectory = models;
        }

        /// <summary>
        /// Returns the version directory for this payload and extracts it first if needed. The
        /// whole resource is hashed on each first load, so a different payload gets a different
        /// directory and mutex name.
        /// </summary>
        private static string EnsurePayload()
        {
            string payloadHash;
            using (Stream stream = OpenPayload())
            {
                payloadHash = ComputeSha256Hex(stream);
            }

            // A pointer size of 4 means a 32-bit process: native files are taken from the x86/
            // folder of the zip, otherwise from x64/.
            bool isX86 = IntPtr.Size == 4;
            string root = OcrRuntimePaths.VersionDirectory(RuntimeBase(), payloadHash, isX86);
            // Fast path without the mutex when an earlier run already completed extraction.
            if (IsReady(root, payloadHash))
            {
                return root;
            }

            // The Local\ prefix scopes the mutex to the current session. Processes preparing the
            // same payload and bitness contend on one name, while the other bitness uses its own
            // name and directory.
            string mutexName = "Local\\DratetraOffice.Ocr.Payload." + payloadHash.Substring(0, 16) + (isX86 ? ".x86" : ".x64");
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool acquired = false;
                try
                {
                    try
                    {
                        // Waits up to three minutes; on timeout the caller gets an error instead
                        // of touching a directory that may still be in progress.
                        acquired = mutex.WaitOne(TimeSpan.FromMinutes(3));
                    }
                    catch (AbandonedMutexException)
                    {
                        // 上一次初始化中途崩溃，继续补救即可。
                        acquired = true;
                    }

                    if (!acquired)
                    {
                        throw new DratetraException("本地 OCR 引擎正在初始化，请稍后再试。");
                    }

                    // Re-check after acquiring, because another process may have finished
                    // extraction while this one was waiting.
                    if (IsReady(root, payloadHash))
                    {
                        return root;
                    }

                    // Directory.Move in ExtractPayload needs root to be absent, so a leftover
                    // directory without a valid stamp is removed first; failures to delete it are
                    // ignored here.
                    TryDeleteDirectory(root);
                    // A second stream is opened because hashing already read the first one to its
                    // end.
                    using (Stream payload = OpenPayload())
                    {
                        ExtractPayload(payload, root, payloadHash);
                    }

                    return root;
                }
                finally
                {
                    // Released only when owned, which includes the abandoned case where the wait
                    // still grants ownership.
                    if (acquired)
                    {
                        try
                        {
                            // An ApplicationException from ReleaseMutex is swallowed so that it
                            // cannot replace the return value or an exception already propagating.
                            mutex.ReleaseMutex();
                        }
                        catch (ApplicationException)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The caller disposes the returned stream. Lookup order: the exact resource name, then the
        /// first name ending in payload.zip, then whichever embedded resource is longest.
        /// </summary>
        private static Stream OpenPayload()
        {
            Assembly assembly = typeof(OcrRuntime).Assembly;
            Stream stream = assembly.GetManifestResourceStream(ResourceName);
            if (stream != null)
            {
                return stream;
            }

            string[] names = assembly.GetManifestResourceNames();
            foreach (string name in names)
            {
                if (name.EndsWith("payload.zip", StringComparison.OrdinalIgnoreCase))
                {
                    stream = assembly.GetManifestResourceStream(name);
                    if (stream != null)
                    {
                        return stream;
                    }
                }
            }

            string fallback = null;
            long fallbackLength = -1;
            foreach (string name in names)
            {
                using (Stream probe = assembly.GetManifestResourceStream(name))
                {
                    if (probe == null)
                    {
                        continue;
                    }

                    long length;
                    try
                    {
                        length = probe.Length;
                    }
                    catch (NotSupportedException)
                    {
                        continue;
                    }

                    // Strict greater-than means that, among equal lengths, the first name seen
                    // wins; resources whose stream cannot report a length were skipped above.
                    if (length <= fallbackLength)
                    {
                        continue;
                    }

                    fallbackLength = length;
                    fallback = name;
                }
            }

            if (fallback != null)
            {
                stream = assembly.GetManifestResourceStream(fallback);
                if (stream != null)
                {
                    return stream;
                }
            }

            throw new DratetraException("OCR 引擎载荷缺失，请重新安装插件。");
        }

        /// <summary>
        /// Builds &lt;LocalApplicationData&gt;\DratetraOffice\ocr\runtime; a null or empty folder
        /// path is fatal.
        /// </summary>
        private static string RuntimeBase()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(local))
            {
                throw new DratetraException("无法定位本机用户目录，不能准备本地 OCR 引擎。");
            }

            return Path.Combine(local, "DratetraOffice", "ocr", "runtime");
        }

        /// <summary>
        /// A directory is ready when the trimmed stamp equals the hash ignoring case and every
        /// required file exists. IO and access errors while reading the stamp count as not ready
        /// instead of failing.
        /// </summary>
        private static bool IsReady(string root, string payloadHash)
        {
            try
            {
                string ready = Path.Combine(root, ReadyFileName);
                if (!File.Exists(ready))
                {
                    return false;
                }

                string stamp = File.ReadAllText(ready).Trim();
                if (!string.Equals(stamp, payloadHash, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }

            return HasRequiredFiles(root);
        }

        /// <summary>
        /// Checks only that the files exist. Sizes and hashes are verified only during extraction,
        /// so a later change to an extracted file is not detected here.
        /// </summary>
        private static bool HasRequiredFiles(string root)
        {
            foreach (string model in RequiredModelFiles)
            {
                if (!File.Exists(Path.Combine(root, "models", model)))
                {
                    return false;
                }
            }

            foreach (string managed in ManagedLoadOrder)
            {
                if (!File.Exists(Path.Combine(root, "managed", managed + ".dll")))
                {
                    return false;
                }
            }

            // onnxruntime_providers_shared.dll is not required; PreloadNative loads it only if it
            // is present.
            return File.Exists(Path.Combine(root, "native", "onnxruntime.dll"));
        }

        /// <summary>
        /// Builds the tree in a uniquely named sibling directory, root.tmp-&lt;32 hex digits&gt;,
        /// and publishes it with a single Directory.Move. A reader therefore sees root either
        /// absent or complete with its stamp, and any failure deletes the work directory.
        /// </summary>
        private static void ExtractPayload(Stream stream, string root, string payloadHash)
        {
            string parent = Path.GetDirectoryName(root);
            string work = root + ".tmp-" + Guid.NewGuid().ToString("N");
            try
            {
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                Directory.CreateDirectory(work);
                bool isX86 = IntPtr.Size == 4;
                int extracted = 0;
                // leaveOpen is true, so the caller's using block remains responsible for disposing
                // the stream.
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, true))
                {
                    ZipArchiveEntry manifestEntry = archive.GetEntry("manifest");
                    if (manifestEntry == null)
                    {
                        throw new DratetraException("OCR 引擎载荷不完整（缺少清单），请重新安装插件。");
                    }

                    // The manifest drives extraction, so zip entries it does not list are never
                    // written.
                    List<PayloadItem> manifest = ParseManifest(ReadEntryText(manifestEntry));
                    foreach (PayloadItem item in manifest)
                    {
                        // Validation runs before mapping, so every listed path is checked,
                        // including those skipped for the other architecture.
                        ValidateRelativePath(item.Path);
                        string target;
                        // Entries for the other architecture or under unknown prefixes are skipped
                        // and do not count toward extracted.
                        if (!TryMapTarget(item.Path, isX86, out target))
                        {
                            continue;
                        }

                        ZipArchiveEntry source = archive.GetEntry(item.Path);
                        if (source == null)
                        {
                            throw new DratetraException("OCR 引擎载荷不完整（缺少 " + item.Path + "），请重新安装插件。");
                        }

                        // Example: in a 64-bit process, x64/onnxruntime.dll maps to
                        // native/onnxruntime.dll and is written to work\native\onnxruntime.dll.
                        string destination = Path.Combine(work, target.Replace('/', Path.DirectorySeparatorChar));
                        string destinationParent = Path.GetDirectoryName(destination);
                        if (!string.IsNullOrEmpty(destinationParent))
                        {
                            Directory.CreateDirectory(destinationParent);
                        }

                        ExtractEntry(source, destination, item);
                        extracted++;
                    }
                }

                // Rejects a manifest that lists nothing, or only entries that were all skipped.
                if (extracted == 0)
                {
                    throw new DratetraException("OCR 引擎载荷不完整，请重新安装插件。");
                }

                if (!HasRequiredFiles(work))
                {
                    throw new DratetraException("OCR 引擎载荷不完整（缺少模型或运行库），请重新安装插件。");
                }

                // The stamp is written only after every file is verified, and without a BOM so
                // that IsReady compares against the bare hash.
                File.WriteAllText(Path.Combine(work, ReadyFileName), payloadHash, new UTF8Encoding(false));
                try
                {
                    // The move publishes the whole tree at once; it fails with IOException if root
                    // already exists, for example when another process published first.
                    Directory.Move(work, root);
                }
                catch (IOException)
                {
                    // 另一进程先完成也可以；直接使用它发布的目录。
                    if (IsReady(root, payloadHash))
                    {
                        return;
                    }

                    // Any other IOException is rethrown to the outer catch, which wraps it.
                    throw;
                }
            }
            catch (Exception ex)
            {
                // Best-effort cleanup; errors while deleting are ignored so they cannot hide the
                // original failure.
                TryDeleteDirectory(work);
                // DratetraException messages already suit the user and pass through unchanged; any
                // other failure is wrapped, and its message is kept.
                if (ex is DratetraException)
                {
                    throw;
                }

                throw new DratetraException("本地 OCR 引擎解包失败：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// Format: a header line, then one path|size|sha256 line per file, with blank lines
        /// skipped. Example: models/a.onnx|1024|&lt;64 hex chars&gt; yields Path models/a.onnx and
        /// Size 1024. A path containing '|' makes the line fail the three-part check.
        /// NumberStyles.None accepts digits only, and the hash is only length-checked here;
        /// ExtractEntry compares it against the content.
        /// </summary>
        private static List<PayloadItem> ParseManifest(string text)
        {
            List<PayloadItem> result = new List<PayloadItem>();
            // A null text gives a null header, which fails the header comparison.
            using (StringReader reader = new StringReader(text ?? string.Empty))
            {
                string header = reader.ReadLine();
                if (!string.Equals(header, ManifestHeader, StringComparison.Ordinal))
                {
                    throw new DratetraException("OCR 引擎载荷格式无法识别，请重新安装插件。");
                }

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                    {
                        continue;
                    }

                    string[] parts = line.Split('|');
                    if (parts.Length != 3 || parts[2].Length != 64)
                    {
                        throw new DratetraException("OCR 引擎载荷清单损坏，请重新安装插件。");
                    }

                    long size;
                    if (!long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size))
                    {
                        throw new DratetraException("OCR 引擎载荷清单损坏，请重新安装插件。");
                    }

                    result.Add(new PayloadItem { Path = parts[0], Size = size, Sha256 = parts[2] });
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes as UTF-8; the StreamReader still detects and strips a byte order mark if the
        /// entry has one.
        /// </summary>
        private static string ReadEntryText(ZipArchiveEntry entry)
        {
            using (Stream stream = entry.Open())
            using (StreamReader reader = new StreamReader(stream, new UTF8Encoding(false)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Accepts only relative paths that use forward slashes. Empty paths, a leading '/', any
        /// backslash or colon, and any empty, '.' or '..' segment are rejected, so Path.Combine
        /// with the work directory stays inside it. Example: models/../x, models//x and models/ all
        /// fail.
        /// </summary>
        private static void ValidateRelativePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] == '/' || path.IndexOf('\\') >= 0 || path.IndexOf(':') >= 0)
            {
                throw new DratetraException("OCR 引擎载荷清单损坏，请重新安装插件。");
            }

            string[] parts = path.Split('/');
            foreach (string part in parts)
            {
                if (part.Length == 0 || part == "." || part == "..")
                {
                    throw new DratetraException("OCR 引擎载荷清单损坏，请重新安装插件。");
                }
            }
        }

        /// <summary>
        /// models/, managed/ and licenses/ keep their path unchanged. The prefix matching the
        /// process, x86/ or x64/, becomes native/ plus the rest of the path. Anything else returns
        /// false with target null.
        /// </summary>
        private static bool TryMapTarget(string relativePath, bool isX86, out string target)
        {
            target = null;
            if (relativePath.StartsWith("models/", StringComparison.Ordinal)
                || relativePath.StartsWith("managed/", StringComparison.Ordinal)
                || relativePath.StartsWith("licenses/", StringComparison.Ordinal))
            {
                target = relativePath;
                return true;
            }

            string selected = isX86 ? "x86/" : "x64/";
            if (relativePath.StartsWith(selected, StringComparison.Ordinal))
            {
                target = "native/" + relativePath.Substring(selected.Length);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies while counting bytes and hashing. Going past the manifest size stops early; after
        /// end of stream, both the exact size and the SHA-256 must match. On a mismatch the partly
        /// written file is left behind, and the caller's catch deletes the whole work directory.
        /// </summary>
        private static void ExtractEntry(ZipArchiveEntry entry, string destination, PayloadItem item)
        {
            using (Stream input = entry.Open())
            using (FileStream output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    total += read;
                    if (total > item.Size)
                    {
                        throw new DratetraException("OCR 引擎载荷校验失败（" + item.Path + "），请重新安装插件。");
                    }

                    output.Write(buffer, 0, read);
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }

                // The empty final block completes the hash so that sha.Hash can be read.
                sha.TransformFinalBlock(buffer, 0, 0);
                if (total != item.Size)
                {
                    throw new DratetraException("OCR 引擎载荷校验失败（" + item.Path + "），请重新安装插件。");
                }

                string actual = ToHex(sha.Hash);
                if (!string.Equals(actual, item.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new DratetraException("OCR 引擎载荷校验失败（" + item.Path + "），请重新安装插件。");
                }
            }
        }

        /// <summary>
        /// Reads from the stream's current position to its end, so the stream cannot be read again
        /// afterwards.
        /// </summary>
        private static string ComputeSha256Hex(Stream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    sha.TransformBlock(buffer, 0, read, null, 0);
                }

                sha.TransformFinalBlock(buffer, 0, 0);
                return ToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte SHA-256 becomes the 64 characters the
        /// manifest check expects; comparisons elsewhere ignore case.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder builder = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2", CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Best-effort: IO and access errors are swallowed and may leave the directory behind.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// SetLastError lets PreloadNative report the failure code through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string fileName);

        // Mono on Linux has no kernel32: the Unix loader takes the library (RTLD_NOW | RTLD_GLOBAL),
        // and the payload's Microsoft.ML.OnnxRuntime.dll.config maps DllImport("onnxruntime") to it.
        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        private static void RegisterResolver()
        {
            if (_resolverRegistered)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            _resolverRegistered = true;
        }

        /// <summary>
        /// Answers only for names in ManagedPaths, and only when the requester is this assembly, a
        /// preloaded assembly, or unknown (null). If both the request and the file on disk carry a
        /// version and they differ, it returns null and leaves the request to other handlers or the
        /// default failure.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            AssemblyName requested;
            try
            {
                // Malformed display names throw while parsing; such requests are declined.
                requested = new AssemblyName(args.Name);
            }
            catch (ArgumentException)
            {
                return null;
            }
            catch (FileLoadException)
            {
                return null;
            }

            if (string.IsNullOrEmpty(requested.Name))
            {
                return null;
            }

            Assembly requesting = args.RequestingAssembly;
            if (requesting != null && !IsOwnAssembly(requesting))
            {
                return null;
            }

            string path;
            lock (MapGate)
            {
                if (!ManagedPaths.TryGetValue(requested.Name, out path))
                {
                    return null;
                }
            }

            try
            {
                // The identity is read from the file on every resolve, and a missing or invalid
                // file declines the request.
                AssemblyName available = AssemblyName.GetAssemblyName(path);
                if (requested.Version != null && available.Version != null && requested.Version != available.Version)
                {
                    return null;
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (BadImageFormatException)
            {
                return null;
            }

            // LoadManaged returns the instance cached for this path if there is one, so repeated
            // resolves do not load a second copy.
            return LoadManaged(path);
        }

        private static bool IsOwnAssembly(Assembly assembly)
        {
            if (assembly == null)
            {
                return false;
            }

            if (ReferenceEquals(assembly, typeof(OcrRuntime).Assembly))
            {
                return true;
            }

            lock (MapGate)
            {
                return OwnAssemblies.Contains(assembly);
            }
        }

        /// <summary>
        /// Loads each name in order and publishes its path and assembly only after that load
        /// succeeds. A missing file or a load error throws with the DLL name, leaving earlier
        /// entries registered.
        /// </summary>
        private static void PreloadManaged(string managedDir)
        {
            foreach (string name in ManagedLoadOrder)
            {
                string path = Path.Combine(managedDir, name + ".dll");
                if (!File.Exists(path))
                {
                    throw new DratetraException("本地 OCR 引擎文件缺失：" + name + ".dll，请重新安装插件。");
                }

                Assembly loaded;
                try
                {
                    loaded = LoadManaged(path);
                }
                catch (Exception ex)
                {
                    throw new DratetraException("本地 OCR 引擎加载失败：" + name + "（" + ex.Message + "）。", ex);
                }

                lock (MapGate)
                {
                    ManagedPaths[name] = path;
                    OwnAssemblies.Add(loaded);
                }
            }
        }

        /// <summary>
        /// Three tiers: the cache by path, then an assembly already in the AppDomain with the same
        /// identity, then LoadFrom. If LoadFrom throws, the raw bytes are loaded instead, and
        /// exceptions from that path propagate to the caller. The result is cached by path
        /// whichever tier produced it.
        /// </summary>
        private static Assembly LoadManaged(string path)
        {
            // 先复用已按该路径加载的实例，避免同一 DLL 被加载两次。
            lock (MapGate)
            {
                Assembly cached;
                if (LoadedAssemblies.TryGetValue(path, out cached))
                {
                    return cached;
                }
            }

            Assembly assembly = null;
            AssemblyName identity = null;
            try
            {
                // If the identity cannot be read, it stays null and the reuse lookup is skipped.
                identity = AssemblyName.GetAssemblyName(path);
            }
            catch (IOException)
            {
            }
            catch (BadImageFormatException)
            {
            }

            if (identity != null)
            {
                // 同名同版本的程序集若已加载，优先复用它。
                assembly = FindLoaded(identity);
            }

            if (assembly == null)
            {
                try
                {
                    assembly = Assembly.LoadFrom(path);
                }
                catch (Exception)
                {
                    byte[] image = File.ReadAllBytes(path);
                    assembly = Assembly.Load(image);
                }
            }

            lock (MapGate)
            {
                LoadedAssemblies[path] = assembly;
            }

            return assembly;
        }

        /// <summary>
        /// Matches name and culture ignoring case, plus the exact version and the public key token.
        /// Dynamic assemblies and those whose GetName throws are skipped, and the first match in
        /// GetAssemblies order wins.
        /// </summary>
        private static Assembly FindLoaded(AssemblyName identity)
        {
            if (string.IsNullOrEmpty(identity.Name))
            {
                return null;
            }

            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (loaded.IsDynamic)
                {
                    continue;
                }

                AssemblyName name;
                try
                {
                    name = loaded.GetName();
                }
                catch (Exception)
                {
                    continue;
                }

                if (!string.Equals(name.Name, identity.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (name.Version != identity.Version)
                {
                    continue;
                }

                // A null culture is compared as empty, so both spellings of the neutral culture
                // match.
                if (!string.Equals(name.CultureName ?? string.Empty, identity.CultureName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!TokenEquals(name.GetPublicKeyToken(), identity.GetPublicKeyToken()))
                {
                    continue;
                }

                return loaded;
            }

            return null;
        }

        /// <summary>
        /// Null equals only null, so an empty array does not equal null; otherwise the arrays must
        /// match in length and byte for byte.
        /// </summary>
        private static bool TokenEquals(byte[] left, byte[] right)
        {
            if (left == null || right == null)
            {
                return left == null && right == null;
            }

            if (left.Length != right.Length)
            {
                return false;
            }

            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static void PreloadNative(string nativeDir)
        {
            string ort = Path.Combine(nativeDir, "onnxruntime.dll");
            string provider = Path.Combine(nativeDir, "onnxruntime_providers_shared.dll");
            if (!File.Exists(ort))
            {
                throw new DratetraException("本地 OCR 引擎缺少 onnxruntime.dll，请重新安装插件。");
            }

            // 先加载版本目录中的 onnxruntime 依赖，随后再加载 ORT 本体。
            if (File.Exists(provider))
            {
                // The provider handle is not stored; it is loaded first from the same directory as
                // onnxruntime.dll.
                IntPtr providerHandle = LoadLibraryW(provider);
                if (providerHandle == IntPtr.Zero)
                {
                    throw new DratetraException("本地 OCR 引擎组件加载失败（错误码 " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + "）。");
                }
            }

            // Platform selects the loader. The handle is kept in a static field so the process
            // keeps its reference to the library.
            _nativeHandle = Environment.OSVersion.Platform == PlatformID.Unix ? dlopen(ort, 0x102) : LoadLibraryW(ort);
            if (_nativeHandle == IntPtr.Zero)
            {
                throw new DratetraException("本地 OCR 引擎加载失败（错误码 " + Marshal.GetLastWin32Error().ToString(CultureInfo.InvariantCulture) + "）。");
            }
        }

        /// <summary>
        /// One manifest line: relative zip path, expected byte count and expected SHA-256 hex.
        /// </summary>
        private sealed class PayloadItem
        {
            public string Path;
            public long Size;
            public string Sha256;
        }
    }

    public static class OcrRuntimePaths
    {
        /// <summary>
        /// Example: a hash beginning 0123456789abcdef under base B, in a 64-bit process, gives
        /// B\0123456789abcdef-x64. payloadHash needs at least 16 characters, or Substring throws.
        /// </summary>
        public static string VersionDirectory(string runtimeBase, string payloadHash, bool isX86)
        {
            return Path.Combine(runtimeBase, payloadHash.Substring(0, 16) + (isX86 ? "-x86" : "-x64"));
        }
    }
}
