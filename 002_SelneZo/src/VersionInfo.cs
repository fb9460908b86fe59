/*
 * Reads the product version once at type initialisation.
 */
using System.Reflection;

namespace SelneZo
{
    /// <summary>产品版本号（程序集信息版本，去掉构建元数据 "+…"）。</summary>
    internal static class VersionInfo
    {
        public static string ProductVersion { get; } = Read();

        private static string Read()
        {
            var asm = typeof(VersionInfo).Assembly;
            var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Without an informational version, the assembly version is used.
            if (string.IsNullOrEmpty(info)) return asm.GetName().Version.ToString();
            int plus = info.IndexOf('+');
            // The text is cut at the first '+'. A '+' at index 0 leaves the string whole.
            return plus > 0 ? info.Substring(0, plus) : info;
        }
    }
}
