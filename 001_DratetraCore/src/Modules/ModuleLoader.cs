/*
 * Installs, lists and runs plug-in modules, which are .NET assemblies loaded from bytes into the
 * host process. DownloadAndInstall fetches a package, checks its SHA-256, writes it to the modules
 * directory and records it in the registry. LoadInstalled and its cached variant decrypt each
 * registered package to read its manifest. RunInstalled checks the lease and decrypts the package,
 * while Run reads an unencrypted .dll; both hand the bytes to Execute. Every path ends in
 * CreateModule, which shares one assembly per plaintext hash across calls under Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Dratetra.Core.Abstractions;
using Dratetra.Core.Common;
using Dratetra.Core.Services;

namespace Dratetra.Core.Modules
{
    /// <summary>
    /// 模块管线：从商城下载 .enc 安装包（{商城地址}/files/{模块id}.enc，校验 SHA-256 后落盘并登记），
    /// 读取已装模块的清单，租约校验通过后解密、加载并执行模块；用户自带的 .dll 模块直接加载执行。
    /// </summary>
    public static class ModuleLoader
    {
        /// <summary>
        /// Guards both the Loaded map and the _cacheKey/_cached pair.
        /// </summary>
        private static readonly object Gate = new object();

        // 同一份程序集字节只加载一次（按明文 SHA-256），避免同一模块出现两套类型。
        private static readonly Dictionary<string, Assembly> Loaded = new Dictionary<string, Assembly>(StringComparer.Ordinal);

        /// <summary>
        /// Starts empty, and a real key always contains "|", so the first cached call always loads.
        /// </summary>
        private static string _cacheKey = "";
        private static List<ModuleManifest> _cached = new List<ModuleManifest>();

        /// <summary>
        /// As a static constructor it runs before any member is used, so the handler is registered
        /// before the first Assembly.Load; returning null for other names leaves resolution to the
        /// runtime.
        /// </summary>
        static ModuleLoader()
        {
            // 模块引用的 Dratetra.Core 一律指向宿主已加载的这一份（版本号不同也一样）。
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
                new AssemblyName(args.Name).Name == "Dratetra.Core" ? typeof(IDratetraModule).Assembly : null;
        }

        /// <summary>宿主版本：入口程序集版本；取不到时为空串（调用方自带兜底版本）。</summary>
        public static string HostVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

        /// <summary>登记在册且文件存在的 .enc 模块清单；损坏或不兼容的安装包跳过。</summary>
        public static IEnumerable<ModuleManifest> LoadInstalled(string modulesDir, string registryPath)
        {
            var list = new List<ModuleManifest>();
            foreach (string path in ModuleScanner.ScanInstalledEnc(modulesDir, registryPath))
            {
                string id = Path.GetFileNameWithoutExtension(path);
                try
                {
                    // Loading here keeps the assembly in Loaded, so a later run of the same bytes
                    // reuses it. The id comes from the file name, and a null manifest yields the
                    // id as name with an empty category and no features.
                    ModuleManifest? m = CreateModule(DecryptInstalled(id, path)).Manifest;
                    list.Add(new ModuleManifest
                    {
                        ModuleId = id,
                        DisplayName = string.IsNullOrEmpty(m?.DisplayName) ? id : m!.DisplayName,
                        Category = m?.Category ?? "",
                        FeatureIds = m?.FeatureIds?.ToList() ?? new List<string>(),
                    });
                }
                catch (Exception)
                {
                    // 坏包 / 版本不符：不进清单，执行时再给出原因。
                }
            }
            return list;
        }

        /// <summary>
        /// 同 <see cref="LoadInstalled"/>，登记文件未变时复用上次结果。catalogStale：磁盘缓存的商城目录里
        /// 有已装模块的新版本（SHA 不同），即已装清单落后于目录。
        /// </summary>
        public static IEnumerable<ModuleManifest> LoadInstalledCached(string modulesDir, string registryPath, out bool catalogStale)
        {
            // Checked on every call and outside the lock, so staleness is reported even when the
            // cached list is reused.
            catalogStale = IsCatalogNewer(registryPath);
            var info = new FileInfo(registryPath ?? "");
            // The key is "dir|registry|ticks:length", or ends in "-" when the registry file is
            // missing, so creating, editing or resizing that file forces a reload.
            string key = modulesDir + "|" + registryPath + "|" + (info.Exists ? info.LastWriteTimeUtc.Ticks + ":" + info.Length : "-");
            lock (Gate)
            {
                if (key != _cacheKey)
                {
                    _cached = LoadInstalled(modulesDir, registryPath).ToList();
                    _cacheKey = key;
                }
                // Every caller receives the same list instance.
                return _cached;
            }
        }

        /// <summary>下载 {mallUrl}/files/{moduleId}.enc，SHA-256 与目录一致才写入模块目录并登记（含授权类型）。</summary>
        public static ModuleRunResult DownloadAndInstall(string mallUrl, string moduleId, string sha256, string installId,
            string modulesDir, string registryPath, string license)
        {
            string file = moduleId + ".enc";
            // The id must form a plain .enc file name, so it cannot add path parts to the URL or
            // the target path.
            if (!ModuleScanner.IsValidEncFile(file))
            {
                return ModuleRunResult.Fail("模块 id 非法，已拒绝下载。");
            }
            if (string.IsNullOrWhiteSpace(mallUrl))
            {
                return ModuleRunResult.Fail("未配置商城地址，无法下载。");
            }
            if (string.IsNullOrWhiteSpace(sha256))
            {
                return ModuleRunResult.Fail("模块清单缺少校验值，已拒绝安装。");
            }
            try
            {
                byte[] data;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                using (var req = new HttpRequestMessage(HttpMethod.Get, mallUrl.Trim().TrimEnd('/') + "/files/" + file))
                {
                    req.Headers.TryAddWithoutValidation("X-Install-Id", installId ?? "");
                    // Blocks the calling thread until the response arrives or the 60-second
                    // timeout throws, which the catch turns into a failure result.
                    using (var resp = http.SendAsync(req).GetAwaiter().GetResult())
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            return ModuleRunResult.Fail("下载失败：服务器返回 " + (int)resp.StatusCode + "。");
                        }
                        data = resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
                // An empty body or a hash mismatch, compared case-insensitively after trimming,
                // stops before anything is written.
                if (data.Length == 0 || !string.Equals(ModuleCrypto.Sha256Hex(data), sha256.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return ModuleRunResult.Fail("模块包校验失败（SHA-256 不符），已拒绝安装。");
                }
                Directory.CreateDirectory(modulesDir);
                string target = Path.Combine(modulesDir, file);
                string tmp = target + ".tmp";
                // Writing to .tmp first leaves any existing package in place if the write fails;
                // the old file is removed only after the full download is on disk.
                File.WriteAllBytes(tmp, data);
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
                // The registry stores the hash trimmed and lower-cased.
                UserModuleRegistry.Set(registryPath, file, sha256.Trim().ToLowerInvariant(), license);
                return ModuleRunResult.Ok();
            }
            catch (Exception ex)
            {
                return ModuleRunResult.Fail("下载失败：" + ex.Message);
            }
        }

        /// <summary>执行已装 .enc 模块：先过租约（始终校验），再解密、加载、Run(host)。</summary>
        public static ModuleRunResult RunInstalled(string moduleId, IDratetraHost host, string modulesDir, string registryPath)
        {
            if (!ModuleScanner.IsValidEncFile(moduleId + ".enc"))
            {
                return ModuleRunResult.Fail("模块 id 非法。");
            }
            AppConfig cfg = AppConfig.Load();
            // The lease is checked before the file, so a missing lease is reported even for a
            // module that is not installed.
            ModuleRunResult lease = LeaseGate.Check(moduleId, cfg.InstallId, cfg.MallServerUrl);
            if (!lease.Success)
            {
                return lease;
            }
            string path = Path.Combine(modulesDir, moduleId + ".enc");
            if (!File.Exists(path))
            {
                return ModuleRunResult.Fail("该功能未安装，请在商城下载。");
            }
            return Execute(() => DecryptInstalled(moduleId, path), host);
        }

        /// <summary>执行用户自带的未加密模块文件（.dll）。</summary>
        public static ModuleRunResult Run(string path, IDratetraHost host)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return ModuleRunResult.Fail("模块文件不存在：" + path);
            }
            return Execute(() => File.ReadAllBytes(path), host);
        }

        private static ModuleRunResult Execute(Func<byte[]> image, IDratetraHost host)
        {
            try
            {
                // Calling image() inside the try means read or decrypt failures are reported the
                // same way as errors thrown by Run.
                CreateModule(image()).Run(host);
                return ModuleRunResult.Ok();
            }
            catch (Exception ex)
            {
                if (ModuleFailureText.IsVersionMismatch(ex))
                {
                    return ModuleRunResult.Fail(ModuleFailureText.VersionMismatchMessage);
                }
                // Reflection-invoked failures are unwrapped; a DratetraException message is shown
                // as is, and anything else gets the generic prefix.
                Exception inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                return ModuleRunResult.Fail(inner is DratetraException ? inner.Message : "模块执行失败：" + inner.Message);
            }
        }

        private static byte[] DecryptInstalled(string moduleId, string path)
        {
            return ModuleCrypto.DecryptBlob(File.ReadAllBytes(path), ModuleCrypto.DeriveModuleKey(moduleId));
        }

        private static IDratetraModule CreateModule(byte[] image)
        {
            // Hashes the plaintext image, so identical bytes from an .enc package or a .dll share
            // one loaded assembly.
            string hash = ModuleCrypto.Sha256Hex(image);
            Assembly asm;
            lock (Gate)
            {
                if (!Loaded.TryGetValue(hash, out asm))
                {
                    asm = Assembly.Load(image);
                    Loaded[hash] = asm;
                }
            }
            Type[] types;
            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Keeps the types that did load; only when none did is the first loader exception
                // rethrown, so Execute sees the underlying cause.
                types = ex.Types.Where(t => t != null).ToArray();
                if (types.Length == 0 && ex.LoaderExceptions.Length > 0 && ex.LoaderExceptions[0] != null)
                {
                    throw ex.LoaderExceptions[0];
                }
            }
            // Takes the first concrete class, in GetTypes order, that implements IDratetraModule
            // and has a public parameterless constructor; each call creates a new instance.
            Type? type = types.FirstOrDefault(t => typeof(IDratetraModule).IsAssignableFrom(t)
                && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);
            if (type == null)
            {
                throw new DratetraException("模块中未找到可执行的入口（IDratetraModule）。");
            }
            return (IDratetraModule)Activator.CreateInstance(type);
        }

        private static bool IsCatalogNewer(string registryPath)
        {
            // Without a cached catalog on disk, no update is reported.
            if (!CatalogDiskCache.TryLoad(CatalogDiskCache.DefaultPath(), out string text)) return false;
            List<ServerCatalogParser.ServerModule> catalog = ServerCatalogParser.Parse(text);
            foreach (var e in UserModuleRegistry.Read(registryPath))
            {
                foreach (var m in catalog)
                {
                    // Matches entries by file name ignoring case; a catalog entry with no SHA
                    // never counts.
                    if (string.Equals(m.File, e.File, StringComparison.OrdinalIgnoreCase) && ModuleUpdateCheck.NeedsUpdate(e.Sha, m.Sha256))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
