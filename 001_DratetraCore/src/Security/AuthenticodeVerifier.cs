/*
 * Decides whether a file carries a valid Authenticode signature from the expected publisher.
 * IsValidlySignedByDratetra first rejects non-Windows platforms and missing files. It then
 * requires both checks to pass: TrustedByWindows asks WinVerifyTrust to check the signature and
 * chain with no UI, and SignerIsVendor reads the signing certificate's names. An exception from
 * either step yields false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Dratetra.Core.Security;

/// <summary>更新包 PE 文件验签:Authenticode 签名有效且链到受信根(WinVerifyTrust,WINTRUST_ACTION_GENERIC_VERIFY_V2,
/// 整链吊销检查),**并且**签名者是 Dratetra。非 Windows 没有 wintrust,一律返回 false(验签不放行)。</summary>
public static class AuthenticodeVerifier
{
    /// <summary>
    /// Prefix that the signer's common name or organisation must start with, compared ignoring
    /// case.
    /// </summary>
    private const string Vendor = "Dratetra";

    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int WtdUiNone = 2;
    private const int WtdRevokeWholeChain = 1;
    private const int WtdChoiceFile = 1;
    private const int WtdStateActionIgnore = 0;
    private const int WtdRevocationCheckChainExcludeRoot = 0x80;

    /// <summary>
    /// Mirrors the native file-info structure; field order and sequential layout must match it, and
    /// the path is marshalled as a UTF-16 string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Mirrors the native trust-data structure passed by reference; cbStruct must hold its
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

    public static bool IsValidlySignedByDratetra(string filePath)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return false;
        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return false;
        try
        {
            // The && runs the name check only after the chain check has succeeded.
            return TrustedByWindows(filePath) && SignerIsVendor(filePath);
        }
        catch { return false; }
    }

    private static bool TrustedByWindows(string path)
    {
        // The file-info structure goes into unmanaged memory because the trust data refers to it
        // through a pointer.
        var file = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = path };
        var pFile = Marshal.AllocHGlobal(file.cbStruct);
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no earlier structure.
            Marshal.StructureToPtr(file, pFile, false);
            // No state handle is kept, so no closing call is needed afterwards; the revocation
            // flags ask for the whole chain to be checked except the root.
            var data = new WinTrustData
            {
                cbStruct = Marshal.SizeOf(typeof(WinTrustData)),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholeChain,
                dwUnionChoice = WtdChoiceFile,
                pFile = pFile,
                dwStateAction = WtdStateActionIgnore,
                dwProvFlags = WtdRevocationCheckChainExcludeRoot,
            };
            // WinVerifyTrust returns 0 only when the signature verifies; any other code counts as
            // not trusted.
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the path string that StructureToPtr allocated; only then is
            // the block itself freed.
            Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(pFile);
        }
    }

    // 签名者:签名证书的 CN / O 以 Dratetra 开头。
    private static bool SignerIsVendor(string path)
    {
        // Reads the certificate embedded in the signature; X509Certificate2 gives access to the
        // parsed name fields.
        using var signer = X509Certificate.CreateFromSignedFile(path);
        using var cert = new X509Certificate2(signer);
        var cn = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        if (cn.StartsWith(Vendor, StringComparison.OrdinalIgnoreCase)) return true;
        // Falls back to the O= part of the subject. For a part like ` O="Name Ltd"`, the part is
        // trimmed, the key and quotes are dropped, and the prefix is compared.
        foreach (var part in cert.Subject.Split(','))
        {
            var kv = part.Trim();
            if (kv.StartsWith("O=", StringComparison.OrdinalIgnoreCase)
                && kv.Substring(2).Trim().Trim('"').StartsWith(Vendor, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }
}
