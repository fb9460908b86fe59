using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Dratetra.Core.Services;

/// <summary>install 指纹计算:指纹=SHA256(HKLM\SOFTWARE\Microsoft\Cryptography MachineGuid + salt),
/// salt 固定常量。非 Windows 以系统 machine id(/etc/machine-id)代替 MachineGuid;读取失败一律返回 ""。</summary>
public static class FingerprintComputer
{
    /// <summary>盐(固定算法常量)。Compute=SHA256(MachineGuid + Salt) → 64 hex。</summary>
    public const string Salt = "dratetra-office.install.v1";

    // HKLM 根 = 0x80000002。声明为 readonly static(IntPtr 做不成编译期 const)。
    private static readonly IntPtr HkeyLocalMachine = new IntPtr(unchecked((int)0x80000002));
    /// <summary>
    /// These are RegGetValue flags: restrict the value to REG_SZ and read the 64-bit registry view.
    /// </summary>
    private const int RrfRtRegSz = 0x00000002;
    private const int RrfSubkeyWow6464Key = 0x00010000;

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int RegGetValue(IntPtr hkey, string lpSubKey, string lpValue,
        int dwFlags, out int pdwType, StringBuilder? pvData, ref int pcbData);

    /// <summary>纯哈希(machineGuid 为 null/空 → ""):SHA256(machineGuid + Salt) 的小写 hex。可单测。</summary>
    public static string Compute(string machineGuid)
    {
        if (string.IsNullOrEmpty(machineGuid)) return "";
        using (var sha = SHA256.Create())
        {
            // The salt is appended after the GUID, and any change to it or to the order changes
            // every fingerprint and breaks matching with stored ones.
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(machineGuid + Salt));
            var sb = new StringBuilder(64);
            // 32 hash bytes at two lowercase hex digits each give 64 characters, which is the
            // shape InstallRegistrar.IsHex64 accepts as a cached fingerprint.
            foreach (var b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>读 HKLM\SOFTWARE\Microsoft\Cryptography 的 MachineGuid(带 WOW6464 标志读 64 位视图,
    /// 防 32 位进程被 WOW64 重定向)。
    /// 非 Windows **读 /etc/machine-id(不 P/Invoke)**,缺失时返回 "";其余异常兜底返回 ""。</summary>
    public static string GetMachineGuid()
    {
        // The platform check comes before the try, so the advapi32 import is never invoked off
        // Windows; there the system's machine id stands in for the registry value.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return ReadMachineId("/etc/machine-id");
        try
        {
            var sb = new StringBuilder(128);
            // cap is both the buffer size passed in and the byte count written back. Any nonzero
            // rc, including a too-small buffer, returns "".
            int cap = sb.Capacity;
            int type;
            int rc = RegGetValue(HkeyLocalMachine, @"SOFTWARE\Microsoft\Cryptography",
                "MachineGuid", RrfRtRegSz | RrfSubkeyWow6464Key, out type, sb, ref cap);
            return rc == 0 ? sb.ToString() : "";
        }
        catch { return ""; }
    }

    private static string ReadMachineId(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path).Trim() : ""; }
        catch { return ""; }
    }
}
